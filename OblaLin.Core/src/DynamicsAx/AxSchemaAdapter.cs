/*
 * Describes, for each AX database version, which tables and columns hold batch jobs, number
 * sequences and recId sequences. It builds the T-SQL that reads them and turns the returned rows
 * into batch-job, run, number-sequence and recId-sequence models. The abstract base holds the
 * shared query builders and row interpretation. Each version is one shared instance, chosen by
 * For, that supplies its table lists, its status mapping and which builder its BatchJobs and
 * NumberSequences use. The builders first check with Unreadable that their tables exist and may be
 * read, then assemble an AxSelect, and return an unmeasurable result with a reason instead of SQL
 * when something is missing. Jobs and runs meet through a text key: Interpret looks runs up by
 * JobKey, and history rows are keyed by their job's record id.
 */
using System.Globalization;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// Kender forskellen på AX-ens versioner — hver er beskrevet et sted, og herfra læses den.
/// </summary>
public abstract class AxSchemaAdapter
{
    /// <summary>Det antal batchjobs der hentes første gang.</summary>
    public const int MaxBatchJobs = 1_000;

    /// <summary>Det antal færdiggjorte kørsler der læses første gang.</summary>
    public const int MaxHistoryRows = 1_000;

    /// <summary>
    /// Overlap når BATCHJOBHISTORY læses efter vandmærket: der læses lidt hen over vandmærket.
    /// </summary>
    public const long HistoryOverlap = 2_000;

    /// <summary>Loft over rækkerne i ét historikvindue ved et vandmærkeslag.</summary>
    public const int MaxHistoryRowsAfterWatermark = 3_000;

    /// <summary>Det antal nummerserier der hentes første gang.</summary>
    public const int MaxNumberSequences = 5_000;

    /// <summary>Det antal recId-tabeller der vises.</summary>
    public const int MaxRecIdSequences = 500;

    /// <summary>Forskellen på serverens tid og UTC, i minutter.</summary>
    protected const string UtcOffset = "DATEDIFF(minute, GETDATE(), GETUTCDATE())";

    /// <summary>
    /// For and All return these same instances rather than creating new adapters.
    /// </summary>
    public static readonly AxSchemaAdapter Ax30 = new Ax30Adapter();
    public static readonly AxSchemaAdapter Ax40 = new Ax40Adapter();
    public static readonly AxSchemaAdapter Ax2009 = new Ax2009Adapter();
    public static readonly AxSchemaAdapter Ax2012 = new Ax2012Adapter();
    public static readonly AxSchemaAdapter FinanceOperations = new FinanceOperationsAdapter();

    /// <summary>Hvilke AX-versioner adapteren gælder for.</summary>
    public abstract IReadOnlyList<AxVersion> Versions { get; }

    /// <summary>Navnet på den skemafil som adapteren svarer til.</summary>
    public abstract string SchemaFileName { get; }

    /// <summary>Tabellerne med batchjobs og færdiggjorte kørsler — den ene eller den anden.</summary>
    public abstract IReadOnlyList<string> BatchTables { get; }

    /// <summary>Tabellerne med nummerserier.</summary>
    public abstract IReadOnlyList<string> NumberSequenceTables { get; }

    /// <summary>Tabellerne og navnene på de kolonner der bruges.</summary>
    public abstract IReadOnlyDictionary<string, IReadOnlyList<string>> RequiredColumns { get; }

    /// <summary>Viser versionen jobbenes tider som serverens lokale tid — så der skal bruges serverens forskydning til UTC.</summary>
    public abstract bool LocalBatchTimes { get; }

    /// <summary>Hvad BATCH.STATUS betyder i denne version.</summary>
    public abstract AxBatchStatus BatchStatus(int status);

    /// <summary>Batchjobsene i databasen.</summary>
    public abstract AxQuery BatchJobs(AxDatabase database);

    /// <summary>Nummerserierne i databasen.</summary>
    public abstract AxQuery NumberSequences(AxDatabase database);

    /// <summary>Alle adaptere.</summary>
    public static IReadOnlyList<AxSchemaAdapter> All => [Ax30, Ax40, Ax2009, Ax2012, FinanceOperations];

    /// <summary>Den adapter der dækker en version.</summary>
    public static AxSchemaAdapter For(AxVersion version) =>
        version switch
        {
            AxVersion.Axapta30 => Ax30,
            AxVersion.Ax40 => Ax40,
            AxVersion.Ax2009 => Ax2009,
            AxVersion.Ax2012 or AxVersion.Ax2012R2 => Ax2012,
            AxVersion.FinanceOperations => FinanceOperations,
            _ => null,
        };

