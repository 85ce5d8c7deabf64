namespace OblaLin.Updates;

/// <summary>Accepterer kun et manifest, som besidderen af en betroet nøgle har underskrevet.</summary>
public static class ManifestVerifier {
	/// <summary>
	/// Verificerer <paramref name="token"/>; kaster <see cref="UpdateException"/>, hvis det ikke skal bruges.
	/// </summary>
	/// <param name="channel">Den kanal agenten følger; et manifest til en anden kanal afvises.</param>
	/// <param name="now">Indeværende tid, så et udløbet manifest ikke bruges.</param>
	/// <param name="notBefore">
	/// Ikke ældre end det, der allerede er brugt, så et tilbageholdt manifest ikke kan bruges i stedet for et nyere.
	/// </param>
	public static UpdateManifest Verify(string token, OblaLin.Licensing.TrustedKeys keys, string channel, DateTimeOffset now, DateTimeOffset? notBefore = null) {
		ArgumentNullException.ThrowIfNull(keys);
		// An empty key set is reported on its own, so a build without keys is told apart from a
		// bad signature.
		if (keys.Count == 0) {
			// Uden nøgler er der intet at verificere signaturen med.
			throw new UpdateException("Der er ingen betroede nøgler til at verificere opdateringer. Opdateringer er slået fra i denne build.");
		}
		var manifest = OblaLin.Licensing.SignedDocument.Verify<UpdateManifest>(token, keys, static m => m.KeyId)
			?? throw new UpdateException("Opdateringsmanifestet har ikke en gyldig signatur fra AlvoDex. Det bliver ignoreret.");
		// Channel names match ignoring case, so "Stable" and "stable" are the same channel.
		if (!string.Equals(manifest.Channel, channel, StringComparison.OrdinalIgnoreCase)) {
			throw new UpdateException($"Manifestet er til kanalen '{manifest.Channel}', men agenten følger '{channel}'.");
		}
		// Expiry is checked against the given now, so a manifest whose ExpiresAt equals now is
		// still accepted.
		if (manifest.ExpiresAt < now) {
			throw new UpdateException($"Manifestet udløb {manifest.ExpiresAt:yyyy-MM-dd}. Feedet er ikke blevet opdateret; kontakt AlvoDex eller hent et nyt offline-feed.");
		}
		// Only applied when a previous publication time is known; the first manifest is accepted
		// without it.
		if (notBefore is { } since && manifest.PublishedAt < since) {
			throw new UpdateException($"Manifestet er ældre ({manifest.PublishedAt:yyyy-MM-dd HH:mm}) end et, der allerede er brugt ({since:yyyy-MM-dd HH:mm}). Det bliver ignoreret.");
		}
		// Every referenced path is validated before the manifest is returned, so callers never get
		// a manifest with a path leaving the feed.
		foreach (var file in Files(manifest)) {
			FeedPath.Validate(file.Path);
		}
		return manifest;
	}

	private static IEnumerable<FileRef> Files(UpdateManifest manifest) {
		if (manifest.RulePack is { } pack) {
			yield return pack.File;
		}
		// A manifest without a release yields only the rule pack file, if any.
		foreach (var asset in manifest.Release?.Assets ?? Array.Empty<ReleaseAsset>()) {
			yield return asset.File;
		}
	}
}
