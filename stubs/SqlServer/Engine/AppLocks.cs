// Stand-in for SQL Server: application locks (sp_getapplock / sp_releaseapplock) held by a transaction or a session.
namespace SqlServerStandIn.Engine;

internal sealed class AppLocks
{
    private sealed class Grant(Session session, string mode, bool transactionOwned)
    {
        public Session Session { get; } = session;
        public string Mode { get; } = mode;
        public bool TransactionOwned { get; } = transactionOwned;
        public int Count { get; set; } = 1;
    }

    private static readonly string[] Modes = ["Shared", "Update", "IntentShared", "IntentExclusive", "Exclusive"];

    // Rows and columns in the order of Modes: may a lock of the row mode be granted beside one of the column mode.
    private static readonly bool[,] Compatible =
    {
        { true, true, true, false, false },
        { true, false, true, false, false },
        { true, true, true, true, false },
        { false, false, true, true, false },
        { false, false, false, false, false },
    };

    // Resource names compare bytewise, whatever the collation.
    private readonly Dictionary<(string Database, string Resource), List<Grant>> _locks = new();

    public static string? NormalizeMode(string mode) => Modes.FirstOrDefault(m => m.Equals(mode, StringComparison.OrdinalIgnoreCase));

    /// <summary>Takes the lock, waiting up to <paramref name="timeoutMs"/> (-1 for ever) while others hold an incompatible one.
    /// Returns 0 when granted at once, 1 after waiting, -1 on timeout. The wait releases <paramref name="gate"/>.</summary>
    public int Acquire(Session session, string database, string resource, string mode, bool transactionOwned, int timeoutMs,
        object gate, CancellationToken cancellationToken)
    {
        var key = (database.ToUpperInvariant(), resource);
        var waited = false;
        var deadline = timeoutMs < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var grants = _locks.TryGetValue(key, out var list) ? list : null;
            var blocked = grants?.Any(g => g.Session != session && !Compatible[Array.IndexOf(Modes, mode), Array.IndexOf(Modes, g.Mode)]) ?? false;
            if (!blocked)
            {
                if (grants is null) _locks[key] = grants = [];
                var own = grants.FirstOrDefault(g => g.Session == session && g.Mode == mode && g.TransactionOwned == transactionOwned);
                if (own is null) grants.Add(new Grant(session, mode, transactionOwned));
                else own.Count++;
                return waited ? 1 : 0;
            }
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return -1;
            cancellationToken.ThrowIfCancellationRequested();
            waited = true;
            // Wakes at every release, and at least every 200 ms to notice a cancellation.
            Monitor.Wait(gate, remaining < TimeSpan.FromMilliseconds(200) ? remaining : TimeSpan.FromMilliseconds(200));
        }
    }

    /// <summary>Releases one hold of the lock; false when the session holds none under that owner.</summary>
    public bool Release(Session session, string database, string resource, bool transactionOwned)
    {
        var key = (database.ToUpperInvariant(), resource);
        if (!_locks.TryGetValue(key, out var grants)) return false;
        var own = grants.FirstOrDefault(g => g.Session == session && g.TransactionOwned == transactionOwned);
        if (own is null) return false;
        if (--own.Count == 0) grants.Remove(own);
        if (grants.Count == 0) _locks.Remove(key);
        return true;
    }

    /// <summary>Ends the locks a transaction owned (at commit or rollback).</summary>
    public void ReleaseTransaction(Session session) => RemoveWhere(g => g.Session == session && g.TransactionOwned);

    /// <summary>Ends every lock of a closing session.</summary>
    public void ReleaseAll(Session session) => RemoveWhere(g => g.Session == session);

    private void RemoveWhere(Predicate<Grant> match)
    {
        foreach (var key in _locks.Keys.ToList())
        {
            _locks[key].RemoveAll(match);
            if (_locks[key].Count == 0) _locks.Remove(key);
        }
    }
}