    /// <summary>Tabellerne med recId-sekvenserne.</summary>
    public static IReadOnlyList<string> RecIdTables => ["SYSTEMSEQUENCES", "SQLDICTIONARY"];

    /// <summary>Alle tabeller som adapteren læser.</summary>
    public IReadOnlyList<string> ReadTables =>
        [.. BatchTables.Concat(NumberSequenceTables).Concat(RecIdTables).Append("DATAAREA").Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Om betydningen af BATCH.STATUS er bekræftet.</summary>
    public virtual bool BatchStatusVerified => false;

    /// <summary>Færdiggjorte kørsler, eventuelt kun dem der er kommet efter et vandmærke. Opgøres ikke i denne version og giver null.</summary>
    public virtual AxQuery BatchHistory(AxDatabase database, long? afterRecId) => null;

    /// <summary>AX's egne virksomheder — DATAAREA.</summary>
    public static AxQuery Companies(AxDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Unreadable gives null when DATAAREA exists and may be read; any text it returns becomes
        // the reason the query cannot be measured.
        if (Unreadable(database, ["DATAAREA"]) is { } reason) return AxQuery.Unmeasurable(reason);

        // ID is the only required column; NAME and ISVIRTUAL are optional, so the company list can
        // still be read without them.
        var result = new AxSelect(database, "DATAAREA", "d").Add("ID", "nvarchar(10)").Add("NAME", "nvarchar(60)", required: false).Add("ISVIRTUAL", "int", required: false);
        if (result.MissingReason() is { } missing)
            return AxQuery.Unmeasurable(missing);
        // At most 500 companies are returned, ordered by ID so the list comes back in the same
        // order each time.
        return AxQuery.Ok($"SELECT TOP (500) {result.SelectList} FROM {database.Qualified("DATAAREA")} d ORDER BY d.{AxSql.Identifier("ID")}");
    }

    /// <summary>SYSTEMSEQUENCES — en recId per tabel og virksomhed.</summary>
    public virtual AxQuery RecIds(AxDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (Unreadable(database, ["SYSTEMSEQUENCES"]) is { } reason) return AxQuery.Unmeasurable(reason);

        var result = new AxSelect(database, "SYSTEMSEQUENCES", "s");
        var notes = new List<string>();

        string name;
        // Table names come from a correlated subquery into SQLDICTIONARY, taking the row whose
        // TABLEID equals the sequence's TABID and whose FIELDID is 0. It is used only when the
        // table may be read and all three of its columns exist.
        if (database.CanRead("SQLDICTIONARY") && database.HasColumn("SQLDICTIONARY", "NAME")
            && database.HasColumn("SQLDICTIONARY", "FIELDID") && database.HasColumn("SQLDICTIONARY", "TABLEID"))
        {
            name = $"(SELECT TOP 1 d.{AxSql.Identifier("NAME")} FROM {database.Qualified("SQLDICTIONARY")} d " +
                   $"WHERE d.{AxSql.Identifier("TABLEID")} = s.{AxSql.Identifier("TABID")} AND d.{AxSql.Identifier("FIELDID")} = 0)";
        }
        else
        {
            // The typed NULL keeps the name slot in place, so the row shape stays the same whether
            // or not names can be read.
            name = "CAST(NULL AS nvarchar(40))";
            notes.Add("Tabelnavne vises ikke: agenten må ikke læse SQLDICTIONARY (eller den mangler NAME/FIELDID). " +
                      "Tabellerne vises med deres tabel-id.");
        }

        // The column order is TABID, DATAAREAID, NEXTVAL, MAXVAL and then the name. NEXTVAL and
        // MAXVAL are cast to bigint, so int and bigint schemas return the same type.
        result.Add("TABID", "int")
              .Add("DATAAREAID", "nvarchar(10)", required: false).AddExpression("CAST(" + result.Column("NEXTVAL", "bigint") + " AS bigint)")
              .AddExpression("CAST(" + result.Column("MAXVAL", "bigint", required: false) + " AS bigint)")
              .AddExpression(name);

        // When SYSTEMSEQUENCES has no NAME column, no filter is added and every row is a
        // candidate.
        var seqno = database.HasColumn("SYSTEMSEQUENCES", "NAME")
            ? $" WHERE s.{AxSql.Identifier("NAME")} = N'SEQNO'" // recId-sekvenserne i AX hedder "SEQNO"
            : string.Empty;
        if (result.MissingReason() is { } missing)
            return AxQuery.Unmeasurable(missing);
        // Sorting by NEXTVAL descending puts the most advanced counters first, so the TOP 500 cut
        // drops the lowest ones.
        var sql = $"SELECT TOP ({MaxRecIdSequences}) {result.SelectList} FROM {database.Qualified("SYSTEMSEQUENCES")} s" +
                  $"{seqno} ORDER BY s.{AxSql.Identifier("NEXTVAL")} DESC";
        // The notes from this method come before the select's own notes.
        return AxQuery.Ok(sql, [.. notes, .. result.Notes]);
    }

    /// <summary>Nævner det manglende med tabelnavn, så brugeren kan se det på skemafilen.</summary>
    protected static string Unreadable(AxDatabase database, IReadOnlyList<string> tables)
    {
        // Missing tables are reported before permissions are looked at: if any table is absent,
        // read access is not checked at all. For example, tables A and B with B absent give the
        // singular wording naming only Schema.B.
        var missingTables = tables.Where(t => !database.HasTable(t)).ToList();
        if (missingTables.Count > 0)
            return $"Ikke målbar: {database.Database} har ikke {(missingTables.Count == 1 ? "tabellen" : "tabellerne")} " +
                   $"{string.Join(", ", missingTables.Select(t => database.Schema + "." + t))}, " +
                   $"som {AxVersions.Text(database.Version)} forventes at have.";
        // With every table present, the result is null only when all of them may be read; the
        // unreadable ones go to AxReadAccess.NotMeasurable.
        var denied = tables.Where(t => !database.CanRead(t)).ToList();
        return denied.Count == 0 ? null : AxReadAccess.NotMeasurable(database, tables: denied);
    }

    /// <summary>Job-nøglen.</summary>
    public virtual string JobKey(AxBatchJobRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The default key is the record id in invariant culture. HistoryRun uses the same text
        // form of the history row's job record id, so both kinds of run meet under one key in
        // AxBatchHistory.Runs.
        return row.RecId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Jobbets navn som brugeren sammenligner med i AX.</summary>
    public virtual string Caption(AxBatchJobRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A blank or whitespace caption falls back to the record id, so record id 42 gives
        // Batchjob 42.
        if (!string.IsNullOrWhiteSpace(row.Caption)) return row.Caption.Trim();
        return "Batchjob " + row.RecId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Et tidspunkt fra AX til UTC. Datoer i år 1900 eller før giver null.</summary>
    public DateTime? ToUtc(DateTime? date, int? seconds, int offsetMinutes, TimeZoneInfo zone = null)
    {
        // Any value in the year 1900 or earlier counts as no time, and so does a null date.
        if (date is not { } value || value.Year <= 1900) return null;
        // When the version's times are already UTC, the value is only relabelled as Utc, and
        // seconds, offset and zone are not used. Server-local times go through AxLocalTime with
        // the server's offset.
        if (!LocalBatchTimes) return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return AxLocalTime.ToUtc(value, seconds, offsetMinutes, zone);
    }

    /// <summary>Et job og dets historik til det form som måltallene bruger.</summary>
    public AxBatchJob Interpret(OblaLin.Core.DynamicsAx.AxBatchJobRow row, AxBatchHistory history, string database, DateTime? firstSeenExecuting, TimeZoneInfo zone = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(history);
        // History is looked up by this key, so an override of JobKey changes which runs attach to
        // the job.
        var key = JobKey(row);
        var runs = history.Runs(database, key);
        // Median and p90 are computed over the same run list that supplies the run count.
        var (median, p90) = AxBatchHistory.Statistics(runs);
        // The last element of runs fills the last-run fields; with no runs, all of those fields
        // stay null.
        var last = runs.Count > 0 ? runs[^1] : null;
        return new AxBatchJob
        {
            Key = key,
            RecId = row.RecId,
            Caption = Caption(row),
            Company = Trim(row.Company),
            Group = Trim(row.Group),
            StatusCode = row.Status,
            Status = BatchStatus(row.Status),
            PlannedStartUtc = ToUtc(row.PlannedDate, row.PlannedSeconds, row.ServerUtcOffsetMinutes, zone),
            StartedUtc = ToUtc(row.StartDate, row.StartSeconds, row.ServerUtcOffsetMinutes, zone),
            EndedUtc = ToUtc(row.EndDate, row.EndSeconds, row.ServerUtcOffsetMinutes, zone),
            FirstSeenExecutingUtc = firstSeenExecuting,
            HistoryRuns = runs.Count,
            MedianSeconds = median,
            P90Seconds = p90,
            LastRunSeconds = last?.Duration.TotalSeconds,
            LastRunStatus = last?.Status,
            LastRunEndedUtc = last?.EndedUtc,
        };
    }

    /// <summary>En kørsel observeret fra et sporet EXECUTING til at jobbet ikke længere er det.</summary>
    public static AxBatchRun ObservedRun(AxBatchJob job, DateTime? seenExecutingSince)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Only a job now in Finished or Error, with a known end time, yields a run; any other
        // status, or a missing end, gives null.
        if (job.Status is not (AxBatchStatus.Finished or AxBatchStatus.Error) || job.EndedUtc is not { } end) return null;
        // The job's own start time wins; the time it was first seen executing is used only when
        // the start is unknown.
        var start = job.StartedUtc ?? seenExecutingSince;
        // An end before the start is discarded rather than producing a negative duration.
        if (start is not { } from || end < from) return null;
        // The run id is J, the record id, @ and the start as a 14-digit stamp. The same job
        // therefore gets a new id for each distinct start, and the J prefix keeps these ids apart
        // from history ids, which start with H.
        return new AxBatchRun(job.Key, "J" + job.RecId.ToString(CultureInfo.InvariantCulture) + "@" + from.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), job.Caption, job.Company, from, end, job.Status);
    }

    /// <summary>En linje fra BATCHJOBHISTORY som en kørsel.</summary>
    public AxBatchRun HistoryRun(OblaLin.Core.DynamicsAx.AxBatchHistoryRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // History rows carry no separate seconds, so null is passed for seconds and the datetime
        // alone is converted.
        var from = ToUtc(row.StartDate, null, row.ServerUtcOffsetMinutes);
        var end = ToUtc(row.EndDate, null, row.ServerUtcOffsetMinutes);
        // A row is dropped when either time is missing or falls in 1900 or earlier, when it ends
        // before it starts, or when it has no job record id.
        if (from is not { } fromUtc || end is not { } endUtc || endUtc < fromUtc || row.JobRecId is not { } batchJobId) return null;
        // The run is filed under the job record id as text, matching the default JobKey, and its
        // id H plus the history record id keeps it distinct from observed runs.
        return new AxBatchRun(batchJobId.ToString(CultureInfo.InvariantCulture), "H" + row.RecId.ToString(CultureInfo.InvariantCulture), Trim(row.Caption), Trim(row.Company), fromUtc, endUtc, BatchStatus(row.Status));
    }

    /// <summary>Nøglen på en nummerserie.</summary>
    public virtual string SequenceKey(AxNumberSequenceRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return (Trim(row.Company) ?? "*") + "/" + row.Code.Trim();
    }

    /// <summary>En nummerserie med fyldningsgrad, formatets kapacitet, oprydning og forudsigelse.</summary>
    public AxNumberSequence Interpret(AxNumberSequenceRow row, IEnumerable<AxSample> samples, DateTime nowUtc, int forecastDays, TimeZoneInfo zone = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The fill level is (NEXTREC - LOWEST) / (HIGHEST - LOWEST), as the query sorts by; a
        // zero-width range counts as unused.
        var width = row.Highest - row.Lowest;
        // For example, Lowest 1, Highest 101 and Next 51 give a width of 100 and 50 percent. A
        // Next outside the range is clamped to 0 or 100.
        var percent = width > 0 ? Math.Clamp((row.Next - row.Lowest) / (double)width * 100.0, 0, 100) : 0;
        // The format's digits are its # placeholders, e.g. "SO-#####" holds 5 digits and at most
        // 99,999; a format without # gives no capacity.
        int? digits = row.Format?.Count(c => c == '#') is > 0 and <= 18 and var d ? d : null;
        // Max is set to Highest, the same limit the forecast receives, and Remaining is floored at
        // 0 when Next has passed Highest.
        return new AxNumberSequence
        {
            Key = SequenceKey(row),
            Code = row.Code.Trim(),
            Company = Trim(row.Company),
            Text = Trim(row.Text),
            Lowest = row.Lowest,
            Highest = row.Highest,
            Next = row.Next,
            Format = Trim(row.Format),
            FormatDigits = digits,
            FormatCapacity = digits is { } n ? (long)Math.Pow(10, n) - 1 : null,
            Max = row.Highest,
            UsedPercent = percent,
            Remaining = Math.Max(0, row.Highest - row.Next),
            Blocked = row.Blocked,
            Continuous = row.Continuous,
            Cyclic = row.Cyclic,
            Manual = row.Manual,
            Referenced = row.Referenced,
            // A NULL cleanup date means the column could not be read; AX itself stores 1900 for
            // never, which ToUtc turns into a null time.
            LastCleanUtc = ToUtc(row.LastCleanDate, row.LastCleanSeconds, row.ServerUtcOffsetMinutes, zone),
            CleanupKnown = row.LastCleanDate is not null,
            CleanIntervalHours = row.CleanIntervalHours,
            Forecast = AxForecast.From(samples, nowUtc, row.Next, row.Highest, forecastDays),
        };
    }

    /// <summary>Nøglen på en recId-sekvens.</summary>
    public static string RecIdKey(AxRecIdRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return row.TableId.ToString(CultureInfo.InvariantCulture) + "/" + (Trim(row.Company) ?? "*");
    }

    /// <summary>En recId-sekvens med fyldningsgrad og forudsigelse.
    /// nextValIsInt angiver at NEXTVAL er en 32-bit int; ellers er loftet 64 bit.
    /// MAXVAL bruges kun når den er positiv og under typens loft.</summary>
    public static AxRecIdSequence Interpret(AxRecIdRow row, bool nextValIsInt, IEnumerable<AxSample> samples, DateTime nowUtc, int forecastDays)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The ceiling follows NEXTVAL's storage type: 2,147,483,647 for int, long.MaxValue
        // otherwise.
        var ceiling = nextValIsInt ? int.MaxValue : long.MaxValue;
        // MAXVAL replaces the ceiling only when it is positive and below it; a null, zero,
        // negative or too-large value falls back to the ceiling.
        var max = row.MaxVal is { } m && m > 0 && m < ceiling ? m : ceiling;
        // For example, an int NEXTVAL of 1,073,741,824 with no usable MAXVAL gives 50 percent. The
        // clamp keeps a negative NextVal at 0.
        var percent = Math.Clamp(row.NextVal / (double)max * 100.0, 0, 100);
        return new AxRecIdSequence
        {
            Key = RecIdKey(row),
            TableId = row.TableId,
            TableName = Trim(row.TableName),
            Company = Trim(row.Company),
            Next = row.NextVal,
            Max = max,
            Bits = nextValIsInt ? 32 : 64,
            UsedPercent = percent,
            Remaining = Math.Max(0, max - row.NextVal),
            Forecast = AxForecast.From(samples, nowUtc, row.NextVal, max, forecastDays),
        };
    }

