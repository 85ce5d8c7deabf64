/*
 * Turns an instance's configuration into a flat list of area, name and value items, and compares
 * two such lists to report additions, changes and removals. Items builds the list from
 * sp_configure options, trace flags, service accounts and a few instance, tempdb and memory facts.
 * Each item is tagged with one of the area constants declared here. Diff matches two lists by area
 * and name and stamps each change with one shared time. IsNotable filters changes by area.
 */
using System.Globalization;

namespace OblaLin.Core.Data;

/// <summary>Én indstilling fra et konfigurationsbillede af instansen.</summary>
public sealed record ConfigurationItem(string Area, string Name, string Value);

/// <summary>En konfigurationsændring — værdien før og efter.</summary>
public sealed record ConfigurationChange(string Area, string Name, string? OldValue, string? NewValue, DateTimeOffset DetectedAt);

/// <remarks>
/// <para>
/// Forskel på to observerede konfigurationsbilleder: indstillinger der er kommet til, ændret eller
/// forsvundet.
/// </para>
/// <para>
/// Ens værdier giver ingen linje.
/// Sortering: område (<see cref="ConfigurationChange.Area"/>, ordinalt) og derefter navn, uden hensyn til
/// store og små bogstaver.
/// </para>
/// </remarks>
public static class ConfigurationFingerprint
{
	/// <summary>
	/// Area labels that Items writes into ConfigurationItem.Area. IsNotable matches the first three
	/// by exact, case-sensitive comparison.
	/// </summary>
	public const string SpConfigure = "sp_configure";

	public const string TraceFlag = "Trace flag";

	public const string ServiceAccount = "Tjenestekonto";

	public const string Instance = "Instans";

	public const string Tempdb = "Tempdb";

	public const string Memory = "Hukommelse";

	public static readonly TimeSpan RecentWindow = TimeSpan.FromHours(24);

	/// <summary>
	/// Keyed by sp_configure option name. Lookups ignore case, so DefaultValue("XP_CMDSHELL") finds
	/// the xp_cmdshell entry.
	/// </summary>
	private static readonly Dictionary<string, long> Defaults = new(StringComparer.OrdinalIgnoreCase)
	{
		["access check cache bucket count"] = 0,
		["access check cache quota"] = 0,
		["Ad Hoc Distributed Queries"] = 0,
		["affinity I/O mask"] = 0,
		["affinity mask"] = 0,
		["allow updates"] = 0,
		["backup checksum default"] = 0,
		["backup compression default"] = 0,
		["blocked process threshold (s)"] = 0,
		["c2 audit mode"] = 0,
		["clr enabled"] = 0,
		["clr strict security"] = 1,
		["common criteria compliance enabled"] = 0,
		["contained database authentication"] = 0,
		["cost threshold for parallelism"] = 5,
		["cross db ownership chaining"] = 0,
		["cursor threshold"] = -1,
		["Database Mail XPs"] = 0,
		["default full-text language"] = 1033,
		["default trace enabled"] = 1,
		["disallow results from triggers"] = 0,
		["external scripts enabled"] = 0,
		["filestream access level"] = 0,
		["fill factor (%)"] = 0,
		["index create memory (KB)"] = 0,
		["lightweight pooling"] = 0,
		["locks"] = 0,
		["max degree of parallelism"] = 0,
		["max full-text crawl range"] = 4,
		["max server memory (MB)"] = 2147483647,
		["max text repl size (B)"] = 65536,
		["max worker threads"] = 0,
		["min memory per query (KB)"] = 1024,
		["min server memory (MB)"] = 0,
		["nested triggers"] = 1,
		["network packet size (B)"] = 4096,
		["Ole Automation Procedures"] = 0,
		["open objects"] = 0,
		["optimize for ad hoc workloads"] = 0,
		["priority boost"] = 0,
		["query governor cost limit"] = 0,
		["query wait (s)"] = -1,
		["recovery interval (min)"] = 0,
		["remote access"] = 1,
		["remote admin connections"] = 0,
		["remote login timeout (s)"] = 10,
		["remote proc trans"] = 0,
		["remote query timeout (s)"] = 600,
		["scan for startup procs"] = 0,
		["server trigger recursion"] = 1,
		["show advanced options"] = 0,
		["SMO and DMO XPs"] = 1,
		["transform noise words"] = 0,
		["two digit year cutoff"] = 2049,
		["user connections"] = 0,
		["user options"] = 0,
		["xp_cmdshell"] = 0
	};

	/// <summary>Kun ændringer i sp_configure, sporflag og tjenestekonti regnes for notable.</summary>
	public static bool IsNotable(string area)
		=> area is SpConfigure or TraceFlag or ServiceAccount;

