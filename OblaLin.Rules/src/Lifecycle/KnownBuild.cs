/*
 * Record pairing a SQL Server release and build with its name, KB, release date and security flag.
 */
using OblaLin.Core.Instances;

namespace OblaLin.Rules.Lifecycle;

public sealed record KnownBuild(SqlServerRelease Release, SqlServerVersion Build,
    string Name, string Kb, DateOnly Released, bool Security);
