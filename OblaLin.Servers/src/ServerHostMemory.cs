using System.Collections.Concurrent;
using OblaLin.Core.Servers;

namespace OblaLin.Servers;

/// <summary>
/// Facts learnt about a host that outlive one connection (the protocol that worked, a protocol
/// that failed). Each is kept for the time <c>lifetime</c> gives it, so a host that has since been
/// put right is tried the preferred way again.
/// </summary>
public sealed class ServerHostMemory(TimeProvider time, Func<string, TimeSpan> lifetime)
{
    private readonly ConcurrentDictionary<(string Host, string Fact), (object Value, DateTimeOffset Until)> _facts = new();

    /// <summary>Every fact is kept for an hour.</summary>
    public static TimeSpan DefaultFor(string fact) => TimeSpan.FromHours(1);

    public void Remember(string host, string fact, object value) =>
        _facts[(ServerHost.Normalize(host), fact)] = (value, time.GetUtcNow() + lifetime(fact));

    /// <summary>The fact while it is kept, else null.</summary>
    public T? Recall<T>(string host, string fact) where T : class =>
        _facts.TryGetValue((ServerHost.Normalize(host), fact), out var kept) && kept.Until > time.GetUtcNow()
            ? kept.Value as T
            : null;

    public void Forget(string host, string fact) => _facts.TryRemove((ServerHost.Normalize(host), fact), out _);
}
