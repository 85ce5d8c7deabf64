namespace OblaLin.Updates;

/// <summary>Verificerer, at en sti i et manifest stadig ligger inde i feedet.</summary>
public static class FeedPath {
	public static void Validate(string path) {
		// Manifestet er signeret, men en sti må alligevel aldrig pege ud af feedet.
		if (string.IsNullOrWhiteSpace(path)
			|| path.StartsWith('/')
			|| path.Contains('\\', StringComparison.Ordinal)
			|| path.Contains(':', StringComparison.Ordinal)
			|| path.Split('/').Any(segment => segment is "" or "." or "..")) {
			// Rejects empty paths, rooted paths, backslashes, drive or scheme colons, and empty,
			// '.' or '..' segments, e.g. "a//b" or "../x".
			throw new UpdateException($"Manifestet indeholder en ugyldig sti: '{path}'.");
		}
	}
}
