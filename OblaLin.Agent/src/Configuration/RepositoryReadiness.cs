namespace OblaLin.Agent.Configuration;

/// <summary>
/// Opens once the repository's schema is in place, so the services that share the repository
/// wait for the migration the monitoring service runs at start.
/// </summary>
public sealed class RepositoryReadiness
{
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task Ready => _ready.Task;

    public void MarkReady() => _ready.TrySetResult();
}
