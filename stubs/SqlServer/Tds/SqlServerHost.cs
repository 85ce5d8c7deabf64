// Stand-in for SQL Server: the TDS listener on 127.0.0.1, one engine session a connection.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn.Tds;

/// <summary>Listens on 127.0.0.1 and speaks TDS 7.4 as SqlClient expects of SQL Server, without TLS;
/// accepts the one SQL login it is given (name case-insensitive, password exact). Port 0 picks a free port.</summary>
public sealed class SqlServerHost(ISqlEngine engine, int port, string login, string password) : IDisposable, IAsyncDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, port);
    readonly CancellationTokenSource stop = new();
    readonly ConcurrentDictionary<Task, TcpClient> connections = new();
    Task accepting = Task.CompletedTask;

    internal ISqlEngine Engine => engine;
    internal string Login => login;
    internal string Password => password;

    /// <summary>The port listened on, once started.</summary>
    public int Port { get; private set; }

    public void Start()
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        accepting = AcceptAsync();
    }

    async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop.Token);
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue; // a client that gave up before it was accepted
            }
            client.NoDelay = true;
            var connection = new TdsConnection(client, this);
            var task = Task.Run(() => connection.RunAsync(stop.Token));
            connections[task] = client;
            _ = task.ContinueWith(t => connections.TryRemove(t, out _), TaskScheduler.Default);
        }
    }

    /// <summary>Stops listening, closes every connection and waits for their sessions to be disposed.</summary>
    public async ValueTask DisposeAsync()
    {
        if (stop.IsCancellationRequested)
            return;
        stop.Cancel();
        listener.Stop();
        foreach (var client in connections.Values)
            client.Dispose();
        await Task.WhenAll([accepting, .. connections.Keys]);
        listener.Dispose();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
