using System.Data.Common;
using OblaLin.Core.Configuration;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Discovery;

/// <summary>
/// Checks the permissions the agent's login actually has, which is what is documented in
/// docs/setup/permissions.md. <c>HAS_PERMS_BY_NAME</c> is used rather than role membership, so permissions
/// granted through a custom role or directly on the login are found too.
/// </summary>
public static class PermissionCheck
{
    /// <summary>
    /// IS_SRVROLEMEMBER can return NULL, which CheckAsync treats as not sysadmin.
    /// </summary>
    internal const string WhoSql = "SELECT SUSER_SNAME(), IS_SRVROLEMEMBER('sysadmin')";

    /// <summary>
    /// Online, readable user databases this login has no database user in. Before SQL Server 2014 every
    /// one of them needs its own user, with VIEW DATABASE STATE, because database-scoped DMVs only return
    /// rows for databases the session can use. Since SQL Server 2014, CONNECT ANY DATABASE replaces this.
    /// </summary>
    internal const string DatabasesWithoutAccessSql = """
        SELECT name FROM sys.databases
        WHERE state = 0 AND database_id > 4 AND is_read_only = 0 AND source_database_id IS NULL AND HAS_DBACCESS(name) = 0
        ORDER BY name
        """;

    /// <summary>
    /// The order of the returned list matters: BuildSql tags each row with its index, and
    /// CheckAsync maps results back by that index. A managed instance counts as major 15, so it
    /// gets VIEW SERVER STATE and CONNECT ANY DATABASE but not the split 2022 permissions.
    /// </summary>
    internal static List<Check> ChecksFor(InstanceInfo instance)
    {
        var effectiveMajor = instance.IsManagedInstance ? 15 : instance.Version.Major;
        var checks = new List<Check>();

        if (effectiveMajor >= 16)
        {
            // VIEW ANY DEFINITION does not imply VIEW SERVER PERFORMANCE STATE or ...SECURITY STATE; the
            // ideal grant (see grant-agent-login.sql) uses both.
            checks.Add(new("VIEW SERVER PERFORMANCE STATE", "HAS_PERMS_BY_NAME(NULL, NULL, N'VIEW SERVER PERFORMANCE STATE')", true,
                "DMV'er: ventetyper, sessioner, plan cache og I/O."));
            // Both split permissions are marked required, so an instance on 16 or later reports
            // each of them separately.
            checks.Add(new("VIEW SERVER SECURITY STATE", "HAS_PERMS_BY_NAME(NULL, NULL, N'VIEW SERVER SECURITY STATE')", true,
                "Sikkerheds-DMV'er (fx audit og certifikater)."));
        }
        else
        {
            // Before SQL Server 2022 VIEW SERVER STATE is the one permission behind the same scope.
            checks.Add(new("VIEW SERVER STATE", "HAS_PERMS_BY_NAME(NULL, NULL, N'VIEW SERVER STATE')", true,
                "DMV'er: ventetyper, sessioner, plan cache og I/O."));
        }
        checks.Add(new("VIEW ANY DEFINITION", "HAS_PERMS_BY_NAME(NULL, NULL, N'VIEW ANY DEFINITION')", true,
            "Metadata: indexes, statistikker, filer. Giver ikke adgang til data."));

        if (effectiveMajor >= 12)
        {
            // From 12 on this replaces the per-database user check that CheckAsync adds below 12.
            checks.Add(new("CONNECT ANY DATABASE", "HAS_PERMS_BY_NAME(NULL, NULL, N'CONNECT ANY DATABASE')", true,
                "Åbne alle databaser, også nye, for databasetjek. Giver ikke adgang til data."));
        }

        foreach (var table in MsdbTables)
        {
            // Table names come only from MsdbTables, so splicing them into the SQL text cannot
            // bring in outside input. The purpose text is picked by name: sysjob*, sysschedules
            // and syscategories count as Agent jobs, suspect_pages has its own text, and
            // everything else counts as backup history.
            checks.Add(new($"SELECT ON msdb.dbo.{table}",
                $"HAS_PERMS_BY_NAME(N'msdb.dbo.{table}', N'OBJECT', N'SELECT')",
                true,
                table.StartsWith("sysjob", StringComparison.Ordinal) || table is "sysschedules" or "syscategories"
                    ? "SQL Server Agent-job og deres historik."
                    : table == "suspect_pages" ? "Beskadigede sider (suspect pages)." : "Backup- og restore-historik."));
        }

        // This is the only check that is not required.
        checks.Add(new("ALTER TRACE", "HAS_PERMS_BY_NAME(NULL, NULL, N'ALTER TRACE')", false,
            "Valgfri: hvem og hvornår ved ændringer af rettigheder, og fejltekster fra fejlloggen (docs/fejllog.md)."));
        return checks;
    }

