/*
 * Raises one Critical finding for each cluster member that is not up. The title calls a member
 * with type CLUSTER_NODE a node, and any other type is called the witness. The state text is
 * lowercased with invariant rules for the title but appears unchanged in the evidence. Each
 * finding also records how many of all members are up, for example "2 af 3".
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Availability;

/// <summary>
/// Et Windows-cluster (WSFC) under availability groups, der har mistet en node eller sit
/// vidne. Uden denne regel opdages problemet først, når endnu et medlem falder ud,
/// for så brister quorum, og alle availability groups går offline.
/// </summary>
public sealed class ClusterMemberDownRule : Rule
{
    public override string Id => "SQLI-AG-003";
    public override string Title => "En node eller et vidne i clusteret er nede";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.HadrEnabled];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = context.Data.Get<AvailabilityGroupSnapshot>();

        // The up count and total are recomputed over the whole member list for each finding. A
        // null vote count is shown as a dash, and vote numbers are formatted with invariant
        // culture.
        return Result(snapshot.ClusterMembers
            .Where(m => !m.IsUp)
            .Select(m => CreateFinding(
                Severity.Critical,
                $"{(m.Type == "CLUSTER_NODE" ? "Clusternoden" : "Vidnet")} {m.Name} er {m.StateText.ToLowerInvariant()}",
                "Windows-clusteret under availability groups har mistet en node eller sit vidne. Clusteret kører videre, så længe der er quorum, men der er færre stemmer tilbage: mistes en til, går clusteret og dermed alle availability groups offline.",
                "Få noden eller vidnet op igen (Failover Cluster Manager, netværk, fildelingen eller Azure-vidnet), og tjek clusterets hændelseslog. Overvej dynamisk quorum og vidnets placering, så en enkelt fejl ikke truer quorum.",
                [
                    new Evidence("Medlem", m.Name),
                    new Evidence("Type", m.Type),
                    new Evidence("Tilstand", m.StateText),
                    new Evidence("Stemmer", m.QuorumVotes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "–"),
                    new Evidence("Medlemmer oppe", $"{snapshot.ClusterMembers.Count(x => x.IsUp)} af {snapshot.ClusterMembers.Count}"),
                ],
                subject: $"cluster member: {m.Name}")));
    }
}
