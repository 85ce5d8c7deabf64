using System.Text.RegularExpressions;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// Detecting whether a connection string points at a Dynamics AX database, and translating
/// the answer into something the UI can work with. The structural detection itself lives in
/// <see cref="Recognise"/>, which takes already-loaded metadata and so has no SQL-server
/// dependency and can be tested on its own.
/// </summary>
public static class AxDetection
{
    public static readonly IReadOnlyList<string> KnownTables = new[]
    {
        "SQLDICTIONARY", "DATAAREA", "SYSCONFIG",
        "BATCH", "BATCHJOB", "BATCHJOBHISTORY", "BATCHGROUP",
        "NUMBERSEQUENCETABLE", "NUMBERSEQUENCESCOPE", "NUMBERSEQUENCEREFERENCE", "SYSTEMSEQUENCES",
        "MODELELEMENT",
    };

    /// <summary>
    /// Each name becomes an N'...' literal for the IN lists of both metadata queries; the names are
    /// fixed constants, so they are not escaped.
    /// </summary>
    private static string TableList =>
        string.Join(", ", KnownTables.Select(t => $"N'{t}'"));

    /// <summary>
    /// Reads the whole detection footprint of the current database in one query.
    /// <c>HAS_PERMS_BY_NAME</c> is checked per table and covers the whole SQL Server
    /// permission hierarchy, so a <c>db_owner</c> shows up as readable on everything even
    /// though it has never been granted SELECT specifically. The principal matching
    /// <c>SUSER_SID()</c> tells which database user the agent's login is mapped to, which
    /// <see cref="AxDatabase"/> needs in order to be able to print a grant script that does
    /// not assume that user is called the same as the login.
    /// </summary>
    public static string MetadataSql =>
        "SELECT s.name, UPPER(t.name), UPPER(c.name), TYPE_NAME(c.system_type_id), c.precision, c.max_length,\n" +
        "       ISNULL(HAS_PERMS_BY_NAME(QUOTENAME(s.name) + N'.' + QUOTENAME(t.name), N'OBJECT', N'SELECT'), 0),\n" +
        "       (SELECT TOP 1 p.name FROM sys.database_principals p WHERE p.sid = SUSER_SID())\n" +
        "FROM sys.tables t\n" +
        "JOIN sys.schemas s ON s.schema_id = t.schema_id\n" +
        "JOIN sys.columns c ON c.object_id = t.object_id\n" +
        $"WHERE UPPER(t.name) IN ({TableList})\n" +
        "ORDER BY s.name, t.name, c.column_id";

    /// <summary>
    /// SQL Server 2000 has neither <c>sys.tables</c> nor <c>HAS_PERMS_BY_NAME</c>. The
    /// database name is quoted directly into the object names.
    /// </summary>
    public static string MetadataSql2000(string database)
    {
        string db = AxSql.Identifier(database);
        // SQL Server 2000 exposes no per-table permission check, so the readable column is always
        // 0 and the database user column is always NULL here.
        return $"SELECT u.name, UPPER(o.name), UPPER(c.name), TYPE_NAME(c.xtype), c.xprec, c.length, 0, NULL\n" +
               $"FROM {db}.dbo.sysobjects o\n" +
               $"JOIN {db}.dbo.sysusers u ON u.uid = o.uid\n" +
               $"JOIN {db}.dbo.syscolumns c ON c.id = o.id\n" +
               $"WHERE o.xtype = 'U' AND UPPER(o.name) IN ({TableList})\n" +
               $"ORDER BY u.name, o.name, c.colid";
    }

    /// <summary>
    /// Builds the <see cref="AxDatabase"/> for the most likely Dynamics AX schema among the
    /// rows, or returns <c>null</c> if no single schema contains both SQLDICTIONARY and
    /// DATAAREA.
    /// </summary>
    public static AxDatabase? Recognise(string database, IReadOnlyList<AxDetectionRow> rows,
        IEnumerable<string> databasesOnInstance)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(databasesOnInstance);

