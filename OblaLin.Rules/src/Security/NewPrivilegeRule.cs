/*
 * Reports each newly added server privilege in the snapshot's recent changes as a separate
 * finding. Only changes whose Kind is "Tilføjet" are used. PrivilegeAnalysis.IsHighRisk decides
 * between Critical and Medium severity. The evidence records who received the privilege, any
 * Windows group it came through, who made the change if known, and when it was changed and
 * detected. All times are formatted through Utc.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Security;

/// <summary>
/// En ny forhøjet rettighed på serveren: hvem der fik den, hvornår, og hvem der står bag.
/// </summary>
public sealed class NewPrivilegeRule : Rule
{
    public override string Id => "SQLI-SEC-001";

    public override string Title => "Ny forhøjet rettighed på serveren";

    public override IReadOnlyCollection<Capability> RequiredCapabilities { get; } =
        new[] { Capability.ViewServerStatePermission };

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<PrivilegeSnapshot>();

        // Kind is compared as an exact, case-sensitive string, so any other value yields no
        // finding.
        return Result(snapshot.RecentChanges
            .Where(c => c.Kind == "Tilføjet")
            .Select(change =>
            {
                var highRisk = PrivilegeAnalysis.IsHighRisk(change.Privilege);
                var severity = highRisk
                    ? Severity.Critical : Severity.Medium;
                // For a grant through a group, the principal's own type is replaced by a fixed
                // label.
                var kind = change.ViaGroup is null ? change.PrincipalType : "Windows-bruger via gruppe";

                var evidence = new List<Evidence>
                {
                    Evidence("Rettighed", change.Privilege),
                    Evidence("Hvem fik den", change.Principal, sensitive: true),
                    Evidence("Type", kind),
                };

                if (change.ViaGroup is not null)
                {
                    evidence.Add(Evidence("Via Windows-gruppe", change.ViaGroup, sensitive: true));
                }

                // The shown value is the actual changer when known, otherwise "ændret i Active
                // Directory" for group grants, otherwise "ukendt". The flag argument is true only
                // when a real ChangedBy name is shown.
                evidence.Add(Evidence("Ændret af",
                    change.ChangedBy ?? (change.ViaGroup is not null ? "ændret i Active Directory" : "ukendt"),
                    change.ChangedBy is not null));

                evidence.Add(Evidence("Ændret", change.ChangedAt is { } c ? Utc(c) : "ukendt"));
                evidence.Add(Evidence("Opdaget", Utc(change.DetectedAt)));

                // A trace status is added only when neither a changer nor a group explains why the
                // origin is unknown, and only if the snapshot has one.
                if (change.ChangedBy is null && change.ViaGroup is null
                    && snapshot.TraceStatus is { } status)
                {
                    evidence.Add(Evidence("Hvorfor ukendt", status));
                }

                // The fingerprint combines the privilege, a fingerprint of principal and group
                // joined by "|" (a null group leaves "name|"), and the detection time to the
                // minute. The same principal getting the privilege again at a later detection
                // therefore gives a separate finding.
                return CreateFinding(
                    severity,
                    $"Ny {change.Privilege}-rettighed ({kind})",
                    highRisk
                        ? $"En konto har fået {change.Privilege}. Det giver fuld kontrol over SQL Server: "
                          + "alle data i alle databaser, alle indstillinger og muligheden for at give andre "
                          + "rettigheder. Nye medlemmer af denne gruppe skal kunne forklares, fx over for "
                          + "revisionen."
                        : $"En konto har fået {change.Privilege}, en forhøjet serverrettighed. Den giver "
                          + "ikke fuld kontrol, men mere end almindelige brugere bør have.",
                    $"Bekræft, at ændringen var godkendt, og hvem der står bag (se målingerne). "
                    + $"Var den ikke det, så fjern rettigheden med det samme "
                    + $"(ALTER SERVER ROLE [{change.Privilege}] DROP MEMBER …, eller fjern brugeren fra "
                    + "Windows-gruppen), og find ud af, hvordan den blev givet. Hele historikken står "
                    + "under Rettigheder på instansens side og i revisionsrapporten.",
                    evidence,
                    $"privilege: {change.Privilege}/{PrivilegeAnalysis.Fingerprint(change.Principal + "|" + change.ViaGroup)}/{change.DetectedAt.UtcDateTime:yyyyMMddHHmm}");
            }));
    }

    /// <summary>
    /// An invariant culture keeps the digits and separators the same whatever the host's locale.
    /// </summary>
    private static string Utc(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
}
