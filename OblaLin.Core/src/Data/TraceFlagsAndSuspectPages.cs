namespace OblaLin.Core.Data;

/// The global trace flags of the instance.
public sealed record TraceFlagSnapshot(DateTimeOffset CapturedAt, IReadOnlyList<int> GlobalTraceFlags)
{
    /// <summary>
    /// A linear scan, which suits the few flags an instance usually has on.
    /// </summary>
    public bool IsEnabled(int flag) => GlobalTraceFlags.Contains(flag);
}

/// The pages the instance has marked as suspect, as read at one moment.
public sealed record SuspectPageSnapshot(DateTimeOffset CapturedAt, IReadOnlyList<SuspectPage> Pages);