    /// <summary>Den trimmede tekst, eller null når den er tom.</summary>
    protected static string Trim(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Forespørgslen på NUMBERSEQUENCETABLE, sorteret efter hvor fyldt nummerserien er.</summary>
    internal static AxQuery NumberSequenceQuery(AxDatabase database, string companyExpression, string companyJoin,
        string referencedExpression, IEnumerable<string> extraNotes)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (Unreadable(database, ["NUMBERSEQUENCETABLE"]) is { } reason) return AxQuery.Unmeasurable(reason);

        var result = new AxSelect(database, "NUMBERSEQUENCETABLE", "n");

        // Big reads a required column cast to bigint, so the counters come back as bigint whatever
        // their stored type.
        string Big(string column) => "CAST(" + result.Column(column, "bigint") + " AS bigint)";
        // ISNULL makes a NULL flag read as 0, the same as an unset flag.
        string Flag(string column, string lost) => "ISNULL(" + result.Column(column, "int", required: false, lost) + ", 0)";

        string cleanupDate;
        string cleanupTime;
        // A schema with the combined LATESTCLEANDATETIME column needs no separate time, so the
        // time slot is a typed NULL; otherwise the date and the seconds come from two columns.
        if (database.HasColumn("NUMBERSEQUENCETABLE", "LATESTCLEANDATETIME"))
        {
            cleanupDate = result.Column("LATESTCLEANDATETIME", "datetime", required: false);
            cleanupTime = "CAST(NULL AS int)";
        }
        else
        {
            cleanupDate = result.Column("LATESTCLEANDATE", "datetime", required: false, whatIsLost: "seneste oprydning af kontinuerlige nummerserier kendes ikke.");
            cleanupTime = result.Column("LATESTCLEANTIME", "int", required: false);
        }

        // The column order is fixed, ending with the server's UTC offset. companyExpression and
        // referencedExpression only fill their slots, and a null referencedExpression becomes a
        // typed NULL.
        result.AddExpression(Big("RECID"))
            .AddExpression(result.Column("NUMBERSEQUENCE", "nvarchar(20)"))
            .AddExpression(companyExpression)
            .AddExpression(result.Column("TXT", "nvarchar(60)", required: false))
            .AddExpression(Big("LOWEST"))
            .AddExpression(Big("HIGHEST"))
            .AddExpression(Big("NEXTREC"))
            .AddExpression(result.Column("FORMAT", "nvarchar(40)", required: false, "formatets bredde kan ikke sammenlignes med HIGHEST."))
            .AddExpression(Flag("BLOCKED", "spærrede nummerserier kan ikke ses."))
            .AddExpression(Flag("CONTINUOUS", "kontinuerlige nummerserier kan ikke ses."))
            .AddExpression(Flag("CYCLIC", "cykliske nummerserier kan ikke ses (de regnes som almindelige)."))
            .AddExpression(Flag("MANUAL", "manuelle nummerserier kan ikke ses (de regnes som almindelige)."))
            .AddExpression(referencedExpression ?? "CAST(NULL AS int)")
            .AddExpression(cleanupDate)
            .AddExpression(cleanupTime)
            .AddExpression("CAST(" + result.Column("CLEANINTERVAL", "float", required: false) + " AS float)")
            .AddExpression(UtcOffset);

        if (result.MissingReason() is { } missing)
            return AxQuery.Unmeasurable(missing);

        // The fill is the same ratio UsedPercent uses in Interpret. NULLIF turns a zero-width
        // range into NULL instead of a division by zero, and SQL Server sorts such NULLs last in a
        // descending order.
        var fill = $"(CAST(n.{AxSql.Identifier("NEXTREC")} AS float) - n.{AxSql.Identifier("LOWEST")}) / " +
                   $"NULLIF(CAST(n.{AxSql.Identifier("HIGHEST")} AS float) - n.{AxSql.Identifier("LOWEST")}, 0)";
        // companyJoin is appended after the alias only when one is given. The TOP 5,000 cut then
        // keeps the fullest sequences.
        var sql = $"SELECT TOP ({MaxNumberSequences}) {result.SelectList} FROM {database.Qualified("NUMBERSEQUENCETABLE")} n" +
                  $"{(companyJoin == null ? string.Empty : " " + companyJoin)} ORDER BY {fill} DESC";
        // The select's notes come first, then the caller's extra notes.
        return AxQuery.Ok(sql, [.. result.Notes, .. extraNotes]);
    }

