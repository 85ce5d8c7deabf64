// Stand-in for Microsoft.Management.Infrastructure: what a Windows host holds, read from <host>.json in the folder OBLALIN_CIM_HOSTS names.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Management.Infrastructure;

/// <summary>
/// One host's description:
/// <code>
/// {
///   "protocols": ["WS-Man", "DCOM"],          // which ones answer (default both)
///   "denied": ["Win32_Service", "root/Microsoft/Windows/TaskScheduler"], // refused classes or namespaces
///   "namespaces": { "root/cimv2": { "Win32_Service": [ { "Name": "W32Time", ... } ] } }
/// }
/// </code>
/// Property values are JSON strings, numbers, booleans or null; a string in the CIM datetime form
/// (<c>yyyyMMddHHmmss.ffffff+000</c>) is a datetime. The columns a class has are those its
/// instances carry. Scheduled tasks are MSFT_ScheduledTask instances; their LastRunTime,
/// LastTaskResult, NextRunTime and NumberOfMissedRuns answer PS_ScheduledTask.GetInfoByName.
/// </summary>
internal sealed partial class HostDescription
{
    public const string Variable = "OBLALIN_CIM_HOSTS";
    public const string WsMan = "WS-Man";
    public const string Dcom = "DCOM";

    private static readonly string[] TaskInfo = ["TaskName", "TaskPath", "LastRunTime", "LastTaskResult", "NextRunTime", "NumberOfMissedRuns"];

    private readonly List<string> _protocols = [WsMan, Dcom];
    private readonly List<string> _denied = [];
    private readonly Dictionary<string, Dictionary<string, List<Dictionary<string, object?>>>> _namespaces = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the host's file as it is now; a host without one, or reached over a protocol it does
    /// not answer, cannot be connected to.
    /// </summary>
    public static HostDescription Connect(string host, string? protocol)
    {
        string? folder = Environment.GetEnvironmentVariable(Variable);
        string file = string.IsNullOrEmpty(folder) ? string.Empty : Path.Combine(folder, host.Trim().ToLowerInvariant() + ".json");
        HostDescription? description = File.Exists(file) ? Read(file) : null;
        if (description is null || (protocol is not null && !description._protocols.Contains(protocol, StringComparer.OrdinalIgnoreCase)))
        {
            throw protocol == Dcom
                ? new CimException(NativeErrorCode.Failed, 0x800706BA, "The RPC server is unavailable.")
                : new CimException(NativeErrorCode.Failed, 0x80338126,
                    "WinRM cannot complete the operation. Verify that the specified computer name is valid, that the computer is accessible over the network, and that a firewall exception for the WinRM service is enabled and allows access from this computer.");
        }

        return description;
    }

    private static HostDescription Read(string file)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
        JsonElement root = document.RootElement;
        HostDescription description = new();
        if (root.TryGetProperty("protocols", out JsonElement protocols))
        {
            description._protocols.Clear();
            description._protocols.AddRange(protocols.EnumerateArray().Select(p => p.GetString()!));
        }

        if (root.TryGetProperty("denied", out JsonElement denied))
        {
            description._denied.AddRange(denied.EnumerateArray().Select(d => Namespace(d.GetString()!)));
        }

        if (root.TryGetProperty("namespaces", out JsonElement namespaces))
        {
            foreach (JsonProperty ns in namespaces.EnumerateObject())
            {
                description._namespaces[Namespace(ns.Name)] = ns.Value.EnumerateObject().ToDictionary(
                    c => c.Name,
                    c => c.Value.EnumerateArray().Select(i => i.EnumerateObject().ToDictionary(
                        p => p.Name, p => Value(p.Value), StringComparer.OrdinalIgnoreCase)).ToList(),
                    StringComparer.OrdinalIgnoreCase);
            }
        }

