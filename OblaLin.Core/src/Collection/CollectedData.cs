namespace OblaLin.Core.Collection;

/// <summary>
/// Container the providers fill in, one value per type. A provider that could not collect something marks the type  <br/>
/// unavailable instead — unknown data is reported as unknown, never as zero.  <br/>
/// </summary>
public sealed class CollectedData
{
    /// <summary>
    /// One value per type; a new Set replaces the old one.
    /// </summary>
    private readonly Dictionary<Type, object> _values = [];
    private readonly Dictionary<Type, string> _unavailable = [];
    private readonly HashSet<Type> _notApplicable = [];

    /// <summary>Stores the data of type <typeparamref name="T"/>.</summary>
    public void Set<T>(T value) where T : class
    {
        ArgumentNullException.ThrowIfNull(value);
        Set(typeof(T), value);
    }

    /// <summary>Dynamic store for providers whose type is only known at runtime.</summary>
    public void Set(Type type, object value)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(value);
        _values[type] = value;
        // A value overrides an earlier unavailable or not-applicable mark for the same type.
        _unavailable.Remove(type);
        _notApplicable.Remove(type);
    }

    /// <summary>Marks data of type <typeparamref name="T"/> as unavailable, together with why ("Ingen tilladelse til DMV X").</summary>
    public void MarkUnavailable<T>(string reason) => MarkUnavailable(typeof(T), reason);

    /// <summary>Dynamic version of <see cref="MarkUnavailable{T}"/>.</summary>
    public void MarkUnavailable(Type type, string reason)
    {
        ArgumentNullException.ThrowIfNull(type);
        // The last mark wins: marking unavailable drops any stored value.
        _values.Remove(type);
        _unavailable[type] = reason;
        _notApplicable.Remove(type);
    }

    /// <summary>
    /// Marks data of <paramref name="type"/> as not applicable: the job cannot supply it where it is collected.  <br/>
    /// The data is then unavailable too, and <see cref="Get{T}"/> reports it with <see cref="DataUnavailableException.NotApplicable"/> set.  <br/>
    /// </summary>
    public void MarkNotApplicable(Type type, string reason)
    {
        // Order matters: MarkUnavailable clears the not-applicable flag, so it must run before the
        // add.
        MarkUnavailable(type, reason);
        _notApplicable.Add(type);
    }

    public bool TryGet<T>(out T value) where T : class
    {
        if (_values.TryGetValue(typeof(T), out var boxed))
        {
            // Keyed by the static type T; a value stored under a different type is not found here.
            value = (T)boxed;
            return true;
        }
        value = default!;
        return false;
    }

    /// <returns>The collected data; otherwise <see cref="DataUnavailableException"/> is thrown with the reason it was not collected.</returns>
    public T Get<T>() where T : class
    {
        if (TryGet<T>(out var value)) return value;
        var reason = _unavailable.TryGetValue(typeof(T), out var unavailable)
            ? unavailable
            : "Der er endnu ikke indsamlet data af typen " + typeof(T).Name + ".";
        throw new DataUnavailableException(reason) { NotApplicable = _notApplicable.Contains(typeof(T)) };
    }
}