    /// <summary>
    /// Reads batch jobs from BATCH, highest record ids first, capped at MaxBatchJobs.
    /// </summary>
    protected static AxQuery LegacyBatchJobs(AxDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (Unreadable(database, ["BATCH"]) is { } reason) return AxQuery.Unmeasurable(reason);

        var result = new AxSelect(database, "BATCH", "b");
        // Thirteen values are selected in the same slots JobBatchJobs uses: record id, class
        // number, caption, company, group, status, planned date and seconds, start date and
        // seconds, end date and seconds, and the UTC offset. BATCH has no caption or planned
        // start, so those three slots are typed NULLs.
        result.AddExpression("CAST(" + result.Column("RECID", "bigint") + " AS bigint)")
            .Add("CLASSNUM", "int", required: false, "jobbene kan ikke skelnes på klasse.")
            .AddExpression("CAST(NULL AS nvarchar(60))")
            .Add("COMPANY", "nvarchar(10)", required: false)
            .Add("GROUPID", "nvarchar(20)", required: false)
            .Add("STATUS", "int")
            .AddExpression("CAST(NULL AS datetime)")
            .AddExpression("CAST(NULL AS int)")
            .Add("STARTDATE", "datetime")
            .Add("STARTTIME", "int")
            .Add("ENDDATE", "datetime", required: false, "kørselstider kan ikke måles.")
            .Add("ENDTIME", "int", required: false)
            .AddExpression(UtcOffset);

        if (result.MissingReason() is { } missing)
            return AxQuery.Unmeasurable(missing);

        var sql = $"SELECT TOP ({MaxBatchJobs}) {result.SelectList} FROM {database.Qualified("BATCH")} b ORDER BY b.{AxSql.Identifier("RECID")} DESC";
        return AxQuery.Ok(sql, result.Notes);
    }

