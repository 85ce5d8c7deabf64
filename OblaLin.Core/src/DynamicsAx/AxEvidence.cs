namespace OblaLin.Core.DynamicsAx
{
    /// <summary>
    /// What was read from one Dynamics AX database: its version, tables, companies and access details.
    /// </summary>
    public sealed record AxDatabase
    {
        public required string Database { get; init; }

        /// <summary>The schema that holds the model tables; used to qualify table names.</summary>
        public required string Schema { get; init; }

        public required AxVersion Version { get; init; }

        /// <summary>
        /// Defaults to empty, so lookups below return null or false rather than throwing when no
        /// tables were read.
        /// </summary>
        public IReadOnlyList<AxTable> Tables { get; init; } = [];

        public string? ModelDatabase { get; init; }

        /// <summary>
        /// Empty can mean either no companies or an unavailable read; CompaniesReason tells the two
        /// apart.
        /// </summary>
        public IReadOnlyList<AxCompany> Companies { get; init; } = [];

        /// <summary>
        /// Why <see cref="Companies"/> is empty, when it's an unavailability rather than zero.
        /// </summary>
        public string? CompaniesReason { get; init; }

        /// <summary>
        /// The mapped user the read queries touched — carried for diagnostics.
        /// </summary>
        public string? DatabaseUser { get; init; }

        /// <summary>SQL Agent job owner login, carried for diagnostics.</summary>
        public string? AgentLogin { get; init; }

        public AxReadIsolation Isolation { get; init; }

        /// <summary>
        /// Defaults to empty rather than null, so callers can enumerate without a check.
        /// </summary>
        public IReadOnlyList<string> Notes { get; init; } = [];

        /// <summary>
        /// Derived from Version on every read, so it always agrees with Version and needs no
        /// separate setting.
        /// </summary>
        public string VersionText => AxVersions.Text(Version);

        public bool Verified => AxVersions.IsVerified(Version);

        /// <summary>
        /// Matches names ignoring case and returns the first hit, so if two tables differ only by
        /// case, the later one is never found here.
        /// </summary>
        public AxTable? Table(string name)
            => Tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool HasTable(string name) => Table(name) is not null;

        /// <summary>
        /// False both when the table is absent and when it lacks the column; the "== true" folds
        /// the null from a missing table into false.
        /// </summary>
        public bool HasColumn(string table, string column) => Table(table)?.HasColumn(column) == true;

        /// <summary>Whether the table both exists and is readable.</summary>
        public bool CanRead(string table) => Table(table)?.Readable == true;

        /// <summary>A table qualified with this database's schema, both parts via <see cref="AxSql.Identifier"/>.</summary>
        public string Qualified(string table) => AxSql.Identifier(Schema) + "." + AxSql.Identifier(table);
    }

    /// <summary>
    /// The <see cref="AxDatabase"/> reads of several databases, captured together.
    /// </summary>
    public sealed record AxDatabaseSnapshot
    {
        /// <summary>When the values were captured (rows may come from different moments).</summary>
        public required DateTimeOffset CapturedAt { get; init; }

        /// <summary>One entry per queried database, matching the input.</summary>
    public required IReadOnlyList<AxDatabase> Databases { get; init; }

        /// <summary><see cref="AxDatabase.AgentLogin"/>, hoisted to the snapshot: one login reads every queried database.</summary>
        public string? AgentLogin { get; init; }

        /// <summary>Per-database failures, keyed by database name.</summary>
        public IReadOnlyDictionary<string, string> Problems { get; init; } = new Dictionary<string, string>();

        /// <summary>
        /// Returns null for a null name rather than matching a database; otherwise the first entry
        /// whose name matches ignoring case, or null when none does.
        /// </summary>
        public AxDatabase? Find(string? database) => database is null ? null
            : Databases.FirstOrDefault(d => string.Equals(d.Database, database, StringComparison.OrdinalIgnoreCase));

    }

    /// <summary>One logged column row of a detection read, with the database user that read it.</summary>
    public sealed record AxDetectionRow(string Schema, string Table, string Column, string Type, int Precision, int MaxLength, bool Readable, string? DatabaseUser = null);
}
