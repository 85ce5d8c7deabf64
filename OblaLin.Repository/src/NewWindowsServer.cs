namespace OblaLin.Repository;

/// <summary>The fields a new server is added with.</summary>
public sealed record NewWindowsServer(
    string Name,
    string Host,
    string Role,
    IReadOnlyList<string> WatchedServices,
    IReadOnlyList<string> IgnoredServices,
    bool Paused = false);
