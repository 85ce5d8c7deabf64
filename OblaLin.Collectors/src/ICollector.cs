using OblaLin.Core.Configuration;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors;

/// <summary>
/// Collects data from an instance.
/// Implementations query SQL Server and map results with the Row reader. They receive an already-open
/// connection via the context.
/// </summary>
public interface ICollector
{
    /// <summary>Collector name.</summary>
    string Name { get; }

    /// <summary>The CLR type of data this collector produces.</summary>
    Type DataType { get; }

    /// <summary>Default schedule.</summary>
    TimeSpan DefaultInterval { get; }

    /// <summary>
    /// Capabilities required to produce this collector's data. Empty means the collector works on all versions.
    /// </summary>
    IReadOnlyCollection<Capability> RequiredCapabilities { get; }

    /// <summary>
    /// True when the collector samples over time rather than reading a single snapshot.
    /// </summary>
    bool IsSampling => false;

    /// <summary>Runs the collection against the instance on the given connection. Returns the collected payload, or null to not record this cycle.</summary>
    Task<object?> CollectAsync(CollectorContext context);
}

/// <summary>Everything a collector needs for one run. <see cref="Previous"/> is the collector's last payload, null on the first run.</summary>
public sealed record CollectorContext(
    System.Data.Common.DbConnection Connection,
    InstanceInfo Instance,
    InstanceCapabilities Capabilities,
    DateTimeOffset Now,
    object? Previous,
    CancellationToken CancellationToken,
    DatabaseSelection? Databases = null)
{
    /// <summary>
    /// True when the selection includes <paramref name="database"/>, or when no selection is given.
    /// </summary>
    public bool IncludesDatabase(string database) => Databases?.Includes(database) ?? true;
}

/// <summary>Base implementation handling the generic <c>object?</c> ↔ typed-payload bridge.</summary>
public abstract class Collector<T> : ICollector where T : class
{
    /// <summary>
    /// Used as the collector's identifier by the scheduling and storage code.
    /// </summary>
    public abstract string Name { get; }
    public abstract TimeSpan DefaultInterval { get; }

    /// <summary>Returns the new payload, or <c>null</c> to record nothing.</summary>
    protected abstract Task<T?> CollectAsync(CollectorContext context, T? previous);

    /// <summary>
    /// Lets consumers find the payload type without knowing the generic argument.
    /// </summary>
    public Type DataType => typeof(T);

    /// <summary>Default: no special capabilities required.</summary>
    public virtual IReadOnlyCollection<Capability> RequiredCapabilities => Array.Empty<Capability>();

    /// <summary>Default: not a sampling collector.</summary>
    public virtual bool IsSampling => false;

    /// <summary>
    /// If the stored payload is not a T, the "as" cast turns it into null, so the run is treated as
    /// a first run. A null from the typed method means nothing is recorded for this cycle.
    /// </summary>
    async Task<object?> ICollector.CollectAsync(CollectorContext context)
        => await CollectAsync(context, context.Previous as T).ConfigureAwait(false);
}
