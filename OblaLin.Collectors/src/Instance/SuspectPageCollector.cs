/*
 * Reads every row of msdb's suspect-page table in one query and returns them together with the
 * capture time as a snapshot.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Instance;

/// <summary>
///     Sider som SQL Server har registreret som mistænkelige i <c>msdb.dbo.suspect_pages</c>, med database,
///     fil, side, hændelsestype, fejlantal og seneste opdatering.
/// </summary>
public sealed class SuspectPageCollector : Collector<SuspectPageSnapshot>
{
    /// <summary>
    /// When DB_NAME returns NULL for an id, the numeric database id is shown as text instead, so
    /// each row still identifies its database.
    /// </summary>
    internal const string Sql =
        "SELECT ISNULL(DB_NAME(database_id), CAST(database_id AS nvarchar(20))), file_id, page_id, event_type, error_count, last_update_date\n" +
        "FROM msdb.dbo.suspect_pages";

    public override string Name => "suspect-pages";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    protected override async Task<SuspectPageSnapshot> CollectAsync(CollectorContext context, SuspectPageSnapshot? previous)
    {
        var rows = await Db.QueryAsync(context.Connection, Sql, r => new SuspectPage(
            r.String(0), r.Int(1), r.Long(2), r.Int(3), r.Int(4), r.DateTime(5)),
            context.CancellationToken);
        return new SuspectPageSnapshot(context.Now, rows);
    }
}
