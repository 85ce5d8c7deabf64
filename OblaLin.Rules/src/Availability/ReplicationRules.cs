using System.Globalization;
using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Availability;

/// <summary>
/// Shared guard for replication rules so that "not a distributor" and "unreadable" are separated
/// from a real empty result.
/// </summary>
internal static class ReplicationData
{
    /// <summary>
    /// Replikations-DMV'erne findes kun på distributoren. Er instansen ikke distributør,
    /// er der ikke opsat replikering: intet at rapportere, ikke en fejl. Kan kollektoren
    /// ikke læse dataene, angiver den en årsag.
    /// </summary>
    public static ReplicationSnapshot Readable(RuleContext context)
    {
        var snapshot = context.Data.Get<ReplicationSnapshot>();
        // Checked before Unavailable so that a non-distributor is always marked not applicable,
        // even if the collector also gave a reason.
        if (!snapshot.IsDistributor)
        {
            throw new DataUnavailableException("Ikke relevant: instansen er ikke distributør for replikering.")
            {
                NotApplicable = true,
            };
        }
        // The collector's reason is passed on unchanged, and the rule is reported as without data
        // rather than as passing.
        if (snapshot.Unavailable is { } reason) throw new DataUnavailableException(reason);
        return snapshot;
    }
}

/// <summary>
/// En distributionsagent, der fejler. Abonnenten holdes da ikke længere à jour, og
/// distributionsdatabasen og publicistens log vokser, så længe ændringerne venter.
/// </summary>
public sealed class ReplicationAgentFailedRule : Rule
{
    public override string Id => "SQLI-REPL-001";
    public override string Title => "Replikering fejler";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.SelfManagedInfrastructure];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = ReplicationData.Readable(context);

        // One finding is made per failed agent. The error count for the last day is snapshot-wide,
        // so every finding shows the same number.
        return Result(snapshot.Agents.Where(a => a.Failed).Select(a => CreateFinding(
            Severity.Critical,
            $"Distributionsagenten for {a.PublisherDatabase ?? a.Name} {a.StatusText}",
            "En distributionsagent leverer ikke ændringer til abonnenten: data hos abonnenten bliver forældet, og distributionsdatabasen og publicistens log vokser, så længe ændringerne venter.",
            "Se agentens historik i Replication Monitor og meddelelsen i målingerne. Typiske årsager: abonnenten kan ikke nås, rettigheder, eller en række, der ikke findes hos abonnenten. Start agenten igen, når årsagen er rettet.",
            [
                new Evidence("Agent", a.Name),
                new Evidence("Status", a.StatusText),
                new Evidence("Seneste kørsel", a.LastRunAt?.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) ?? "–"),
                new Evidence("Fejl det seneste døgn", snapshot.ErrorsLastDay.ToString(CultureInfo.InvariantCulture)),
                new Evidence("Meddelelse", a.Comment ?? "–"),
            ],
            subject: $"replication: {a.Name}")));
    }
}
