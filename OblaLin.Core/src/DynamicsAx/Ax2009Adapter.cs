/*
 * Describes the DAX 2009 schema to the base adapter: which versions it serves, which schema file
 * it reads, which tables hold batch jobs and number sequences, and which columns the scans need.
 * Batch status, job and history queries go to the base class's job-table helpers. Number sequences
 * are read with the 3.0 legacy query.
 */
namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// How batch jobs and number sequences are stored in DAX 2009: jobs and their history in
/// <c>BATCHJOB</c> and <c>BATCHJOBHISTORY</c>, number sequences read the legacy way.
/// </summary>
public sealed class Ax2009Adapter : AxSchemaAdapter
{
    public override IReadOnlyList<AxVersion> Versions => [AxVersion.Ax2009];

    public override string SchemaFileName => "schema-ax2009";

    public override IReadOnlyList<string> BatchTables => ["BATCHJOB", "BATCHJOBHISTORY"];

    public override IReadOnlyList<string> NumberSequenceTables =>
        ["NUMBERSEQUENCETABLE", "NUMBERSEQUENCEREFERENCE"];

    /// <summary>
    /// Batch times in these tables are not treated as local.
    /// </summary>
    public override bool LocalBatchTimes => false;

    /// <summary>
    /// A new dictionary is built on each access. Unlike 2012, NUMBERSEQUENCETABLE and
    /// SYSTEMSEQUENCES carry DATAAREAID directly, because there is no scope table here.
    /// </summary>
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
                "RECID", "NUMBERSEQUENCE", "DATAAREAID", "TXT", "LOWEST", "HIGHEST", "NEXTREC", "FORMAT",
                "BLOCKED", "CONTINUOUS", "CYCLIC", "MANUAL", "LATESTCLEANDATETIME", "CLEANINTERVAL",
            ],
            ["NUMBERSEQUENCEREFERENCE"] = ["NUMBERSEQUENCE", "DATAAREAID"],
            ["SYSTEMSEQUENCES"] = ["TABID", "DATAAREAID", "NEXTVAL", "MAXVAL", "NAME"],
            ["SQLDICTIONARY"] = ["TABLEID", "FIELDID", "NAME", "RECID"],
            ["DATAAREA"] = ["ID", "NAME", "ISVIRTUAL"],
        };

    public override AxBatchStatus BatchStatus(int status) => JobStatus(status);

    public override AxQuery BatchJobs(AxDatabase database) => JobBatchJobs(database);

    /// <summary>
    /// afterRecId is passed through unchanged; null is accepted.
    /// </summary>
    public override AxQuery BatchHistory(AxDatabase database, long? afterRecId) => JobBatchHistory(database, afterRecId);

    /// <summary>
    /// Calls the static 3.0 helper, so 2009 sequences are read exactly as 3.0 reads them.
    /// </summary>
    public override AxQuery NumberSequences(AxDatabase database) => Ax30Adapter.LegacyNumberSequences(database);
}