        // A candidate schema holds both SQLDICTIONARY and DATAAREA. The one with the most
        // known tables wins; on a tie, dbo goes first.
        var candidates = rows.GroupBy(r => r.Schema, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Schema: g.Key, Tables: g.GroupBy(r => r.Table, StringComparer.OrdinalIgnoreCase)
                .Select(t => new AxTable(t.Key.ToUpperInvariant(), t.Any(r => r.Readable),
                    t.Select(r => new AxColumn(r.Column.ToUpperInvariant(), r.Type, r.Precision, r.MaxLength)).ToList()))
                .ToList()))
            .Where(s => s.Tables.Any(t => t.Name == "SQLDICTIONARY") && s.Tables.Any(t => t.Name == "DATAAREA"))
            .OrderByDescending(s => s.Tables.Count)
            .ThenBy(s => string.Equals(s.Schema, "dbo", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ToList();

        if (candidates.Count == 0)
        {
            return null;
        }

        var (schema, tables) = candidates[0];
        var notes = new List<string>();

        // Table names were upper-cased when the tables were built, so an ordinal comparison
        // against upper-case names is enough.
        bool Has(string t) => tables.Any(x => x.Name == t);

        // A 32-bit RECID means Axapta 2.5/3.0; a 64-bit one means AX 4.0 or later.
        var recId = tables.Single(t => t.Name == "SQLDICTIONARY").Column("RECID");

        // SQLDICTIONARY is left out because the PARTITION test is meant to look at the data tables
        // only; a PARTITION column in the dictionary alone does not count.
        var hasPartition = tables.Any(t => t.Name != "SQLDICTIONARY" && t.HasColumn("PARTITION"));
        // A model database next to this one, named <database>_model, is the sign that separates AX
        // 2012 R2/R3 from F&O when the model store is not inside the database.
        var model = databasesOnInstance.FirstOrDefault(d =>
            string.Equals(d, database + "_model", StringComparison.OrdinalIgnoreCase));

        AxVersion version;
        // The branches run from oldest to newest, and each one relies on the earlier tests having
        // failed. For example, the AX 2009 branch is reached only for a 64-bit RECID where
        // BATCHJOB exists.
        if (recId is null)
        {
            version = AxVersion.Unknown;
            notes.Add("SQLDICTIONARY har ingen RECID-kolonne, så versionen kan ikke bestemmes. AX-datatjek køres ikke.");
        }
        else if (recId.Precision <= 10)
        {
            version = AxVersion.Axapta30;
            notes.Add($"RECID er 32-bit (int) i skemaet {schema}: Axapta 2.5 eller 3.0 (de to kan ikke skelnes ud fra skemaet).");
        }
        else if (!Has("BATCHJOB"))
        {
            version = AxVersion.Ax40;
            notes.Add("RECID er 64-bit, og BATCHJOB findes ikke: AX 4.0.");
        }
        else if (!Has("NUMBERSEQUENCESCOPE"))
        {
            version = AxVersion.Ax2009;
            notes.Add("BATCHJOB findes, NUMBERSEQUENCESCOPE gør ikke: AX 2009.");
        }
        else if (!hasPartition)
        {
            version = AxVersion.Ax2012;
            notes.Add(Has("MODELELEMENT")
                ? "NUMBERSEQUENCESCOPE uden PARTITION-kolonne, og modellageret ligger i selve databasen: AX 2012 RTM/FP."
                : "NUMBERSEQUENCESCOPE uden PARTITION-kolonne: AX 2012 RTM/FP.");
        }
        else if (model is not null || Has("MODELELEMENT"))
        {
            version = AxVersion.Ax2012R2;
            notes.Add(model is not null
                ? $"PARTITION-kolonne og modeldatabasen {model}: AX 2012 R2/R3."
                : "PARTITION-kolonne og modellager i databasen: AX 2012 R2/R3.");
        }
        else
        {
            version = AxVersion.FinanceOperations;
            notes.Add($"PARTITION-kolonne, men intet modellager ({database}_model findes ikke på instansen): " +
                      "formodet Dynamics 365 F&O on-premises. Ligger AX 2012 R2/R3-modeldatabasen på en anden " +
                      "instans, er det i stedet AX 2012 R2/R3.");
        }

        if (!Has("SYSCONFIG"))
        {
            notes.Add("SYSCONFIG findes ikke (genkendt på SQLDICTIONARY og DATAAREA).");
        }

        // Unknown already has its own note, so it is left out here to avoid a second, misleading
        // verification note.
        if (!AxVersions.IsVerified(version) && version != AxVersion.Unknown)
        {
            notes.Add(AxVersions.VerificationText(version));
        }

        return new AxDatabase
        {
            Database = database,
            Schema = schema,
            Version = version,
            Tables = tables,
            ModelDatabase = model,
            DatabaseUser = rows.FirstOrDefault(r => r.DatabaseUser is not null)?.DatabaseUser,
            Notes = notes,
        };
    }
}

/// <summary>
/// Converting the local, unqualified datetimes AX stores into UTC. Batch timestamps are the
/// time on the AOS's clock, so the timezone to apply has to be configured or inferred.
/// </summary>
public static class AxLocalTime
{
    public const string Setting = "OblaLin:DynamicsAx:LocalTimeZone";

