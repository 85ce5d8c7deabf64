namespace OblaLin.Updates;

/// <summary>Styrer agenten som den kører: som en Windows-service eller som en <c>systemd</c>-enhed på Linux.</summary>
/// <remarks>
/// Man kan ikke skrive en ny udgave ind over en fil, der er i brug, så agenten skal holdes standset, mens den udskiftes.
/// </remarks>
public static class ServiceControl {
	/// <summary>Den rigtige styring af denne maskine: Windows-service på Windows, ellers <c>systemd</c>.</summary>
	public static IServiceControl ForCurrentOs()
		=> OperatingSystem.IsWindows()
			? new WindowsServiceControl()
			: new SystemdServiceControl();
}

/// <summary>En Windows-service, styret med <see cref="System.ServiceProcess.ServiceController"/>.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsServiceControl : IServiceControl {
	/// <summary>
	/// Both stop and start wait at most two minutes for the wanted status.
	/// </summary>
	private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

	public Task StopAsync(string service, CancellationToken cancellationToken)
		=> Task.Run(() => {
			using var controller = new System.ServiceProcess.ServiceController(service);
			// A service that is already stopped is not sent Stop, which would throw for a stopped
			// service.
			if (controller.Status is not System.ServiceProcess.ServiceControllerStatus.Stopped) {
				controller.Stop();
				controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, Timeout);
			}
		}, cancellationToken);

	public Task StartAsync(string service, CancellationToken cancellationToken)
		=> Task.Run(() => {
			using var controller = new System.ServiceProcess.ServiceController(service);
			// Start is only sent when the service isn't running.
			if (controller.Status is not System.ServiceProcess.ServiceControllerStatus.Running) {
				controller.Start();
				controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, Timeout);
			}
		}, cancellationToken);

	public Task<bool> IsRunningAsync(string service, CancellationToken cancellationToken)
		=> Task.Run(() => {
			using var controller = new System.ServiceProcess.ServiceController(service);
			// Refresh makes Status read the service's current state.
			controller.Refresh();
			return controller.Status is System.ServiceProcess.ServiceControllerStatus.Running;
		}, cancellationToken);
}

/// <summary>En <c>systemd</c>-enhed, styret med <c>systemctl</c>.</summary>
public sealed class SystemdServiceControl : IServiceControl {
	/// <summary>
	/// Fails with UpdateException when systemctl exits with a non-zero code.
	/// </summary>
	public async Task StopAsync(string service, CancellationToken cancellationToken) {
		await RunAsync(["stop", service], true, cancellationToken).ConfigureAwait(false);
	}

	public async Task StartAsync(string service, CancellationToken cancellationToken) {
		await RunAsync(["start", service], true, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// is-active --quiet reports only by exit code; 0 means active, and any other code is false
	/// rather than an error.
	/// </summary>
	public async Task<bool> IsRunningAsync(string service, CancellationToken cancellationToken) {
		var exit = await RunAsync(["is-active", "--quiet", service], false, cancellationToken).ConfigureAwait(false);
		return exit == 0;
	}

	/// <returns>udgangskoden; kaster, hvis <paramref name="throwOnError"/> er sat, og den ikke var 0</returns>
	private static async Task<int> RunAsync(string[] args, bool throwOnError, CancellationToken cancellationToken) {
		// Arguments go through ArgumentList, so a service name is passed as one argument without
		// shell quoting.
		var info = new System.Diagnostics.ProcessStartInfo("systemctl") {
			RedirectStandardError = true,
			UseShellExecute = false
		};
		foreach (var arg in args) {
			info.ArgumentList.Add(arg);
		}
		using var process = System.Diagnostics.Process.Start(info)
			?? throw new UpdateException("systemctl kunne ikke startes.");
		// Standard error is read to the end before waiting for exit, so a full pipe can't block
		// the process.
		var error = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
		await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
		if (throwOnError && process.ExitCode != 0) {
			throw new UpdateException($"systemctl {string.Join(' ', args)} fejlede: {error.Trim()}");
		}
		return process.ExitCode;
	}
}
