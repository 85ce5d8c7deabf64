namespace OblaLin.Updates;

/// <summary>Hvilken udgave af agenten der kan installeres på denne maskine.</summary>
public static class Platform {
	/// <summary>Efterstilles navnet på den udgave, der er installeret med Windows Installer: <c>win-x64-msi</c>.</summary>
	public const string MsiSuffix = "-msi";

	/// <summary>Operativsystem og arkitektur, som den udgave der skal installeres har dem.</summary>
	public static string Current => (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsLinux() ? "linux" : "other") + "-" + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

	/// <summary>
	/// Den udgave der faktisk er installeret: som ovenfor, med <c>-msi</c> på Windows, hvis agenten blev installeret med Windows Installer.
	/// </summary>
	public static string Installed => InstalledWithMsi
		? Current + MsiSuffix
		: Current;

	/// <summary>Om agenten blev installeret med Windows Installer.</summary>
	public static bool InstalledWithMsi => OperatingSystem.IsWindows() && ReadInstallerMarker() == "msi";

	/// <remarks>Læses fra <c>HKLM</c>.</remarks>
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static string? ReadInstallerMarker() {
		// The 64-bit view is opened explicitly so a 32-bit process reads the same key as the
		// installer wrote.
		using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
		using var key = hive.OpenSubKey(@"SOFTWARE\AlvoDex\OblaLin");
		// A missing key or a non-string value gives null, which counts as not installed with MSI.
		return key?.GetValue("Installer") as string;
	}
}