        return description;
    }

    private static string Namespace(string name) => name.Replace('/', '\\');

    private static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String when DateTimePattern().IsMatch(value.GetString()!) => ParseDateTime(value.GetString()!),
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number when value.TryGetInt64(out long l) => l,
        JsonValueKind.Number when value.TryGetUInt64(out ulong u) => u,
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>A CIM datetime (<c>20250301120000.000000+060</c>: the offset in minutes) as UTC.</summary>
    internal static DateTime? ParseDateTime(string text)
    {
        if (!DateTimePattern().IsMatch(text))
        {
            return null;
        }

        DateTime local = DateTime.ParseExact(text[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        int offset = int.Parse(text[21..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc);
    }

    [GeneratedRegex(@"^\d{14}\.\d{6}[+-]\d{3}$")]
    private static partial Regex DateTimePattern();

    /// <summary>The instances of the query's class that meet its conditions, with the selected columns.</summary>
    public IEnumerable<CimInstance> Query(string ns, WqlQuery query)
    {
        List<Dictionary<string, object?>> instances = Class(ns, query.Class);
        HashSet<string> columns = new(instances.SelectMany(i => i.Keys), StringComparer.OrdinalIgnoreCase);
        // A class without instances shows no columns, so nothing can be checked against it.
        if (columns.Count > 0 && (query.Columns ?? []).Concat(query.Conditions.Select(c => c.Property)).FirstOrDefault(c => !columns.Contains(c)) is { } unknown)
        {
            throw new CimException(NativeErrorCode.InvalidQuery, 0x80041017, $"Invalid query: no property {unknown} in {query.Class}.");
        }

        return instances
            .Where(i => query.Conditions.All(c => c.Matches(i.GetValueOrDefault(c.Property))))
            .Select(i => new CimInstance((query.Columns ?? [.. i.Keys]).Select(c => new CimProperty(c, i.GetValueOrDefault(c)))))
            .ToList();
    }

    /// <summary>PS_ScheduledTask.GetInfoByName: the run facts of the named task.</summary>
    public CimMethodResult Invoke(string ns, string className, string methodName, CimMethodParametersCollection parameters)
    {
        Class(ns, className, known: false);
        if (!className.Equals("PS_ScheduledTask", StringComparison.OrdinalIgnoreCase) || !methodName.Equals("GetInfoByName", StringComparison.OrdinalIgnoreCase))
        {
            throw new CimException(NativeErrorCode.MethodNotFound, 0x8004102E, $"Invalid method {className}.{methodName}.");
        }

        string? name = parameters["TaskName"]?.Value as string;
        string? path = parameters["TaskPath"]?.Value as string ?? "\\";
        Dictionary<string, object?> task = Class(ns, "MSFT_ScheduledTask")
            .FirstOrDefault(t => string.Equals(t.GetValueOrDefault("TaskName") as string, name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(t.GetValueOrDefault("TaskPath") as string ?? "\\", path, StringComparison.OrdinalIgnoreCase))
            ?? throw new CimException(NativeErrorCode.NotFound, 0x80041002, $"No MSFT_ScheduledTask objects found with property 'TaskName' equal to '{name}'.");
        CimInstance info = new(TaskInfo.Where(task.ContainsKey).Select(p => new CimProperty(p, task[p])));
        return new CimMethodResult([CimMethodParameter.Create("cmdletOutput", info, CimType.String, CimFlags.In)]);
    }

    /// <summary>
    /// A class's instances after the access, namespace and class checks. With known false only
    /// access and the namespace are checked (a method's class need not be described).
    /// </summary>
    private List<Dictionary<string, object?>> Class(string ns, string className, bool known = true)
    {
        if (_denied.Any(d => d.Equals(Namespace(ns), StringComparison.OrdinalIgnoreCase) || d.Equals(className, StringComparison.OrdinalIgnoreCase)))
        {
            throw new CimException(NativeErrorCode.AccessDenied, 0x80070005, "Access is denied.");
        }

        if (!_namespaces.TryGetValue(Namespace(ns), out Dictionary<string, List<Dictionary<string, object?>>>? classes))
        {
            throw new CimException(NativeErrorCode.InvalidNamespace, 0x8004100E, $"Invalid namespace {ns}.");
        }

        if (classes.TryGetValue(className, out List<Dictionary<string, object?>>? instances))
        {
            return instances;
        }

        return known ? throw new CimException(NativeErrorCode.InvalidClass, 0x80041010, $"Invalid class {className}.") : [];
    }
}
