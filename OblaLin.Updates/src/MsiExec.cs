namespace OblaLin.Updates;

/// <summary>Windows Installer: kører <c>msiexec</c> uden brugerflade og uden genstart, med en udførlig log.</summary>
public sealed class MsiExec : IMsiInstaller {
	public async Task<int> InstallAsync(string msiPath, string logPath, CancellationToken cancellationToken) {
		if (!OperatingSystem.IsWindows()) {
			throw new UpdateException("En MSI-pakke kan kun installeres på Windows.");
		}
		var info = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe")) {
			UseShellExecute = false
		};
		// ArgumentList escapes each entry separately, so a path with spaces reaches msiexec as one
		// argument.
		foreach (var arg in new[] { "/i", msiPath, "/qn", "/norestart", "/l*v", logPath }) {
			info.ArgumentList.Add(arg);
		}
		using var process = System.Diagnostics.Process.Start(info)
			?? throw new UpdateException("msiexec kunne ikke startes.");
		// Cancellation only abandons the wait and throws. msiexec keeps running, and disposing the
		// Process object does not end it.
		await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
		return process.ExitCode;
	}
}