    /// <summary>
    /// With a timezone, the offset to remove from a local value is read on the value's own
    /// date rather than on today's: a span crossing a daylight-saving change would otherwise
    /// get it wrong for every older job. Without one, SQL Server's rounded offset is used.
    /// </summary>
    public static DateTime? ToUtc(DateTime? date, int? seconds, int serverOffsetMinutes, TimeZoneInfo? zone)
    {
        // Dates in 1900 or earlier are treated as empty. Seconds must lie between 0 and 86400; a
        // null seconds value counts as midnight.
        if (date is not { Year: > 1900 } || seconds is < 0 or > 86400)
        {
            return null;
        }

        // Unspecified kind makes GetUtcOffset read the value as a time in the zone itself rather
        // than as machine-local or UTC.
        var local = DateTime.SpecifyKind(date.Value.Date.AddSeconds(seconds ?? 0), DateTimeKind.Unspecified);
        var offset = zone is not null
            ? zone.GetUtcOffset(local)
            : TimeSpan.FromMinutes(-RoundedOffset(serverOffsetMinutes));

        return DateTime.SpecifyKind(local - offset, DateTimeKind.Utc);
    }

    /// <summary>
    /// A measured offset in minutes rounded to the 15 minutes every real UTC offset is a
    /// multiple of, so a reading taken across a minute boundary still lands on the right one.
    /// </summary>
    public static int RoundedOffset(int minutes) => (int)Math.Round(minutes / 15.0, MidpointRounding.AwayFromZero) * 15;

    /// <summary>
    /// The timezone the collector should apply to AX' local times, and — when no configured
    /// one applies — why. A configured timezone always wins and is not checked against
    /// anything. Without one, the agent's own timezone is trusted when SQL Server's offset is
    /// unknown or agrees with the agent's current offset to UTC.
    /// </summary>
    public static (TimeZoneInfo? Zone, string? Note) Resolve(string? configured, int? serverOffsetMinutes,
        DateTime nowUtc, TimeZoneInfo? agentZone = null)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // If the configured zone cannot be found, the result is a null zone, which makes ToUtc
            // fall back to the server offset. The note explains this to the user.
            return TimeZoneInfo.TryFindSystemTimeZoneById(configured.Trim(), out var named)
                ? (named, null)
                : (null, $"Tidszonen \"{configured.Trim()}\" ({Setting}) findes ikke på agentens server. AX' lokale tider omregnes i stedet med SQL Servers " +
                         "nuværende forskel til UTC, så tider fra før et skift mellem sommer- og vintertid kan være en time forkerte.");
        }

        agentZone ??= TimeZoneInfo.Local;

        // The agent zone's offset at nowUtc is negated so it matches the sign convention of SQL
        // Server's offset, and only then compared. A server offset of null also trusts the agent
        // zone.
        if (serverOffsetMinutes is not { } offset ||
            -(int)Math.Round(agentZone.GetUtcOffset(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc)).TotalMinutes) == RoundedOffset(offset))
        {
            return (agentZone, null);
        }

        return (null, $"AX' lokale tider (Axapta 3.0/4.0) omregnes med SQL Servers nuværende forskel til UTC, fordi agentens tidszone ({agentZone.Id}) " +
                      $"har en anden forskel lige nu. Tider fra før et skift mellem sommer- og vintertid kan derfor være en time forkerte. Sæt {Setting} " +
                      "til AOS'ens tidszone for at få dem helt rigtige.");
    }
}

/// <summary>
/// Everything to do with letting the agent read the AX data it measures. <see cref="Tables"/>
/// and <see cref="GrantSql"/> track <c>db/permissions/grant-dynamics-ax-read.sql</c>, which is
/// embedded in the assembly.
/// </summary>
public static class AxReadAccess
{
    public const string ScriptPath = "db/permissions/grant-dynamics-ax-read.sql";
    public const string RevokeScriptPath = "db/permissions/revoke-dynamics-ax-read.sql";
    public const string LoginPlaceholder = @"DOMÆNE\svc-oblalin$";

    /// <summary>
    /// The tables the check reads, in the order a default grant lists them, restricted to
    /// those the adapter actually queries and the database has. A version without an adapter
    /// has no tables, so there is nothing to grant or to be missing.
    /// </summary>
    public static IReadOnlyList<string> Tables(AxDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        var adapter = AxSchemaAdapter.For(database.Version);
        // A version with no adapter yields an empty list, so Missing is empty too and no grant is
        // produced.
        return adapter is null
            ? []
            : adapter.ReadTables.Where(database.HasTable).ToList();
    }

    /// <summary>
    /// The tables the agent still cannot read.
    /// </summary>
    public static IReadOnlyList<string> Missing(AxDatabase database) =>
        Tables(database).Where(t => !database.CanRead(t)).ToList();

