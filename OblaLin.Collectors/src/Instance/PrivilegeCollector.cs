using System.Data.Common;
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Instance;

/// <summary>
/// Hvem er privilegerede, og har deres rettigheder (eller deres medlemskab af en gruppe) ændret
/// sig? Hvert tjek henter hele den aktuelle tilstand og sammenligner med det forrige
/// øjebliksbillede. Ændringerne beriges fra default trace med, hvem der foretog dem, når det
/// kan lade sig gøre. Selve analysen er i <see cref="PrivilegeAnalysis" />.
/// </summary>
public sealed class PrivilegeCollector : Collector<PrivilegeSnapshot>
{
    private readonly IGroupMemberResolver _groups;
    private readonly int _maxSysadminAccounts;

    /// <param name="groups">
    /// Hvordan en Windows-gruppe udfoldes til sine medlemmer.
    /// <c>null</c> = kan ikke (ikke-Windows, en Online-agent, en fjernserver).
    /// </param>
    public PrivilegeCollector(IGroupMemberResolver? groups = null, int maxSysadminAccounts = SecurityConstants.DefaultMaxSysadmins)
    {
        _maxSysadminAccounts = maxSysadminAccounts;
        // Without a resolver, every group gets this message as its expansion error.
        _groups = groups ?? new NoGroupResolver("Windows-grupper foldes kun ud af en Windows-agent i domænet.");
    }

    /// <summary>
    /// Alle, der er direkte medlem af en af serverens faste roller, og alle, der har fået
    /// <c>CONTROL SERVER</c> tildelt (også med <c>WITH GRANT</c>).
    /// </summary>
    internal const string MembersSql = """
        SELECT p.name, p.type, r.name, p.is_disabled
        FROM sys.server_role_members m
        JOIN sys.server_principals r ON r.principal_id = m.role_principal_id
        JOIN sys.server_principals p ON p.principal_id = m.member_principal_id
        WHERE r.name IN (N'sysadmin', N'securityadmin', N'serveradmin', N'setupadmin', N'processadmin', N'diskadmin', N'dbcreator', N'bulkadmin')
        UNION ALL
        SELECT p.name, p.type, N'CONTROL SERVER', p.is_disabled
        FROM sys.server_permissions sp
        JOIN sys.server_principals p ON p.principal_id = sp.grantee_principal_id
        WHERE sp.permission_name = N'CONTROL SERVER' AND sp.state IN ('G', 'W')
        """;

    internal const string SqlLoginsSql = """
        SELECT name, is_disabled, is_policy_checked, is_expiration_checked, CASE WHEN principal_id = 1 THEN 1 ELSE 0 END
        FROM sys.sql_logins WHERE name NOT LIKE N'##%'
        """;

    internal const string DefaultTraceEnabledSql = "SELECT CAST(value_in_use AS int) FROM sys.configurations WHERE name = N'default trace enabled'";
    internal const string DefaultTracePathSql = "SELECT path, DATEDIFF(minute, GETUTCDATE(), GETDATE()) FROM sys.traces WHERE is_default = 1";

    /// <summary>
    /// Læser sikkerhedshændelserne fra default trace-filerne fra og med <paramref name="sinceLocal" />,
    /// der er i serverens lokale tid.
    /// </summary>
    internal static string BuildTraceSql(string traceFileBase, string sinceLocal) =>
        "SELECT StartTime, EventClass, EventSubClass, LoginName, TargetLoginName, RoleName\n" +
        $"FROM sys.fn_trace_gettable({Db.Literal(traceFileBase)}, DEFAULT)\n" +
        $"WHERE EventClass IN (104, 105, 108) AND StartTime >= '{sinceLocal}'";

