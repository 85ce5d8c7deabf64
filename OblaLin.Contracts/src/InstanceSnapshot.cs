/*
 * Immutable record naming an instance by key, release and product version, with optional level,
 * update level, edition and server name.
 */
namespace OblaLin.Contracts;

public sealed record InstanceSnapshot
{
    public required string InstanceKey { get; init; }

    public required string Release { get; init; }

    public required string ProductVersion { get; init; }

    public string? ProductLevel { get; init; }

    public string? ProductUpdateLevel { get; init; }

    public string? Edition { get; init; }

    public string? ServerName { get; init; }
}
