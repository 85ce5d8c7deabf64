/*
 * Counts the accounts holding sysadmin, with Windows groups expanded to their members by
 * PrivilegeAnalysis.Accounts. It raises a single Medium finding when that count exceeds the
 * snapshot's MaxSysadminAccounts. The evidence lists every account with its source, plus any
 * groups that could not be expanded.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Security;

/// <summary>
/// For mange med sysadmin: personer (Windows-grupper foldet ud til deres medlemmer) OG konti
/// sammenlagt.
/// </summary>
public sealed class TooManySysadminsRule : Rule
{
    public override string Id => "SQLI-SEC-002";

    public override string Title => "For mange personer og konti med sysadmin";

    public override IReadOnlyCollection<Capability> RequiredCapabilities { get; } =
        new[] { Capability.ViewServerStatePermission };

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<PrivilegeSnapshot>();
        var accounts = PrivilegeAnalysis.Accounts(snapshot, "sysadmin");
        var notUnfolded = PrivilegeAnalysis.UnfoldedGroupsMissing(snapshot, "sysadmin");

        // Reaching the limit still passes. With a limit of 5, five accounts pass and six produce a
        // finding. Groups that could not be expanded do not affect this decision.
        if (accounts.Count <= snapshot.MaxSysadminAccounts)
        {
            return RuleEvaluation.Passed();
        }

        // Directly granted accounts (Source "direkte") are listed bare. Others get "(via source)"
        // after the name.
        var evidence = new List<Evidence>
        {
            Evidence("Antal", accounts.Count.ToString(CultureInfo.InvariantCulture)),
            Evidence("Grænse", snapshot.MaxSysadminAccounts.ToString(CultureInfo.InvariantCulture)),
            Evidence(
                "Personer og konti",
                string.Join(", ", accounts.Select(a =>
                    $"{a.Account}" + (a.Source == "direkte" ? "" : $" (via {a.Source})"))),
                sensitive: true),
        };

        // The list of groups that could not be expanded is added only when there is at least one
        // such group.
        if (notUnfolded.Count > 0)
        {
            evidence.Add(Evidence(
                "Grupper der ikke kunne foldes ud",
                string.Join(", ", notUnfolded.Select(g => g.Name)),
                sensitive: true));
        }

        // The fingerprint is fixed text, so the instance has one finding for this rule however
        // large the count gets.
        return RuleEvaluation.Found(new Finding[]
        {
            CreateFinding(
                Severity.Medium,
                $"{accounts.Count} personer og konti har sysadmin (grænse {snapshot.MaxSysadminAccounts})",
                "Alle med sysadmin kan læse og ændre alle data og alle indstillinger, og deres "
                + "fejl eller kompromitterede konti rammer hele instansen. Jo flere der har den, "
                + "jo sværere er det at styre, og revisionen vil typisk spørge til det. Windows-"
                + "grupper tæller med de personer, de indeholder.",
                "Gennemgå listen (under Rettigheder på instansens side), og fjern sysadmin fra "
                + "dem, der ikke har brug for den. Giv i stedet de rettigheder, opgaven kræver (fx "
                + "db_owner på én database eller VIEW SERVER STATE). Grænsen sættes med "
                + "OblaLin:Privileges:MaxSysadminAccounts.",
                evidence,
                "privilege: sysadmin count"),
        });
    }
}
