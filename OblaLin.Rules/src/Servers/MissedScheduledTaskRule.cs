/*
 * Finds Windows scheduled tasks that should have run but did not, using the server's task snapshot
 * and the task settings in the context. It yields one Medium finding per matching task,
 * fingerprinted by the task's display name.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>
/// En planlagt opgave, der skulle have kørt, og som ikke gjorde det.
/// </summary>
public sealed class MissedScheduledTaskRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-013";

    public override string Title => "En planlagt opgave kørte ikke, da den skulle";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var sample = context.Data.Get<ServerTaskSnapshot>();
        // LateMinutes is clamped to at least 1, so a zero or negative setting still gives a
        // one-minute grace period.
        var late = TimeSpan.FromMinutes(Math.Max(1, context.Settings.Tasks.LateMinutes));

        // A task is flagged if it is enabled, not "Running" (in any letter case) and watched, and
        // either MissedRuns > 0 or its next run is older than Now minus the grace period with no
        // run since. Take a grace of 10 min, next run at 08:00 and Now at 08:15. A last run at
        // 07:00 is flagged, but one at 08:01 is not.
        return Result(
            sample.Tasks
                .Where(t => t.Enabled
                            && !string.Equals(t.State, "Running", StringComparison.OrdinalIgnoreCase)
                            && context.Settings.Tasks.Watches(t.FullName)
                            && (t.MissedRuns > 0
                                || (t.NextRunTime is { } next && next < context.Now - late
                                    && (t.LastRunTime is null || t.LastRunTime < next))))
                .Select(t => CreateFinding(
                    Severity.Medium,
                    t.MissedRuns > 0
                        ? $"Opgaven {TaskResults.Display(t.FullName)} har sprunget {t.MissedRuns} kørsler over"
                        : "Opgaven " + TaskResults.Display(t.FullName) + " kørte ikke "
                          + WindowsServerRules.Time(t.NextRunTime),
                    "Opgaven skulle have kørt, men gjorde det ikke. Det sker, når "
                    + "Opgavestyring ikke kører, når opgavens betingelser ikke er "
                    + "opfyldt (fx \"kun når brugeren er logget på\"), eller når "
                    + "serveren var slukket. Det, opgaven gør, er ikke sket.",
                    "Se opgavens Historik i Opgavestyring og dens betingelser og "
                    + "indstillinger (\"Kør opgaven hurtigst muligt efter en mistet "
                    + "start\").",
                    new[]
                    {
                        Evidence("Opgave", t.FullName,
                            TaskResults.HasUserSid(t.FullName)),   // stien = identificerer brugeren
                        Evidence("Planlagt", WindowsServerRules.Time(t.NextRunTime)),
                        Evidence("Seneste kørsel", WindowsServerRules.Time(t.LastRunTime)),
                        Evidence("Mistede kørsler", t.MissedRuns.ToString(CultureInfo.InvariantCulture)),
                        Evidence("Status", t.State)
                    },
                    $"task-missed: {TaskResults.Display(t.FullName)}")));
    }
}