    /// <summary>Batchjobs fra BATCHJOB, med navn og tider som datetime.</summary>
    protected static AxQuery JobBatchJobs(AxDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (Unreadable(database, ["BATCHJOB"]) is { } reason) return AxQuery.Unmeasurable(reason);

        var result = new AxSelect(database, "BATCHJOB", "j");
        // This is the same slot layout as LegacyBatchJobs. BATCHJOB has no class number, group or
        // separate seconds, so those slots are typed NULLs, and ORIGSTARTDATETIME fills the
        // planned-start slot.
        result.AddExpression("CAST(" + result.Column("RECID", "bigint") + " AS bigint)")
            .AddExpression("CAST(NULL AS int)")
            .Add("CAPTION", "nvarchar(100)", required: false, "jobbene vises med RECID i stedet for navn.")
            .Add("COMPANY", "nvarchar(10)", required: false)
            .AddExpression("CAST(NULL AS nvarchar(20))")
            .Add("STATUS", "int")
            .Add("ORIGSTARTDATETIME", "datetime")
            .AddExpression("CAST(NULL AS int)")
            .Add("STARTDATETIME", "datetime", required: false, "den faktiske starttid kendes ikke; OblaLin bruger, hvornår den selv så jobbet køre.")
            .AddExpression("CAST(NULL AS int)")
            .Add("ENDDATETIME", "datetime", required: false, "sluttider kendes ikke.")
            .AddExpression("CAST(NULL AS int)")
            .AddExpression(UtcOffset);

        if (result.MissingReason() is { } missing)
            return AxQuery.Unmeasurable(missing);

        var sql = $"SELECT TOP ({MaxBatchJobs}) {result.SelectList} FROM {database.Qualified("BATCHJOB")} j ORDER BY j.{AxSql.Identifier("RECID")} DESC";
        return AxQuery.Ok(sql, result.Notes);
    }

