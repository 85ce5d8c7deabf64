/*
 * Describes the DAX 2012 and R2 schema. Batch jobs use the same shared job-table helpers as 2009.
 * Number sequences differ: each is keyed by RECID, its company comes from a join to
 * NUMBERSEQUENCESCOPE, and an EXISTS probe on NUMBERSEQUENCEREFERENCE shows whether it is still in
 * use. NumberSequences checks read access and columns first and drops each piece it cannot build,
 * recording a message for it. The class is not sealed; FinanceOperationsAdapter inherits all of
 * this and changes only versions and schema file.
 */
using System.Globalization;

namespace OblaLin.Core.DynamicsAx;

/// <summary>How the coordinator really stores batch tasks and number sequences in DAX 2012.</summary>
public class Ax2012Adapter : AxSchemaAdapter
{
    public override IReadOnlyList<AxVersion> Versions => [AxVersion.Ax2012, AxVersion.Ax2012R2];

    public override string SchemaFileName => "schema-ax2012";

    public override IReadOnlyList<string> BatchTables => ["BATCHJOB", "BATCHJOBHISTORY"];

    public override IReadOnlyList<string> NumberSequenceTables =>
        ["NUMBERSEQUENCETABLE", "NUMBERSEQUENCESCOPE", "NUMBERSEQUENCEREFERENCE"];

    public override bool LocalBatchTimes => false;

    /// <summary>The columns the scans select.</summary>
    public override IReadOnlyDictionary<string, IReadOnlyList<string>> RequiredColumns =>
        new Dictionary<string, IReadOnlyList<string>>
        {
            ["BATCHJOB"] =
            [
                "RECID", "CAPTION", "COMPANY", "STATUS", "ORIGSTARTDATETIME", "STARTDATETIME", "ENDDATETIME",
            ],
            ["BATCHJOBHISTORY"] =
            [
                "RECID", "BATCHJOBID", "CAPTION", "COMPANY", "STATUS", "STARTDATETIME", "ENDDATETIME",
            ],
            ["NUMBERSEQUENCETABLE"] =
            [
                "RECID", "NUMBERSEQUENCE", "NUMBERSEQUENCESCOPE", "TXT", "LOWEST", "HIGHEST", "NEXTREC",
                "FORMAT", "BLOCKED", "CONTINUOUS", "CYCLIC", "MANUAL", "LATESTCLEANDATETIME", "CLEANINTERVAL",
            ],
            ["NUMBERSEQUENCESCOPE"] = ["RECID", "DATAAREA"],
            ["NUMBERSEQUENCEREFERENCE"] = ["NUMBERSEQUENCEID"],
            ["SYSTEMSEQUENCES"] = ["TABID", "NEXTVAL", "MAXVAL", "NAME"],
            ["SQLDICTIONARY"] = ["TABLEID", "FIELDID", "NAME", "RECID"],
            ["DATAAREA"] = ["ID", "NAME", "ISVIRTUAL"],
        };

    /// <summary>The key of a number sequence is its <c>RECID</c>.</summary>
    public override string SequenceKey(AxNumberSequenceRow row)
    {
        // A null row throws before any key is built.
        ArgumentNullException.ThrowIfNull(row);
        // The invariant culture keeps the key text the same whatever the current culture is.
        return row.RecId.ToString(CultureInfo.InvariantCulture);
    }

    public override AxBatchStatus BatchStatus(int status) => JobStatus(status);

    public override AxQuery BatchJobs(AxDatabase database) => JobBatchJobs(database);

    /// <summary>
    /// afterRecId is forwarded unchanged to the shared history query.
    /// </summary>
    public override AxQuery BatchHistory(AxDatabase database, long? afterRecId) => JobBatchHistory(database, afterRecId);

    // -- Number sequences -------------------------------------------------------------

    public override AxQuery NumberSequences(AxDatabase database)
    {
        // A null database throws before any permission or column probing.
        ArgumentNullException.ThrowIfNull(database);

        // Gets one message for each feature that has to be dropped; the list goes to
        // NumberSequenceQuery along with the SQL fragments.
        var missing = new List<string>();

        // The company comes from the sequence's scope; without read access to it, or without the
        // columns needed for the join, the company stays empty.
        var dataAreaColumn = "CAST(NULL AS nvarchar(10))";
        // Stays null when the join cannot be built, so no join clause is supplied.
        string? scopeJoin = null;
        // All four checks must pass: read access, plus the three columns that the join and select
        // use. If any one fails, the NULL company fallback is used.
        if (database.CanRead("NUMBERSEQUENCESCOPE")
            && database.HasColumn("NUMBERSEQUENCESCOPE", "DATAAREA")
            && database.HasColumn("NUMBERSEQUENCESCOPE", "RECID")
            && database.HasColumn("NUMBERSEQUENCETABLE", "NUMBERSEQUENCESCOPE"))
        {
            // NULLIF makes a blank DATAAREA the same as a missing one; for example, N'' becomes
            // NULL.
            dataAreaColumn = "NULLIF(sc." + AxSql.Identifier("DATAAREA") + ", N'')";
            // A LEFT JOIN keeps sequences whose scope row is absent; their company is simply NULL.
            scopeJoin =
                $"LEFT JOIN {database.Qualified("NUMBERSEQUENCESCOPE")} sc ON sc.{AxSql.Identifier("RECID")} = n.{AxSql.Identifier("NUMBERSEQUENCESCOPE")}";
        }
        else
        {
            missing.Add(
                "Firma vises ikke: agenten må ikke læse NUMBERSEQUENCESCOPE (eller den mangler DATAAREA).");
        }

        // Whether any reference still points at the sequence. It is probed with EXISTS rather than
        // joined in, so a sequence with several references still yields a single row.
        string? referencedExpression = null;
        if (database.CanRead("NUMBERSEQUENCEREFERENCE") && database.HasColumn("NUMBERSEQUENCEREFERENCE", "NUMBERSEQUENCEID"))
        {
            // Gives 1 or 0 per sequence; a sequence with three references still gives 1 and one
            // row.
            referencedExpression =
                $"CASE WHEN EXISTS (SELECT 1 FROM {database.Qualified("NUMBERSEQUENCEREFERENCE")} r "
                + $"WHERE r.{AxSql.Identifier("NUMBERSEQUENCEID")} = n.{AxSql.Identifier("RECID")}) THEN 1 ELSE 0 END";
        }
        else
        {
            missing.Add(
                "Det kan ikke ses, om en spærret nummerserie stadig bruges: agenten må ikke læse "
                + "NUMBERSEQUENCEREFERENCE (eller den mangler NUMBERSEQUENCEID).");
        }

        // Any fragment that could not be built is passed as null, with its reason in missing.
        return NumberSequenceQuery(database, dataAreaColumn, scopeJoin, referencedExpression, missing);
    }
}
