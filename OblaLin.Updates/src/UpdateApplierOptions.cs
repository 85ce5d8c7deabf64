namespace OblaLin.Updates;

/// <summary>Indstillinger for udrulningen af en verificeret opdatering.</summary>
public sealed class UpdateApplierOptions {
	/// <summary>Den kanal agenten følger.</summary>
	public required string Channel {
		get;
		init;
	}

	/// <summary>Roden for agentens private data.</summary>
	public required string PrivateRoot {
		// Root for the agent's private data.
		get;
		init;
	}

	/// <summary>Komponenterne der udskiftes.</summary>
	public required IReadOnlyList<UpdateComponent> Components {
		// Required, with no default; every update must name what it replaces.
		get;
		init;
	}

	/// <summary>Hvor længe agenten kontrolleres efter opstarten.</summary>
	public TimeSpan HealthCheckDuration {
		get;
		init;
	} = TimeSpan.FromMinutes(1);

	/// <summary>Den installerede udgave, se <see cref="OblaLin.Updates.Platform.Installed"/>.</summary>
	public string Platform {
		get;
		// Defaults to the edition read at construction, including the -msi suffix when installed
		// with Windows Installer.
		init;
	} = OblaLin.Updates.Platform.Installed;

	/// <summary>Installerer en pakke med Windows Installer.</summary>
	public IMsiInstaller Msi {
		get;
		init;
	} = new MsiExec();

	/// <summary>Filer, som en opdatering ikke skriver hen over.</summary>
	public IReadOnlyList<string> PreservedFiles {
		get;
		// Patterns may hold '*', as in appsettings.*.json, to keep per-environment settings.
		init;
	} = ["appsettings.json", "appsettings.*.json", "web.config"];
}