    public override string Name => "privileges";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    protected override async Task<PrivilegeSnapshot> CollectAsync(CollectorContext context, PrivilegeSnapshot? previous)
    {
        var cancellationToken = context.CancellationToken;
        var connection = context.Connection;

        // A principal appears once per role it holds and once more if it has CONTROL SERVER.
        var members = await Db.QueryAsync(connection, MembersSql, r => (login: r.String(0), type: r.String(1), role: r.String(2), disabled: r.Bool(3)), cancellationToken).ConfigureAwait(false);

        var principals = new List<PrivilegedPrincipal>();
        foreach (var (login, type, role, disabled) in members)
        {
            var typeName = TypeName(type);
            var principal = new PrivilegedPrincipal(login, typeName, role, disabled);

            // En Windows-gruppe udfoldes til sine medlemmer, så det ses, hvem der reelt har rettigheden.
            if (typeName == "Windows-gruppe")
            {
                var expansion = await _groups.ExpandAsync(login, cancellationToken).ConfigureAwait(false);
                // An expansion error is kept on the principal in place of the member list, so the
                // principal is still reported.
                principal = expansion.Error is null ? principal with { Members = expansion.Members } : principal with { ExpansionError = expansion.Error };
            }

            principals.Add(principal);
        }

        var sqlLogins = await Db.QueryAsync(connection, SqlLoginsSql, r => new SqlLoginInfo(r.String(0), r.Bool(1), r.Bool(2), r.Bool(3), r.Bool(4)), cancellationToken).ConfigureAwait(false);
        // No row or any value other than 1 counts as disabled.
        var traceEnabled = (await Db.QueryAsync(connection, DefaultTraceEnabledSql, r => r.Int(0), cancellationToken).ConfigureAwait(false)).FirstOrDefault() == 1;

        var snapshot = new PrivilegeSnapshot
        {
            CapturedAt = context.Now,
            Principals = principals,
            SqlLogins = sqlLogins,
            DefaultTraceEnabled = traceEnabled,
            MaxSysadminAccounts = _maxSysadminAccounts
        };

        // Første gang er der intet at sammenligne med.
        if (previous is null) return snapshot;

        var changes = PrivilegeAnalysis.Diff(previous, snapshot, context.Now);

        // Nylige ændringer huskes; dem, hvor det stadig kan findes, hvem der stod bag, slås op igen.
        var remembered = previous.RecentChanges.Where(c => context.Now - c.DetectedAt < PrivilegeAnalysis.RecentWindow).ToList();
        var whoUnknown = remembered.Where(PrivilegeAnalysis.CanFindWho).ToList();
        var traceStatus = previous.TraceStatus;
        // The trace is only read when there is something to attribute. If not, the previous trace
        // status is kept unchanged.
        if (changes.Count > 0 || whoUnknown.Count > 0)
        {
            // Sporingen læses fra det tidligste relevante tidspunkt med en times margen.
            var since = whoUnknown.Select(c => c.DetectedAt).Append(previous.CapturedAt).Min().AddHours(-1);
            var (events, status) = await ReadTraceAsync(connection, traceEnabled, since, cancellationToken).ConfigureAwait(false);
            changes = PrivilegeAnalysis.Enrich(changes, events);
            remembered = PrivilegeAnalysis.Enrich(remembered, events).ToList();
            traceStatus = status;
        }

        // RecentChanges is made up of the remembered changes still inside RecentWindow plus this
        // run's changes. Entries older than the window drop out on the next run.
        return snapshot with { Changes = changes, RecentChanges = [.. remembered, .. changes], TraceStatus = traceStatus };
    }

    private static async Task<(IReadOnlyList<TraceSecurityEvent>, string?)> ReadTraceAsync(DbConnection connection, bool enabled, DateTimeOffset since, CancellationToken cancellationToken)
    {
        // A disabled trace still returns events, just an empty list, plus a status. Enrich then
        // runs without data and the snapshot says why.
        if (!enabled) return (Array.Empty<TraceSecurityEvent>(), "Default trace er slået fra, så det kan ikke ses, hvem der ændrede rettighederne.");

        try
        {
            var (path, offsetMinutes) = (await Db.QueryAsync(connection, DefaultTracePathSql, r => (path: r.NullableString(0), offset: r.Int(1)), cancellationToken).ConfigureAwait(false)).FirstOrDefault();
            // When the trace is enabled in configuration but has no row in sys.traces, there is no
            // path to read. This is reported as a status and does not throw.
            if (path is null) return (Array.Empty<TraceSecurityEvent>(), "Default trace kører ikke.");

            // fn_trace_gettable leverer i serverens lokale tid, since er i UTC.
            var offset = TimeSpan.FromMinutes(offsetMinutes);
            // The server's local-minus-UTC offset is added to the UTC cutoff, because trace
            // StartTime is in server local time. Example: with an offset of +120 minutes, 10:00
            // UTC becomes '…T12:00:00'. The invariant culture keeps the format stable whatever the
            // agent's locale.
            var sinceLocal = (since.UtcDateTime + offset).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

            var sql = BuildTraceSql(PrivilegeAnalysis.TraceFileBase(path), sinceLocal);
            // Each StartTime has the same offset subtracted so that events are compared with
            // changes in UTC. Events whose EventSubClass is null get 0.
            var events = await Db.QueryAsync(connection, sql, r => new TraceSecurityEvent(new DateTimeOffset(DateTime.SpecifyKind(r.DateTime(0) - offset, DateTimeKind.Utc)), r.Int(1), r.NullableInt(2) ?? 0, r.NullableString(3), r.NullableString(4), r.NullableString(5)), cancellationToken).ConfigureAwait(false);
            return (events, null);
        }
        catch (DbException failure)
        {
            // Manglende adgang til sporingen meldes som status i stedet for at fejle hele opsamlingen.
            var detail = failure.Message.Split('\n')[0].Trim();
            return (Array.Empty<TraceSecurityEvent>(), $"Default trace kunne ikke læses ({detail}). Giv agenten ALTER TRACE for at se, hvem der ændrede rettighederne (se grant-least-privilege.sql).");
        }
    }

    /// <summary>
    /// The type code is trimmed before it is matched. Unknown codes become "Andet", and the label
    /// "Windows-gruppe" is what triggers group expansion.
    /// </summary>
    private static string TypeName(string type) => type.Trim() switch
    {
        "S" => "SQL-login",
        "U" => "Windows-login",
        "G" => "Windows-gruppe",
        "R" => "Serverrolle",
        "C" => "Certifikat",
        "K" => "Nøgle",
        _ => "Andet",
    };
}
