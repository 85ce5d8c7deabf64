// Stand-in for SQL Server: the program. Seeds the engine from T-SQL scripts, then serves it over TDS on 127.0.0.1.
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SqlServerStandIn;
using SqlServerStandIn.Tds;

int port = 14330;
string login = "oblalin";
string? password = null;
var seeds = new List<string>();
var options = new SqlEngineOptions();
bool valid = args.Length % 2 == 0;
for (int i = 0; valid && i < args.Length; i += 2)
{
    string value = args[i + 1];
    switch (args[i])
    {
        case "--port": valid = int.TryParse(value, out port); break;
        case "--login": login = value; break;
        case "--password": password = value; break;
        case "--seed": seeds.Add(value); break;
        case "--version": valid = Version.TryParse(value, out _); options = options with { Version = value }; break;
        case "--sysadmin": valid = bool.TryParse(value, out bool sysadmin); options = options with { Sysadmin = sysadmin }; break;
        default: valid = false; break;
    }
}
if (!valid || password is null)
{
    Console.Error.WriteLine("usage: SqlServerStandIn --password <pw> [--port <n>] [--login <name>] [--version <n.n.n.n>] [--sysadmin true|false] [--seed <file.sql>]...");
    return 2;
}

var engine = new SqlEngine(options);
foreach (string seed in seeds)
{
    if (!Seed(seed))
        return 1;
}

await using var host = new SqlServerHost(engine, port, login, password);
try
{
    host.Start();
}
catch (System.Net.Sockets.SocketException e)
{
    Console.Error.WriteLine($"Cannot listen on 127.0.0.1:{port}: {e.Message}");
    return 1;
}
var stopped = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{host.Port} (login '{login}')");
await stopped.Task;
return 0;

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stopped.TrySetResult();
}

// Runs a script batch by batch (split on lines that are only GO); false after the first error.
bool Seed(string file)
{
    using var session = engine.OpenSession(new SqlLogin(login, null, Environment.MachineName, "SqlServerStandIn seed", "SqlServerStandIn"));
    string[] lines = File.ReadAllLines(file);
    int start = 0;
    for (int i = 0; i <= lines.Length; i++)
    {
        if (i < lines.Length && !Regex.IsMatch(lines[i], @"^\s*GO\s*$", RegexOptions.IgnoreCase))
            continue;
        string batch = string.Join('\n', lines[start..i]);
        int firstLine = start + 1;
        start = i + 1;
        if (string.IsNullOrWhiteSpace(batch))
            continue;
        IReadOnlyList<SqlOutput> outputs;
        try
        {
            outputs = session.ExecuteBatch(batch, CancellationToken.None);
        }
        catch (SqlErrorException e)
        {
            outputs = [new SqlMessage(e.Number, e.Severity, e.State, e.Message)];
        }
        foreach (var message in outputs.OfType<SqlMessage>())
        {
            if (message.Severity <= 10)
            {
                Console.WriteLine(message.Text);
                continue;
            }
            Console.Error.WriteLine($"{file}, line {firstLine + message.LineNumber - 1}: Msg {message.Number}, Level {message.Severity}, State {message.State}: {message.Text}");
            return false;
        }
    }
    return true;
}
