namespace OblaLin.Updates;

/// <summary>
/// Opdateringsfejl med en besked til brugeren.
/// </summary>
public sealed class UpdateException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Det Windows-specifikke under opdateringen: msiexec og servicen, bag interfaces.
/// </summary>
public interface IMsiInstaller
{
    /// <summary>
    /// Runs the MSI at msiPath, writing its log to logPath; returns the installer's exit code.
    /// </summary>
    Task<int> InstallAsync(string msiPath, string logPath, CancellationToken cancellationToken);
}

/// <summary>
/// Stops, starts and queries a named service so update steps can be tested without Windows.
/// </summary>
public interface IServiceControl
{
    Task StopAsync(string service, CancellationToken cancellationToken);
    Task StartAsync(string service, CancellationToken cancellationToken);
    Task<bool> IsRunningAsync(string service, CancellationToken cancellationToken);
}