    /// <summary>
    /// Reads finished runs from BATCHJOBHISTORY, either the newest ones or those after a record-id
    /// watermark.
    /// </summary>
    protected static AxQuery JobBatchHistory(AxDatabase database, long? afterRecId)
    {
        ArgumentNullException.ThrowIfNull(database);
        // A database without the table gives null, meaning no history, rather than the
        // unmeasurable result Unreadable would produce for a missing table.
        if (!database.HasTable("BATCHJOBHISTORY")) return null;
        if (Unreadable(database, ["BATCHJOBHISTORY"]) is { } reason) return AxQuery.Unmeasurable(reason);

        var result = new AxSelect(database, "BATCHJOBHISTORY", "h");
        result.AddExpression("CAST(" + result.Column("RECID", "bigint") + " AS bigint)")
            .AddExpression("CAST(" + result.Column("BATCHJOBID", "bigint") + " AS bigint)")
            .Add("CAPTION", "nvarchar(100)", required: false)
            .Add("COMPANY", "nvarchar(10)", required: false)
            .Add("STATUS", "int")
            .Add("STARTDATETIME", "datetime")
            .Add("ENDDATETIME", "datetime")
            .AddExpression(UtcOffset);

        if (result.MissingReason() is { } missing)
            return AxQuery.Unmeasurable(missing);

        var recId = "h." + AxSql.Identifier("RECID");
        // The window starts HistoryOverlap below the watermark and never below 0. A watermark of
        // 10,000 reads record ids above 8,000, and a watermark of 1,500 reads everything above 0.
        var where = afterRecId is { } watermark
            ? $" WHERE {recId} > {AxSql.Number(Math.Max(0, watermark - HistoryOverlap))}"
            : string.Empty;
        // Without a watermark, the newest 1,000 rows are read in descending order. With one, up to
        // 3,000 rows are read in ascending order, so the rows closest above the window's start
        // come first.
        var limit = afterRecId is null ? MaxHistoryRows : MaxHistoryRowsAfterWatermark;
        var order = afterRecId is null ? " DESC" : string.Empty;
        return AxQuery.Ok($"SELECT TOP ({limit}) {result.SelectList} FROM {database.Qualified("BATCHJOBHISTORY")} h{where} ORDER BY {recId}{order}", result.Notes);
    }

