/*
 * Serves two read-only integration endpoints over the instance data that InsightRepository
 * returns. One is a JSON instance list under /api/v1; the other is a Prometheus text exposition at
 * /metrics. PrometheusAsync reads instances, active findings, latest metrics and update status
 * once, and keeps only monitored instances. It then writes each metric family in turn through
 * Family and Sample. Sample passes every label value through Escape.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using OblaLin.Core.Findings;
using OblaLin.Repository;

namespace OblaLin.Web.Api;

/// <summary>
/// Integrations v1 under <c>/api/v1</c>: instance overview and a Prometheus exposition of health, findings and
/// collected metrics (<see href="https://prometheus.io/docs/instrumenting/exposition_formats/"/>). Read-only.
/// Removed instances are left out. Paused instances are listed in the overview, but the exposition shows them only
/// in their own series.
/// </summary>
public static class IntegrationEndpoints
{
    /// <summary>How recent the last contact must be for <c>oblalin_instance_up</c> to be 1.</summary>
    public static readonly TimeSpan UpWindow = TimeSpan.FromMinutes(10);

    public static void Map(IEndpointRouteBuilder app)
    {
        // Fixed prefix, not a setting: existing API consumers call /api/v1/...
        const string apiVersion = "v1";

        // The read-scope requirement is set once on the group, so every route mapped on v1
        // inherits it.
        var v1 = ApiScopes.RequireRead(
            app.MapGroup($"/api/{apiVersion}").DisableAntiforgery().WithTags($"OblaLin Pro API {apiVersion}"));

        // Removed instances are dropped, but paused ones stay in with paused set. Property names
        // are snake_case because the anonymous object's member names become the JSON keys.
        v1.MapGet("/instances", async (InsightRepository repository, CancellationToken ct) =>
                (await repository.GetInstancesAsync(ct).ConfigureAwait(false)).Where(i => !i.Removed).Select(i => new
                {
                    name = i.Name,
                    product_version = i.ProductVersion,
                    product_level = i.ProductLevel,
                    product_update_level = i.ProductUpdateLevel,
                    edition = i.Edition,
                    last_seen_at = i.LastSeenAt,
                    up = IsUp(i),
                    paused = i.Paused,
                    last_error = i.LastError,
                    findings = new
                    {
                        critical = i.Critical,
                        high = i.High,
                        medium = i.Medium,
                        low = i.Low,
                        info = i.Info,
                    },
                    not_measurable = i.NotMeasurable,
                    manual_checks = i.ManualChecks,
                }))
            .WithSummary("Instanser med status og antal fund / Instances")
            .WithDescription(
                "Removed instances are left out. Paused ones are listed with paused = true; their counts are "
                + "from before the pause.");

        // This route is mapped on app rather than on the v1 group, so its path is /metrics without
        // the prefix and it needs its own RequireRead call.
        ApiScopes.RequireRead(app.MapGet("/metrics", async (InsightRepository repository, CancellationToken ct) =>
            Results.Text(await PrometheusAsync(repository, ct).ConfigureAwait(false), "text/plain; version=0.0.4; charset=utf-8")));
    }

    /// <summary>
    /// For up to be true, the instance must not be failing and must have a last contact strictly
    /// less than UpWindow ago. With contact 9 minutes ago it is up; at 10 minutes, or with no
    /// contact recorded, it is down.
    /// </summary>
    private static bool IsUp(InstanceOverview i) =>
        !i.IsFailing && i.LastSeenAt is { } seen && DateTime.UtcNow - seen < UpWindow;

    /// <summary>
    /// The Prometheus exposition built from the database: current instance state and active findings, the
    /// rule pack in use, and the newest sample of each collected metric.
    /// </summary>
    public static async Task<string> PrometheusAsync(InsightRepository repository, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);

        var all = await repository.GetInstancesAsync(cancellationToken).ConfigureAwait(false);
        // Only instances with IsMonitored set feed the series; all is kept so the paused series
        // can still list the instances left out.
        var instances = all.Where(i => i.IsMonitored).ToList();
        // The set ignores case, so findings and metrics whose instance names differ from the
        // overview only in letter case still match.
        var monitored = instances.Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var findings = (await repository.GetActiveFindingsAsync(cancellationToken: cancellationToken).ConfigureAwait(false))
            .Where(f => monitored.Contains(f.InstanceName)).ToList();
        // The 15-minute span is passed to the repository together with the metric query; metrics
        // for unmonitored instances are dropped afterwards.
        var metrics = (await repository.GetLatestMetricsAsync(TimeSpan.FromMinutes(15), cancellationToken).ConfigureAwait(false))
            .Where(m => monitored.Contains(m.Instance)).ToList();
        var status = await repository.GetUpdateStatusAsync(cancellationToken).ConfigureAwait(false);

        var text = new StringBuilder();
        // Anything after '+' in the informational version is cut off, so "1.4.2+abc" becomes
        // "1.4.2". If the attribute is missing, the version is "0.0.0".
        var version = typeof(IntegrationEndpoints).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

        Family(text, "oblalin_build_info", "Version of OblaLin Pro and the rule pack in use.");
        // When there is no update status, the rulepack label is an empty string rather than
        // absent, so the sample always has both labels.
        Sample(text, "oblalin_build_info", [("version", version), ("rulepack", status?.RulePackVersion ?? "")], 1);

        Family(text, "oblalin_instance_up", "1 if the last contact with the instance succeeded within 10 minutes.");
        foreach (var instance in instances)
            Sample(text, "oblalin_instance_up", [("instance", instance.Name)], IsUp(instance) ? 1 : 0);

        // Paused instances are left out of the other series; this one shows that their absence is intentional.
        Family(text, "oblalin_instance_paused", "1 for an instance whose monitoring is paused in Servere og databaser (left out of the other series).");
        // This series is drawn from all, not instances, and lists every paused instance that is
        // not removed.
        foreach (var instance in all.Where(i => i.Paused && !i.Removed))
            Sample(text, "oblalin_instance_paused", [("instance", instance.Name)], 1);

        Family(text, "oblalin_instance_last_seen_timestamp_seconds", "Unix time of the last successful contact.");
        // Instances never contacted get no sample here. The stored time is taken as UTC before
        // conversion to Unix seconds.
        foreach (var instance in instances.Where(i => i.LastSeenAt is not null))
            Sample(text, "oblalin_instance_last_seen_timestamp_seconds", [("instance", instance.Name)],
                new DateTimeOffset(DateTime.SpecifyKind(instance.LastSeenAt!.Value, DateTimeKind.Utc)).ToUnixTimeSeconds());

        Family(text, "oblalin_instance_info", "Version and edition of each instance.");
        // The level label joins product level and update level and trims the result. For example,
        // level "RTM" with no update level gives "RTM".
        foreach (var instance in instances)
            Sample(text, "oblalin_instance_info",
                [("instance", instance.Name), ("version", instance.ProductVersion ?? ""),
                 ("level", (instance.ProductLevel + " " + instance.ProductUpdateLevel).Trim()), ("edition", instance.Edition ?? "")], 1);

        Family(text, "oblalin_findings", "Active findings per instance and severity.");
        // Each instance gets five samples, one per severity, including zero counts, so every
        // series exists for every monitored instance.
        foreach (var instance in instances)
            foreach (var (severity, count) in new[] { ("critical", instance.Critical), ("high", instance.High), ("medium", instance.Medium), ("low", instance.Low), ("info", instance.Info) })
                Sample(text, "oblalin_findings", [("instance", instance.Name), ("severity", severity)], count);

        Family(text, "oblalin_rule_findings", "Active findings per instance and rule.");
        // Findings are grouped per instance and rule, and the groups are ordered by that tuple key
        // so the output order is stable. The count is the number of findings in the group, and the
        // severity label is the group's highest Severity value as its lower-case enum name.
        foreach (var group in findings.GroupBy(f => (f.InstanceName, f.RuleId)).OrderBy(g => g.Key))
            Sample(text, "oblalin_rule_findings",
                [("instance", group.Key.InstanceName), ("rule", group.Key.RuleId),
                 ("severity", group.Max(f => f.Severity).ToString().ToLowerInvariant())], group.Count());

        Family(text, "oblalin_rules_not_measurable", "Rules that could not be evaluated (version, permissions or errors).");
        foreach (var instance in instances)
            Sample(text, "oblalin_rules_not_measurable", [("instance", instance.Name)], instance.NotMeasurable);

        Family(text, "oblalin_metric", "Newest sample of each collected metric (cpu.sqlserver in %, memory.ple in s, workload.* per second, …).");
        foreach (var metric in metrics)
            Sample(text, "oblalin_metric", [("instance", metric.Instance), ("metric", metric.Metric)], metric.Value);

        return text.ToString();
    }

    /// <summary>
    /// Every family is written as HELP then TYPE, and all are declared as gauges.
    /// </summary>
    private static void Family(StringBuilder text, string name, string help) =>
        text.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n').Append("# TYPE ").Append(name).Append(" gauge\n");

    private static void Sample(StringBuilder text, string name, (string Label, string Value)[] labels, double value)
    {
        text.Append(name).Append('{');
        // A comma goes before every label except the first. An empty label array would give name{}
        // value.
        for (var i = 0; i < labels.Length; i++)
            text.Append(i == 0 ? "" : ",").Append(labels[i].Label).Append("=\"").Append(Escape(labels[i].Value)).Append('"');
        // The "R" format with the invariant culture always writes a dot as the decimal separator,
        // for example 0.1 as "0.1". Integer counts and Unix seconds reach this as double.
        text.Append("} ").Append(value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
    }

    /// <summary>
    /// Backslashes are doubled first so the backslashes added for quotes and newlines are not
    /// doubled again. For example, a"b becomes a\"b.
    /// </summary>
    public static string Escape(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);
}
