// Stand-in for the Dynamics AX .NET Business Connector as the synthetic AX logon check runs it (Windows PowerShell loading the connector and logging on).
// It logs on to the object server (OBLALIN_AX_AOS: [instance@]host:port) and company (OBLALIN_AX_COMPANY; none: the
// default company) named in its environment, against the AX systems the JSON file OBLALIN_AX_SERVERS describes:
// { "host:port": ["DAT", "USMF"] }. It answers as the check's logon script does: a result line, exit code 0 or 1.
using System.Diagnostics;
using System.Text.Json;

Stopwatch watch = Stopwatch.StartNew();
string objectServer = Environment.GetEnvironmentVariable("OBLALIN_AX_AOS") ?? string.Empty;
string? company = Environment.GetEnvironmentVariable("OBLALIN_AX_COMPANY");
string? file = Environment.GetEnvironmentVariable("OBLALIN_AX_SERVERS");
Dictionary<string, string[]> servers = new(
    file is not null && File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file))! : [],
    StringComparer.OrdinalIgnoreCase);

string address = objectServer[(objectServer.IndexOf('@') + 1)..];
if (!servers.TryGetValue(address, out string[]? companies))
{
    Console.WriteLine($"OBLALIN-AX-LOGON-FAILED Unable to connect to an Application Object Server at '{objectServer}'.");
    return 1;
}

if (!string.IsNullOrEmpty(company) && !companies.Contains(company, StringComparer.OrdinalIgnoreCase))
{
    Console.WriteLine($"OBLALIN-AX-LOGON-FAILED Logon failed: company '{company}' does not exist on '{address}'.");
    return 1;
}

Console.WriteLine($"OBLALIN-AX-LOGON-OK {watch.ElapsedMilliseconds}");
return 0;