    /// <summary>
    /// Builds one query of the form "SELECT 0, expr UNION ALL SELECT 1, expr ...", so every check
    /// runs in a single round trip. It expects at least one check, which ChecksFor always supplies.
    /// </summary>
    internal static string BuildSql(IReadOnlyList<Check> checks)
    {
        var sql = new System.Text.StringBuilder();
        for (var i = 0; i < checks.Count; i++)
        {
            sql.Append(i == 0 ? "SELECT " : "\nUNION ALL SELECT ").Append(i).Append(", ").Append(checks[i].Expression);
        }
        return sql.ToString();
    }

    public static async Task<ConnectionTestResult> CheckAsync(DbConnection connection, InstanceInfo instance, ConnectionTestResult result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(result);

        // WhoSql always returns exactly one row, so [0] is safe here.
        var (login, isSysadmin) = (await Db.QueryAsync(connection, WhoSql,
                r => (Login: r.NullableString(0), IsSysadmin: (r.NullableInt(1) ?? 0) == 1),
                cancellationToken).ConfigureAwait(false))[0];

        result = result with { Login = login, IsSysadmin = isSysadmin };

        var notes = new List<string>(result.Notes);

        if (isSysadmin)
        {
            notes.Add("Agentens login er sysadmin. Det virker, men er langt mere, end OblaLin har brug for. Giv rettighederne med GRANT-scriptet, og fjern sysadmin.");
        }

        // This is the real version, not the managed-instance mapping, because HAS_PERMS_BY_NAME is
        // missing only on 2000.
        if (instance.Version.Major < 9)
        {
            // No effective-permission function exists in 2000; the grant script still applies, but it cannot be verified from here.
            notes.Add("SQL Server 2000 kan ikke vise effektive rettigheder (HAS_PERMS_BY_NAME findes ikke). Se docs/legacy-versions.md for de rettigheder, agenten skal have.");
            return result with { PermissionsChecked = false, Notes = notes };
        }

        var checks = ChecksFor(instance);

        var rows = await Db.QueryAsync(connection, BuildSql(checks), r => (Column: r.Int(0), Granted: (r.NullableInt(1) ?? 0) == 1), cancellationToken).ConfigureAwait(false);
        // If an index is missing or its value is NULL, it reads as not granted through
        // GetValueOrDefault.
        var granted = rows.ToDictionary(x => x.Column, x => x.Granted);

        var permissions = checks.Select((c, i) => new PermissionStatus(c.Name, granted.GetValueOrDefault(i), c.Required, c.Purpose)).ToList();

        var effectiveMajor = instance.IsManagedInstance ? 15 : instance.Version.Major;
        // Below 12 there is no CONNECT ANY DATABASE, so each user database needs its own user.
        if (effectiveMajor < 12)
        {
            var missing = await Db.QueryAsync(connection, DatabasesWithoutAccessSql, r => r.String(0), cancellationToken).ConfigureAwait(false);
            // Only the first 10 names are listed. With 13 missing, the text is the ten names
            // followed by " og 3 flere".
            var list = string.Join(", ", missing.Take(10)) + (missing.Count > 10 ? $" og {missing.Count - 10} flere" : string.Empty);
            permissions.Add(new("Bruger i hver online brugerdatabase", Granted: missing.Count == 0, Required: true,
                missing.Count == 0
                    ? "Før SQL Server 2014 skal agenten have en bruger uden rettigheder i hver database (GRANT-scriptet opretter dem)."
                    : $"Mangler i: {list}. Kør GRANT-scriptet igen, også når der oprettes nye databaser."));
        }

        return result with { PermissionsChecked = true, Permissions = permissions, Notes = notes };
    }

    private static readonly string[] MsdbTables =
    [
        "backupset", "backupmediafamily", "backupmediaset", "restorehistory", "suspect_pages",
        "sysjobs", "sysjobsteps", "sysjobhistory", "sysjobactivity", "sysjobschedules", "sysschedules", "syscategories",
    ];

    internal sealed record Check(string Name, string Expression, bool Required, string Purpose);
}
