using OblaLin.Core.Servers;

namespace OblaLin.Servers;

/// <summary>
/// One connection to a Windows host and the reads over it; each read returns its facts or throws
/// <see cref="ServerAccessException"/>.
/// </summary>
public interface IWindowsServerSession : IDisposable
{
    /// <summary>The protocol the session uses (WS-Man, DCOM or "lokal").</summary>
    string Protocol { get; }

    /// <summary>Why this protocol and not the preferred one, when a fallback was taken.</summary>
    string? ProtocolNote { get; }

    Task<ServerOsInfo> GetOperatingSystemAsync(CancellationToken cancellationToken);

    Task<ServerPerformanceRaw> GetPerformanceAsync(DateTimeOffset now, CancellationToken cancellationToken);

    Task<IReadOnlyList<ServerDisk>> GetDisksAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<ServerService>> GetServicesAsync(CancellationToken cancellationToken);

    /// <summary>The named service, or null when the host has none by that name.</summary>
    Task<ServerService?> GetServiceAsync(string name, CancellationToken cancellationToken);

    /// <summary>Error events of each log since its start point, at most <paramref name="max"/> per log.</summary>
    Task<ServerEventRead> GetEventsAsync(IReadOnlyDictionary<string, DateTimeOffset> since, int max, CancellationToken cancellationToken);

    /// <summary>All scheduled tasks, with the run facts of the watched ones read within the budget.</summary>
    Task<ServerTaskRead> GetTasksAsync(Func<string, bool> watch, int maxWatched, TimeSpan budget, CancellationToken cancellationToken);
}

/// <summary>
/// Events read from a host: the entries in time order, how they were read, whether any log had
/// more than was kept (and which), and a note on the way they were read.
/// </summary>
public sealed record ServerEventRead(
    IReadOnlyList<ServerEventEntry> Entries,
    string Method,
    bool Truncated,
    string? Note,
    IReadOnlyList<string> TruncatedLogs);

/// <summary>The watched tasks, how many tasks the host has in all, and a note on what was left out.</summary>
public sealed record ServerTaskRead(IReadOnlyList<ServerTask> Tasks, int Total, string? Note);
