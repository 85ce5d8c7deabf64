using System.Reflection;

namespace OblaLin.Updates;

/// <summary>En version af selve agenten, f.eks. <c>1.5.0-rc1</c> eller <c>2.0.0</c>, som kan sammenlignes.</summary>
/// <remarks>
/// Metadata efter <c>+</c> ignoreres ved sammenligning, som i SemVer. En udgivelse med et fjerde
/// versionstal, <c>1.5.0.5</c>, sammenlignes som <c>1.5.0</c>, så et CI-build nummer aldrig spolerer en frigivelse.
/// En <c>-prerelease</c> er ældre end den samme kerneversion uden.
/// </remarks>
public sealed class AppVersion : IComparable<AppVersion> {
	/// <summary>Den aktuelle version af den kørende agent, eller <c>0.0.0</c> hvis den ikke kan læses.</summary>
	public static AppVersion Running {
		// Without an entry assembly or informational version attribute, the version falls back to
		// 0.0.0, so any published release compares as newer.
		get {
			var text = System.Reflection.Assembly.GetEntryAssembly()
				?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
				?.InformationalVersion ?? "0.0.0";
			return Parse(text);
		}
	}

	/// <summary>Parser f.eks. <c>1.5.0-rc1</c>.</summary>
	/// <exception cref="FormatException"><paramref name="text"/> er ikke et versionsnummer.</exception>
	public static AppVersion Parse(string text) {
		System.ArgumentException.ThrowIfNullOrWhiteSpace(text);
		// Build metadata after '+' is dropped before parsing, so 1.5.0+abc and 1.5.0 compare
		// equal.
		var head = text.Split('+')[0].Trim();
		// Only the first '-' splits core from prerelease, so 1.5.0-rc-1 keeps "rc-1" as its
		// prerelease.
		var dash = head.IndexOf('-', StringComparison.Ordinal);
		var core = dash < 0 ? head : head[..dash];
		// System.Version needs at least two parts, so a bare "2" throws FormatException here.
		if (!System.Version.TryParse(core, out var version)) {
			throw new FormatException($"'{text}' er ikke et gyldigt versionsnummer.");
		}
		return new AppVersion(Normalize(version), dash < 0 ? null : head[(dash + 1)..]);
	}

	private AppVersion(System.Version core, string? preRelease) {
		Core = core;
		PreRelease = preRelease;
	}

	public System.Version Core { get; }

	public string? PreRelease { get; }

	public int CompareTo(AppVersion? other) {
		if (other is null) {
			// Any version is greater than null, matching the IComparable convention.
			return 1;
		}
		var byCore = Core.CompareTo(other.Core);
		if (byCore != 0) {
			return byCore;
		}
		// Uden en -prerelease er versionen nyere end den samme kerneversion med en.
		return (PreRelease, other.PreRelease) switch {
			(null, null) => 0,
			(null, _) => 1,
			(_, null) => -1,
			var (a, b) => ComparePreRelease(a, b)
		};
	}

	/// <summary>Tal sammenlignes som tal, alt andet som tekst, del for del.</summary>
	private static int ComparePreRelease(string a, string b) {
		// An empty part of a prerelease, as in "rc..1", is compared as text, never as a number.
		var left = a.Split('.');
		var right = b.Split('.');
		for (var index = 0; index < Math.Min(left.Length, right.Length); index++) {
			// NumberStyles.None rejects signs and whitespace, so "-1" or " 2" are compared
			// ordinally as text.
			var compared = int.TryParse(left[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var x)
				&& int.TryParse(right[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var y)
					? x.CompareTo(y)
					: string.CompareOrdinal(left[index], right[index]);
			if (compared != 0) {
				return compared;
			}
		}
		// When all shared parts are equal, the one with more parts is newer: rc.1.1 is after rc.1.
		return left.Length.CompareTo(right.Length);
	}

	public static bool operator ==(AppVersion? left, AppVersion? right) {
		return left is null ? right is null : left.Equals(right);
	}

	public static bool operator !=(AppVersion? left, AppVersion? right) {
		return !(left == right);
	}

	public static bool operator >(AppVersion left, AppVersion right) {
		return left.CompareTo(right) > 0;
	}

	public static bool operator <(AppVersion left, AppVersion right) {
		return left.CompareTo(right) < 0;
	}

	public static bool operator >=(AppVersion left, AppVersion right) {
		return left.CompareTo(right) >= 0;
	}

	public static bool operator <=(AppVersion left, AppVersion right) {
		return left.CompareTo(right) <= 0;
	}

	public override bool Equals(object? obj) {
		// Equality follows CompareTo, so two versions differing only by a fourth number or by
		// metadata are equal.
		return obj is AppVersion other && CompareTo(other) == 0;
	}

	public override int GetHashCode() {
		// Core is already normalised, so versions equal under CompareTo give the same hash.
		return HashCode.Combine(Core, PreRelease);
	}

	public override string ToString() {
		// ToString(3) always prints three numbers, since Normalize guarantees Build is at least 0.
		return PreRelease is null ? Core.ToString(3) : $"{Core.ToString(3)}-{PreRelease}";
	}

	/// <summary>Et build kan have et firetal, men kun de tre første tal hører til udgivelsen.</summary>
	private static System.Version Normalize(System.Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