	/// <summary>
	/// Additions have a null OldValue, removals have a null NewValue, and changes carry both
	/// values. Every entry gets the same DetectedAt.
	/// </summary>
	public static IReadOnlyList<ConfigurationChange> Diff(
		IReadOnlyList<ConfigurationItem> before,
		IReadOnlyList<ConfigurationItem> after,
		DateTimeOffset at)
	{
		ArgumentNullException.ThrowIfNull(before);
		ArgumentNullException.ThrowIfNull(after);

		// En nøgle er område + navn, sammenlignet uden hensyn til store og små bogstaver. Findes
		// samme nøgle flere gange, vinder det første tilfælde.
		static string Key(ConfigurationItem r) => r.Area + "\u001F" + r.Name;

		var old = before.GroupBy(Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
		var now = after.GroupBy(Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

		var changes = new List<ConfigurationChange>();

		foreach (var (key, fresh) in now)
		{
			// Keys found only in the new map are additions. For keys in both maps, values compare
			// ordinally and case-sensitively, so "til" against "Til", or "0" against "00", is
			// reported as a change.
			if (!old.TryGetValue(key, out var previous))
			{
				changes.Add(new ConfigurationChange(fresh.Area, fresh.Name, OldValue: null, fresh.Value, at));
			}
			else if (!string.Equals(previous.Value, fresh.Value, StringComparison.Ordinal))
			{
				changes.Add(new ConfigurationChange(fresh.Area, fresh.Name, previous.Value, fresh.Value, at));
			}
		}

		// Removals are keys found only in the before list, and they take their area, name and
		// value from that list.
		changes.AddRange(old.Where(o => !now.ContainsKey(o.Key)).Select(o => new ConfigurationChange(o.Value.Area, o.Value.Name, o.Value.Value, NewValue: null, at)));

		// Area order is ordinal, so uppercase sorts before lowercase and "sp_configure" lands
		// after "Tjenestekonto" and "Trace flag".
		return changes
			.OrderBy(c => c.Area, StringComparer.Ordinal)
			.ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	/// <summary>
	/// Ét billede af instansen som en liste af indstillinger: sp_configure, sporflag, tjenestekonti,
	/// version, edition, collation, antal tempdb-datafiler og hukommelsesindstillinger.
	/// </summary>
	public static IReadOnlyList<ConfigurationItem> Items(
		InstanceConfigurationSnapshot instance,
		IReadOnlyList<ConfigurationOption> options,
		IReadOnlyList<int> traceFlags)
	{
		ArgumentNullException.ThrowIfNull(instance);
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(traceFlags);

		var items = new List<ConfigurationItem>();
		// Result order is options, trace flags, services, then the instance facts. Invariant
		// formatting keeps the text independent of machine locale, so Diff compares like with
		// like.
		items.AddRange(options.Select(o => new ConfigurationItem(SpConfigure, o.Name, o.ValueInUse.ToString(CultureInfo.InvariantCulture))));
		// Each listed flag becomes an item named by its number with the fixed value "til". A flag
		// that drops out of the list therefore shows up as a removal.
		items.AddRange(traceFlags.Select(f => new ConfigurationItem(TraceFlag, f.ToString(CultureInfo.InvariantCulture), "til")));
		// A null account becomes "?" instead of being dropped, so the service still appears in the
		// list.
		items.AddRange(instance.Services.Select(s => new ConfigurationItem(ServiceAccount, s.Name, s.Account ?? "?")));

		// Tomme eller manglende værdier udelades.
		void add(string area, string name, string? value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				items.Add(new ConfigurationItem(area, name, value));
			}
		}
		// Version is skipped when ProductVersion is null, even if ProductLevel is set. When
		// ProductLevel is null, Trim removes the trailing space.
		add(Instance, "Version", instance.ProductVersion is null ? null : $"{instance.ProductVersion} {instance.ProductLevel}".Trim());
		add(Instance, "Edition", instance.Edition);
		add(Instance, "Collation", instance.Collation);
		// Counts files whose Type is not exactly "LOG", so a list holding only LOG files still
		// yields "0".
		if (instance.TempdbFiles.Count > 0)
		{
			add(Tempdb, "Antal datafiler", instance.TempdbFiles.Count(f => f.Type != "LOG").ToString(CultureInfo.InvariantCulture));
		}
		add(Memory, "Lock Pages in Memory", instance.MemoryModel);
		// Null means unknown and is skipped.
		add(Memory, "Instant File Initialization", instance.InstantFileInitialization is null ? null : instance.InstantFileInitialization == true ? "til" : "fra");

		return items;
	}

	/// <summary>En kendt standardværdi — <c>null</c> når indstillingen ikke står i tabellen.</summary>
	public static long? DefaultValue(string option)
		=> Defaults.TryGetValue(option, out var value) ? value : null;
}
