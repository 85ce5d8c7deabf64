namespace OblaLin.Updates;

/// <summary>Agentens datamappe og mapperne under den, som opdateringerne bruger.</summary>
public sealed class UpdateDirectories(string root) {
	/// <summary>Datamappen, når ingen er konfigureret: <c>%ProgramData%\AlvoDex\OblaLin</c> på Windows, ellers <c>/var/lib/oblalin</c>.</summary>
	public static string DefaultRoot => OperatingSystem.IsWindows()
		? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlvoDex", "OblaLin")
		: "/var/lib/oblalin";

	public string Root { get; } = root;

	/// <summary>Den installerede regelpakke og dens manifest (<see cref="RulePackStore"/>).</summary>
	public string RulePack => Path.Combine(Root, "rulepack");

	/// <summary>Hentede regelpakker og udgivelser, før de er taget i brug.</summary>
	public string Cache => Path.Combine(Root, "cache");

	/// <summary>Opdateringsjob, som venter på at blive installeret.</summary>
	public string UpdateQueue => Path.Combine(Root, "update-queue");

	/// <summary>Hvor en hentet udgivelse lægges til installation.</summary>
	public string BundleDrop => Path.Combine(Root, "bundles");

	/// <summary>Skriver filen helt eller slet ikke: først til en midlertidig fil ved siden af, så flyttes den på plads.</summary>
	public static void WriteAtomic(string path, byte[] bytes) {
		var full = Path.GetFullPath(path);
		Directory.CreateDirectory(Path.GetDirectoryName(full)!);
		var temp = full + ".tmp";
		using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
			stream.Write(bytes);
			// Flushed to disk before the rename, so a crash can't leave the new name on empty content.
			stream.Flush(flushToDisk: true);
		}
		File.Move(temp, full, overwrite: true);
	}
}
