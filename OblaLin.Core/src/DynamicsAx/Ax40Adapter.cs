namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// How batch tasks and number sequences are stored in DAX 4.0.
///
/// Batch tasks live in a single <c>BATCH</c> table whose times are local. Status, key, caption and
/// required columns follow the 3.0 rules, and number sequences are read the legacy way.
/// </summary>
public sealed class Ax40Adapter : AxSchemaAdapter
{
    public override IReadOnlyList<AxVersion> Versions => [AxVersion.Ax40];

    public override string SchemaFileName => "schema-ax40";

    public override IReadOnlyList<string> BatchTables => ["BATCH"];

    public override IReadOnlyList<string> NumberSequenceTables =>
        ["NUMBERSEQUENCETABLE", "NUMBERSEQUENCEREFERENCE"];

    /// <summary>
    /// BATCH stores local times, unlike the 2009 and later adapters, which return false here.
    /// </summary>
    public override bool LocalBatchTimes => true;

    /// <summary>The same columns the 3.0 adapter requires.</summary>
    public override IReadOnlyDictionary<string, IReadOnlyList<string>> RequiredColumns =>
        Ax30.RequiredColumns;

    public override AxBatchStatus BatchStatus(int status) => Ax30.BatchStatus(status);

    /// <summary>
    /// Keys and captions are derived by the 3.0 rules, so a change there changes the keys for both
    /// versions.
    /// </summary>
    public override string JobKey(AxBatchJobRow row) => Ax30.JobKey(row);

    public override string Caption(AxBatchJobRow row) => Ax30.Caption(row);

    public override AxQuery BatchJobs(AxDatabase database) => LegacyBatchJobs(database);

    /// <summary>
    /// Sequences come from the legacy reader shared with 3.0 and 2009, not from the scope-based
    /// query.
    /// </summary>
    public override AxQuery NumberSequences(AxDatabase database) => Ax30Adapter.LegacyNumberSequences(database);
}
