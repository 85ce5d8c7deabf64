/*
 * Holds the repository connection string; Program throws when it is blank.
 */
using OblaLin.Repository;

namespace OblaLin.Agent;

public sealed class RepositoryOptions
{
	public string? ConnectionString { get; set; }
}
