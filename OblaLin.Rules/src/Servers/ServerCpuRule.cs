/*
 * Decides whether the server's CPU has stayed high over a sustained window. It averages the
 * sampled CPU percentages over the configured minutes. It passes when the average is below the
 * threshold, or when there is no average but some CPU data exists. It reports not measurable when
 * no sample has CPU data. Otherwise it builds a finding with the average, the peak minute and the
 * limit as evidence.
 */
using System.Globalization;
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

public sealed class ServerCpuRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-001";
    public override string Title => "CPU-forbruget er højt i længere tid";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ServerPerformanceSnapshot>();
        var threshold = context.Settings.Cpu;
        // Minute settings below 1, such as 0 or -5, are raised to a 1-minute window, so the period
        // is never empty or negative.
        var period = TimeSpan.FromMinutes(Math.Max(1, threshold.SustainedMinutes));
        var average = ServerPerformanceMath.SustainedAverage(snapshot.Samples, s => s.CpuPercent, period, context.Now, context.PerformanceInterval);
        if (average is null)
        {
            // Having no average but at least one CPU reading still counts as passed. Only a
            // snapshot with no CPU value at all is not measurable.
            return snapshot.Samples.Any(s => s.CpuPercent is not null)
                ? RuleEvaluation.Passed()
                : RuleEvaluation.NotMeasurable("CPU måles som forskellen mellem to målinger; der er endnu ikke to.");
        }

        // A value equal to HighPercent falls through to a finding. With HighPercent 90, an average
        // of 89.9 passes and 90 does not.
        if (average < threshold.HighPercent)
            return RuleEvaluation.Passed();

        // The peak looks only at samples strictly after the window start, and samples without a
        // CPU value count as 0.
        var peak = snapshot.Samples.Where(s => s.At > context.Now - period).Max(s => s.CpuPercent ?? 0);
        // Example: an average of 95 gives High, while 98 or 99 gives Critical.
        var severity = average >= 98 ? Severity.Critical : Severity.High;

        return RuleEvaluation.Found(CreateFinding(severity,
            $"CPU har været {WindowsServerRules.Number(average.Value)} % i gennemsnit de seneste {threshold.SustainedMinutes} minutter",
            "Serverens processorer har været næsten fuldt belastet i længere tid. Alt på serveren bliver langsommere: forespørgsler, AOS-kald, fildeling og logon. Ved kortvarige toppe er det normalt; vedvarende høj CPU er det ikke.",
            "Find processen med Jobliste/Ressourceovervågning eller Performance Monitor (Process(*)\\% Processor Time). På en SQL Server-host: se Top-SQL for instansen i samme tidsrum. På en AOS: se batchjob og brugere i AX. Tjek også, om antivirus scanner database- eller AX-filer.",
            [
                new Evidence("Gennemsnit", WindowsServerRules.Number(average.Value, 1) + " %"),
                new Evidence("Højeste minut", WindowsServerRules.Number(peak, 1) + " %"),
                new Evidence("Periode", $"{threshold.SustainedMinutes} minutter"),
                new Evidence("Grænse", WindowsServerRules.Number(threshold.HighPercent) + " %"),
                new Evidence("Logiske processorer", snapshot.Os.LogicalProcessors?.ToString(CultureInfo.InvariantCulture) ?? "–")
            ],
            "cpu"));
    }
}
