namespace OblaLin.Updates;

/// <summary>Den regelpakke der er blevet installeret, med det manifest der beviser, at den er signeret.</summary>
public sealed class RulePackStore(UpdateDirectories directories) {
	private string PackFile => Path.Combine(directories.RulePack, "pack.json");

	private string ManifestFile => Path.Combine(directories.RulePack, "manifest.sqli");

	/// <param name="pack">Den verificerede regelpakkes rå bytes, som de blev leveret.</param>
	public void Save(byte[] pack, string manifestToken) {
		// The pack is written before its manifest; Load needs both files, so a stop in between
		// gives no usable pack rather than a mismatched pair.
		UpdateDirectories.WriteAtomic(PackFile, pack);
		UpdateDirectories.WriteAtomic(ManifestFile, System.Text.Encoding.UTF8.GetBytes(manifestToken));
	}

	/// <summary>Null, hvis der ikke er installeret nogen regelpakke.</summary>
	public OblaLin.Rules.Lifecycle.RulePack? Load(OblaLin.Licensing.TrustedKeys keys) {
		// A missing file of either kind counts as no installed pack, not as an error.
		if (!File.Exists(PackFile) || !File.Exists(ManifestFile)) {
			return null;
		}
		// Både regelpakken og manifestet kommer fra lokale filer,
		// som alle med skriveadgang til datamappen kan ændre.
		var manifest = OblaLin.Licensing.SignedDocument.Verify<UpdateManifest>(File.ReadAllText(ManifestFile), keys, static m => m.KeyId)
			?? throw new UpdateException("Den gemte regelpakkes manifest har ikke en gyldig signatur.");
		var pack = manifest.RulePack ?? throw new UpdateException("Den gemte regelpakkes manifest nævner ingen regelpakke.");
		var bytes = File.ReadAllBytes(PackFile);
		// Samme tjek som ved hentningen, så en udskiftet pack.json ikke bliver brugt, fordi
		// det ikke var den fil, signaturen hører til.
		UpdateFeed.Verify(pack.File, bytes.Length, System.Security.Cryptography.SHA256.HashData(bytes));
		try {
			return OblaLin.Rules.Lifecycle.RulePack.Parse(bytes, $"regelpakke fra {manifest.Channel}-kanalen, {manifest.PublishedAt:yyyy-MM-dd}");
		} catch (InvalidDataException ex) {
			// Parse errors are rewrapped so callers only need to handle UpdateException.
			throw new UpdateException(ex.Message, ex);
		}
	}
}
