using OblaLin.Collectors;
using OblaLin.Connectivity;
using OblaLin.Core.Instances;
using SqlServerStandIn;
using SqlServerStandIn.Tds;

namespace OblaLin.Tests.Collectors;

/// <summary>
/// The SQL Server stand-in as a monitored instance of a given version, seeded with system-object
/// rows, and the collectors run on it as the agent's full cycle runs them: a connection from
/// <see cref="SqlConnectionFactory"/>, the instance probe, the capabilities derived from it and
/// each collector with its previous payload.
/// </summary>
public sealed class MonitoredInstance : IAsyncDisposable
{
    private const string Login = "oblalin";
    private const string Password = "Test-Password-1";
    private readonly SqlServerHost _host;
    private readonly Dictionary<string, object?> _previous = new();

    public MonitoredInstance(string version, string seed, bool hadrEnabled = false)
    {
        Engine = new SqlEngine(new SqlEngineOptions { Version = version, HadrEnabled = hadrEnabled });
        var errors = Engine.RunScript(seed, Login).Where(m => m.Severity > 10).ToList();
        Assert.True(errors.Count == 0, string.Join("\n", errors.Select(e => $"line {e.LineNumber}: {e.Number} {e.Text}")));
        _host = new SqlServerHost(Engine, 0, Login, Password);
        _host.Start();
    }

    public SqlEngine Engine { get; }

    public ConnectionTarget Target => new()
    {
        Server = $"127.0.0.1,{_host.Port}",
        Authentication = AuthenticationMode.SqlLogin,
        UserName = Login,
        Password = Password,
        Encryption = EncryptionMode.Optional,
    };

    public IReadOnlyList<ICollector> Collectors { get; } = BuiltInCollectors.Create();

    /// <summary>Runs the named collectors in one cycle and returns each one's payload.</summary>
    public async Task<Dictionary<string, object?>> CollectAsync(DateTimeOffset now, params string[] names)
    {
        await using var opened = await new SqlConnectionFactory().OpenAsync(Target, CancellationToken.None);
        var info = await InstanceProbe.DetectAsync(opened.Connection, CancellationToken.None);
        var capabilities = InstanceCapabilities.From(info);
        var payloads = new Dictionary<string, object?>();
        foreach (var collector in Collectors.Where(c => names.Contains(c.Name)))
        {
            Assert.Empty(capabilities.Missing(collector.RequiredCapabilities));
            var payload = await collector.CollectAsync(new CollectorContext(opened.Connection, info, capabilities, now,
                _previous.GetValueOrDefault(collector.Name), CancellationToken.None));
            _previous[collector.Name] = payload;
            payloads[collector.Name] = payload;
        }
        return payloads;
    }

    public async ValueTask DisposeAsync()
    {
        Microsoft.Data.SqlClient.SqlConnection.ClearAllPools();
        await _host.DisposeAsync();
    }
}