    /// <summary>
    /// A script granting the agent read access to <paramref name="tables"/> in the database
    /// named by <paramref name="database"/>, for display in the app: no variables for the DBA
    /// to edit, so it can be read and run as it is. Without explicit tables it grants the full
    /// default set. The principal is the database user the login is already mapped to when
    /// there is one, and is created for the login only when there is no user at all.
    /// </summary>
    public static string GrantSql(AxDatabase database, string? login, IEnumerable<string>? tables = null)
    {
        ArgumentNullException.ThrowIfNull(database);

        // A blank login gives the placeholder, so the script stays readable, but it must be edited
        // before it is run.
        login = string.IsNullOrWhiteSpace(login) ? LoginPlaceholder : login.Trim();
        // The grant goes to the user the login is already mapped to. The login name is used only
        // when no user exists, and in that case the user is created under that name just below.
        var user = database.DatabaseUser ?? login;

        var sql = new System.Text.StringBuilder();
        sql.Append("USE ").Append(AxSql.Identifier(database.Database)).Append(";\r\n");

        if (database.DatabaseUser is null)
        {
            // The existence check is by SID, so a user mapped under a different name is not
            // created twice.
            sql.Append("IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE sid = SUSER_SID(").Append(AxSql.Literal(login)).Append("))\r\n")
               .Append("    CREATE USER ").Append(AxSql.Identifier(login)).Append(" FOR LOGIN ").Append(AxSql.Identifier(login)).Append(";\r\n");
        }

        // Distinct ignores case, so a table named twice in different casing is granted only once.
        foreach (var table in (tables ?? Tables(database)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            sql.Append("GRANT SELECT ON ").Append(database.Qualified(table)).Append(" TO ").Append(AxSql.Identifier(user)).Append(";\r\n");
        }

        return sql.ToString();
    }

    /// <summary>
    /// The embedded grant script as it is, with its placeholders for the DBA to fill in.
    /// <see cref="Script"/> builds it with the instance's own values instead.
    /// </summary>
    public static string Template()
    {
        // The resource name must match the embedded file's manifest name. If it does not, this
        // throws instead of returning an empty script.
        using var stream = typeof(AxReadAccess).Assembly.GetManifestResourceStream("OblaLin.Core.grant-dynamics-ax-read.sql")
            ?? throw new InvalidOperationException("grant-dynamics-ax-read.sql mangler i programmet.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The grant script with the database and the login filled in instead of the
    /// placeholders. The two strings it replaces must stay those of
    /// <c>db/permissions/grant-dynamics-ax-read.sql</c>.
    /// </summary>
    public static string Script(string database, string? login)
    {
        ArgumentNullException.ThrowIfNull(database);
        // These are exact ordinal matches. If either line in the .sql file changes, Replace finds
        // nothing and the placeholders are left in place without any error.
        return Template()
            .Replace("SET @DatabaseName = N'AXDB';", "SET @DatabaseName = " + AxSql.Literal(database) + ";", StringComparison.Ordinal)
            .Replace("SET @LoginName = N'DOMÆNE\\svc-oblalin$';", "SET @LoginName = " + AxSql.Literal(string.IsNullOrWhiteSpace(login) ? LoginPlaceholder : login.Trim()) + ";", StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes principal names from a grant or revoke script, so the script can be shared in
    /// a ticket without handing over a login name. Bracketed names after <c>CREATE USER</c>,
    /// <c>FOR LOGIN</c> and <c>TO</c>, and the literal in <c>SUSER_SID(...)</c>, become the
    /// placeholder — the script still runs once the real login is put back — and a quoted name
    /// after principal, user or login is left out.
    /// </summary>
    public static string? WithoutPrincipals(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // The placeholder is bracketed the same way as the names it replaces, so the rewritten
        // clauses stay valid T-SQL.
        string placeholder = AxSql.Identifier(LoginPlaceholder);

        // Bracketed identifiers following the clauses that name a principal.
        text = Regex.Replace(text,
            @"(CREATE USER |FOR LOGIN | TO )\[(?:[^\]]|\]\])*\]",
            m => m.Groups[1].Value + placeholder);

        // In a login filter the login only ever appears as an N'…' literal of SUSER_SID().
        text = Regex.Replace(text,
            @"SUSER_SID\(N'(?:[^']|'')*'\)",
            "SUSER_SID(" + AxSql.Literal(LoginPlaceholder) + ")");

        // Quoted names in messages such as: user "name".
        return Regex.Replace(text,
            @"\b(principal|user|login)\s+""[^""]*""",
            "$1 \"[udeladt]\"",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// States why an area is unmeasurable: which tables the agent cannot read, qualified by
    /// the schema they live in, and the script that would grant access.
    /// </summary>
    public static string NotMeasurable(AxDatabase database, IReadOnlyList<string> tables, string? login = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(tables);

        return $"Ikke målbar: agenten må ikke læse {string.Join(", ", tables.Select(t => $"{database.Schema}.{t}"))} " +
               $"i {database.Database} (valgfri AX-læseadgang). Kør som sysadmin eller db_owner: " +
               $"{GrantSql(database, login ?? database.AgentLogin, tables).Replace("\r\n", " ", StringComparison.Ordinal).Trim()}";
    }
}