    /// <summary>
    /// Codes 0 to 8 map to named statuses; any other code, negative ones included, gives Unknown.
    /// </summary>
    protected static AxBatchStatus JobStatus(int status) => status switch
    {
        0 => AxBatchStatus.Hold, 1 => AxBatchStatus.Waiting, 2 => AxBatchStatus.Executing, 3 => AxBatchStatus.Error,
        4 => AxBatchStatus.Finished, 5 => AxBatchStatus.Ready, 6 => AxBatchStatus.NotRun,
        7 => AxBatchStatus.Cancelling, 8 => AxBatchStatus.Canceled, _ => AxBatchStatus.Unknown,
    };
}

/// <summary>Dynamics AX 3.0 — BATCH er jobtabellen, og der læses ingen historik.</summary>
public sealed class Ax30Adapter : AxSchemaAdapter
{
    public override IReadOnlyList<AxVersion> Versions { get; } = [AxVersion.Axapta30];
    public override string SchemaFileName => "schema-ax30";
    public override IReadOnlyList<string> BatchTables { get; } = ["BATCH"];
    public override IReadOnlyList<string> NumberSequenceTables { get; } = ["NUMBERSEQUENCETABLE", "NUMBERSEQUENCEREFERENCE"];
    /// <summary>
    /// This version's times are treated as server-local, so ToUtc converts them through AxLocalTime
    /// with the queried offset.
    /// </summary>
    public override bool LocalBatchTimes => true;

