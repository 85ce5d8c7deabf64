using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using OblaLin.Contracts;
using OblaLin.Core.Configuration;
using OblaLin.Core.Instances;
using OblaLin.Repository;
using OblaLin.Rules.Engine;
using OblaLin.Updates;

namespace OblaLin.Agent.Hub;

/// <summary>
/// Lægger en instans' regeludfald og aktive fund i kø til OblaLin Hub, når delingen er slået til.
/// Hvad der står i køen, er præcis det, der sendes (og vises på /system).
/// </summary>
public sealed class HubOutbox(IOptions<HubOptions> options, InsightRepository repository)
{
    /// <summary>Uden ændringer sendes en instans højst så ofte.</summary>
    public static readonly TimeSpan Unchanged = TimeSpan.FromDays(1);

    private readonly Dictionary<string, DateTimeOffset> _queued = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _lock = new();

    public async Task QueueAsync(string instanceName, int instanceId, InstanceInfo info, IReadOnlyList<RuleResult> results,
        bool changed, DateTimeOffset now, CancellationToken cancellationToken, DatabaseSelection databases)
    {
        var settings = options.Value;
        if (!settings.Enabled)
        {
            return;
        }

        using (_lock.EnterScope())
        {
            if (!changed && _queued.TryGetValue(instanceName, out var last) && now - last < Unchanged)
            {
                return;
            }

            _queued[instanceName] = now;
        }

        var active = await repository.GetActiveFindingsAsync(instanceId, cancellationToken).ConfigureAwait(false);
        var submission = new FindingsSubmission
        {
            SubmissionId = Guid.NewGuid(),
            AgentVersion = AppVersion.Running.ToString(),
            CollectedAt = now,
            Instance = new InstanceSnapshot
            {
                // The instance name is a host name; without SendSensitive the hub gets a stable hash of it.
                InstanceKey = settings.SendSensitive ? instanceName : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instanceName.ToUpperInvariant()))),
                Release = info.Release.ToString(),
                ProductVersion = info.Version.ToString(),
                ProductLevel = info.ProductLevel,
                ProductUpdateLevel = info.ProductUpdateLevel,
                Edition = info.Edition,
                ServerName = settings.SendSensitive ? info.ServerName : null,
            },
            Rules = [.. results.Select(r => new RuleOutcomeDto { RuleId = r.RuleId, Outcome = r.Outcome.ToString(), Reason = r.Reason })],
            // Dynamics AX findings leave only from the databases chosen for it.
            Findings = [.. active
                .Where(f => !DynamicsAxFindings.IsDynamicsAxRule(f.RuleId)
                    || DynamicsAxFindings.DatabaseOf(f.Subject) is { } database && databases.SendsDynamicsAxToHub(database))
                .Select(f => new FindingDto
                {
                    RuleId = f.RuleId,
                    Subject = f.Subject,
                    Severity = f.Severity.ToString(),
                    Title = f.Title,
                    Explanation = f.Explanation,
                    Recommendation = f.Recommendation,
                    FirstSeenAt = new DateTimeOffset(DateTime.SpecifyKind(f.FirstSeenAt, DateTimeKind.Utc)),
                    Evidence = [.. f.Evidence.Select(e => new EvidenceDto(e.Name, e.Sensitive && !settings.SendSensitive ? FindingsSubmission.Redacted : e.Value))],
                })],
        };

        await repository.EnqueueSubmissionAsync(instanceName, submission.SubmissionId,
            JsonSerializer.Serialize(submission, JsonSerializerOptions.Web), now, cancellationToken).ConfigureAwait(false);
    }
}
