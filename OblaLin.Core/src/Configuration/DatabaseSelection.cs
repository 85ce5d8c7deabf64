namespace OblaLin.Core.Configuration;

/// <summary>
/// Which databases an instance is collected from. <c>master</c>, <c>model</c>, <c>msdb</c> and <c>tempdb</c> are always included —  <br/>
/// they are the server's own databases, not user data.  <br/>
///  <br/>
/// Only what is named is collected, plus every database not excluded if <see cref="MonitorNew"/> is set.  <br/>
/// </summary>
public sealed class DatabaseSelection
{
    private readonly HashSet<string> _monitored;
    private readonly HashSet<string> _notMonitored;
    private readonly HashSet<string> _dynamicsAxToHub;

    public DatabaseSelection(bool monitorNew, IEnumerable<string> monitored, IEnumerable<string> notMonitored, IEnumerable<string> dynamicsAxToHub)
    {
        ArgumentNullException.ThrowIfNull(monitored);
        ArgumentNullException.ThrowIfNull(notMonitored);
        ArgumentNullException.ThrowIfNull(dynamicsAxToHub);

        MonitorNew = monitorNew;
        // Case-insensitive, matching SQL Server's usual name comparison.
        _monitored = new HashSet<string>(monitored, StringComparer.OrdinalIgnoreCase);
        _notMonitored = new HashSet<string>(notMonitored, StringComparer.OrdinalIgnoreCase);
        // A database cannot be both; the menu cannot say so, but a hand-edited settings file can.
        _notMonitored.ExceptWith(_monitored);
        // Kept separate from the include lists; SendsDynamicsAxToHub still requires the database
        // to be included.
        _dynamicsAxToHub = new HashSet<string>(dynamicsAxToHub, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether databases that are neither named nor excluded are taken along (new deployments, test databases).</summary>
    public bool MonitorNew { get; }

    /// <summary>
    /// New databases are taken along and nothing is excluded: everything is collected.  <br/>
    /// </summary>
    public bool IsEverything => MonitorNew && _notMonitored.Count == 0;

    private static readonly HashSet<string> SystemDatabases = new(["master", "model", "msdb", "tempdb"], StringComparer.OrdinalIgnoreCase);

    public static bool IsSystemDatabase(string database) => SystemDatabases.Contains(database);

    /// <summary>Whether a database is collected at all. System databases always are.</summary>
    public bool Includes(string database)
    {
        ArgumentNullException.ThrowIfNull(database);
        // System databases and named ones are included even when MonitorNew is false and even if
        // also excluded.
        if (IsSystemDatabase(database) || _monitored.Contains(database)) return true;
        // An unnamed database is collected only when MonitorNew is set and it is not excluded.
        return !_notMonitored.Contains(database) && MonitorNew;
    }

    /// <summary>Whether this database is a Dynamics AX one whose information is sent to the hub.</summary>
    public bool SendsDynamicsAxToHub(string database)
        => database is not null && _dynamicsAxToHub.Contains(database) && Includes(database);

    /// <summary>Whether anything on this instance asks for information about Dynamics AX.</summary>
    public bool AnyDynamicsAxToHub => _dynamicsAxToHub.Any(Includes);

    /// <summary>The databases from <paramref name="names"/> there is any point in collecting from.</summary>
    public List<string> Filter(IEnumerable<string> names) => names.Where(Includes).ToList();

    /// <summary>Nothing chosen: every user database is collected.</summary>
    public static readonly DatabaseSelection All = new(monitorNew: true, [], [], []);
}