    /// <summary>
    /// The tables listed here are exactly those ReadTables collects for this adapter: BATCH, both
    /// number-sequence tables, both recId tables and DATAAREA.
    /// </summary>
    public override IReadOnlyDictionary<string, IReadOnlyList<string>> RequiredColumns { get; } =
        new Dictionary<string, IReadOnlyList<string>>
        {
            ["BATCH"] = ["RECID", "CLASSNUM", "COMPANY", "GROUPID", "STATUS", "STARTDATE", "STARTTIME", "ENDDATE", "ENDTIME"],
            ["NUMBERSEQUENCETABLE"] = ["RECID", "NUMBERSEQUENCE", "DATAAREAID", "TXT", "LOWEST", "HIGHEST", "NEXTREC", "FORMAT", "BLOCKED", "CONTINUOUS", "CYCLIC", "MANUAL", "LATESTCLEANDATE", "LATESTCLEANTIME", "CLEANINTERVAL"],
            ["NUMBERSEQUENCEREFERENCE"] = ["NUMBERSEQUENCE", "DATAAREAID"],
            ["SYSTEMSEQUENCES"] = ["TABID", "DATAAREAID", "NEXTVAL", "MAXVAL", "NAME"],
            ["SQLDICTIONARY"] = ["TABLEID", "FIELDID", "NAME", "RECID"],
            ["DATAAREA"] = ["ID", "NAME", "ISVIRTUAL"],
        };

    // Kun status 0-4 kendes i denne version.
    public override AxBatchStatus BatchStatus(int status) => status is >= 0 and <= 4 ? JobStatus(status) : AxBatchStatus.Unknown;

    /// <summary>Klassenummer, virksomhed og gruppe, da BATCH i 3.0 ikke har et navn på jobbet.</summary>
    public override string JobKey(AxBatchJobRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The record id is left out, so jobs with the same class, company and group share one key.
        // For example, class 42, company dat and no group give 42|dat|, and a missing class number
        // gives ? in the first part.
        return (row.ClassNumber?.ToString(CultureInfo.InvariantCulture) ?? "?") + "|" + (Trim(row.Company) ?? "") + "|" + (Trim(row.Group) ?? "");
    }

    public override string Caption(AxBatchJobRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The class number is preferred, with the group added in parentheses when present; without
        // a class number, Batch and the record id are used.
        var number = row.ClassNumber is { } c ? "Klasse " + c.ToString(CultureInfo.InvariantCulture) : "Batch " + row.RecId.ToString(CultureInfo.InvariantCulture);
        return Trim(row.Group) is { } group ? number + " (gruppe " + group + ")" : number;
    }

    /// <summary>
    /// BatchHistory is not overridden here, so it returns null for this version.
    /// </summary>
    public override AxQuery BatchJobs(AxDatabase database) => LegacyBatchJobs(database);

    public override AxQuery NumberSequences(AxDatabase database) => LegacyNumberSequences(database);

    internal static AxQuery LegacyNumberSequences(AxDatabase database)
    {
        var notes = new List<string>();
        string referenced = null;
        // The referenced flag needs the reference table to be readable with both its columns, and
        // NUMBERSEQUENCETABLE to have DATAAREAID, because the EXISTS matches on sequence code and
        // company.
        if (database.CanRead("NUMBERSEQUENCEREFERENCE") && database.HasColumn("NUMBERSEQUENCEREFERENCE", "NUMBERSEQUENCE")
            && database.HasColumn("NUMBERSEQUENCEREFERENCE", "DATAAREAID") && database.HasColumn("NUMBERSEQUENCETABLE", "DATAAREAID"))
        {
            // The flag is 1 when any reference row has the same code and company, otherwise 0.
            referenced = $"CASE WHEN EXISTS (SELECT 1 FROM {database.Qualified("NUMBERSEQUENCEREFERENCE")} r" +
                         $" WHERE r.{AxSql.Identifier("NUMBERSEQUENCE")} = n.{AxSql.Identifier("NUMBERSEQUENCE")}" +
                         $" AND r.{AxSql.Identifier("DATAAREAID")} = n.{AxSql.Identifier("DATAAREAID")}) THEN 1 ELSE 0 END";
        }
        else
        {
            notes.Add("Det kan ikke ses, om en spærret nummerserie stadig bruges: agenten må ikke læse NUMBERSEQUENCEREFERENCE (eller den mangler kolonner).");
        }

        // Without DATAAREAID the company slot is a typed NULL, and SequenceKey then uses * for the
        // company.
        var company = database.HasColumn("NUMBERSEQUENCETABLE", "DATAAREAID") ? "n." + AxSql.Identifier("DATAAREAID") : "CAST(NULL AS nvarchar(10))";
        // No company join is passed, since the company expression reads NUMBERSEQUENCETABLE
        // directly.
        return NumberSequenceQuery(database, company, null, referenced, notes);
    }
}
