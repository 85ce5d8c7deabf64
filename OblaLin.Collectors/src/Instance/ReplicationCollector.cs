/*
 * Reports the state of the replication agents on a distributor instance. It first looks for an
 * online database flagged as distributor; if there is none, it returns a snapshot that carries
 * only the capture time. Otherwise it records the connection's current database and runs the agent
 * query and the error query, each prefixed with a USE of the distribution database. A finally
 * block then switches the shared connection back to the recorded database, whether the queries
 * succeed or fail. A database error during those queries yields a snapshot that names the
 * distribution database and carries the rights instruction plus the first line of the error
 * message.
 */
using System.Data.Common;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Instance;

/// <summary>
///     Replikationsagenternes tilstand på en distributor: seneste historik pr. agent fra
///     <c>MSdistribution_agents</c>/<c>MSdistribution_history</c> og antal fejl det seneste døgn fra
///     <c>MSrepl_errors</c>. En instans uden distributionsdatabase svarer med
///     <see cref="ReplicationSnapshot.IsDistributor"/> = false; kan distributionsdatabasen ikke læses med
///     agentens rettigheder, udfyldes <see cref="ReplicationSnapshot.Unavailable"/>.
/// </summary>
public sealed class ReplicationCollector : Collector<ReplicationSnapshot>
{
    internal const string DistributionDatabaseSql =
        "SELECT TOP 1 name FROM sys.databases WHERE is_distributor = 1 AND state = 0";

    /// <summary>
    /// OUTER APPLY keeps agents that have no history row, and their history columns come back as
    /// NULL. The DATEADD shifts the server-local history time by the local-to-UTC offset in
    /// minutes, so on a server at UTC+2 an entry at 14:00 becomes 12:00. TOP 500 caps how many
    /// agents are read.
    /// </summary>
    internal const string AgentsSql =
        "SELECT TOP 500 a.name, a.publisher_db, h.runstatus, DATEADD(minute, DATEDIFF(minute, GETDATE(), GETUTCDATE()), h.time), h.delivery_latency,\n" +
        "       CAST(h.comments AS nvarchar(500))\n" +
        "FROM dbo.MSdistribution_agents a\n" +
        "OUTER APPLY (SELECT TOP 1 x.runstatus, x.time, x.delivery_latency, x.comments FROM dbo.MSdistribution_history x\n" +
        "             WHERE x.agent_id = a.id ORDER BY x.timestamp DESC) h";

    /// <summary>
    /// The 24-hour window is computed from GETDATE(), the server's local clock, not from UTC.
    /// </summary>
    internal const string ErrorsSql =
        "SELECT COUNT(*) FROM dbo.MSrepl_errors WHERE time > DATEADD(hour, -24, GETDATE())";

    /// <summary>Den besked der vises, når agenten ikke må læse distributionsdatabasens status.</summary>
    public const string NoRightsText =
        "Distributionsdatabasen kan ikke læses med agentens rettigheder. Giv agenten læseadgang til netop "
        + "agenternes status (ikke de replikerede data): USE distribution; CREATE USER [agentens login]; "
        + "GRANT SELECT ON dbo.MSdistribution_agents TO [agentens login]; GRANT SELECT ON dbo.MSdistribution_history "
        + "TO [agentens login]; GRANT SELECT ON dbo.MSrepl_errors TO [agentens login].";

    public override string Name => "replication";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    protected override async Task<ReplicationSnapshot> CollectAsync(CollectorContext context, ReplicationSnapshot? previous)
    {
        var ct = context.CancellationToken;
        var connection = context.Connection;
        string? distribution = (await Db.QueryAsync(connection, DistributionDatabaseSql, r => r.String(0), ct))
            .FirstOrDefault();
        if (distribution == null)
        {
            return new ReplicationSnapshot { CapturedAt = context.Now };
        }

        // The database is recorded before any switch so the finally block can return the
        // connection to it. The USE inside each batch would otherwise leave the connection in the
        // distribution database for whoever uses it next.
        string original = (await Db.QueryAsync(connection, "SELECT DB_NAME()", r => r.String(0), ct))[0];
        try
        {
            // The name comes from sys.databases and passes through Db.Identifier before it is
            // spliced into the batch text.
            string use = "USE " + Db.Identifier(distribution) + ";\n";
            var agents = await Db.QueryAsync(connection, use + AgentsSql,
                r =>
                {
                    string name = r.String(0);
                    string? publication = r.NullableString(1);
                    int? status = r.NullableInt(2);
                    // The query has already converted the time to UTC, so marking the kind as Utc
                    // yields a DateTimeOffset with zero offset.
                    DateTimeOffset? lastRun = r.NullableDateTime(3) is { } t
                        ? new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc)) : null;
                    return new DistributionAgent(name, publication, status, lastRun, r.NullableLong(4), r.NullableString(5));
                }, ct);
            int errors = (await Db.QueryAsync(connection, use + ErrorsSql, r => r.Int(0), ct))[0];
            return new ReplicationSnapshot
            {
                CapturedAt = context.Now,
                IsDistributor = true,
                DistributionDatabase = distribution,
                Agents = agents,
                ErrorsLastDay = errors
            };
        }
        catch (DbException ex)
        {
            // Agenten kan se serveren, men ikke distributionsdatabasen: svaret bærer en præcis instruks
            // i stedet for en fejl.
            return new ReplicationSnapshot
            {
                CapturedAt = context.Now,
                IsDistributor = true,
                DistributionDatabase = distribution,
                Unavailable = NoRightsText,
                UnavailableDetail = ex.Message.Split('\n')[0].Trim()
            };
        }
        finally
        {
            // This runs on success and on failure, so a failed distribution query still restores
            // the connection's database context.
            await Db.ExecuteAsync(connection, "USE " + Db.Identifier(original), ct);
        }
    }
}
