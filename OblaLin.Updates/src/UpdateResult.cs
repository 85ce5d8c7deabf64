namespace OblaLin.Updates;

/// <summary>
/// Possible end states of one update attempt; UpdateResult pairs the outcome with both versions and
/// a user message.
/// </summary>
public enum UpdateOutcome
{
    NothingToDo,
    Applied,
    RolledBack,
    Failed
}

/// <summary>
/// Hvad skete, og hvorfor.
/// </summary>
public sealed record UpdateResult(
    UpdateOutcome Outcome,
    string FromVersion,
    string ToVersion,
    string Message,
    DateTimeOffset At)
{
    /// <summary>What the agent's check came to: off, current, update or error.</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>The verified manifest the check read; null when none was read.</summary>
    public UpdateManifest? Current { get; init; }

    /// <summary>The manifest, when it offers a release newer than the installed one.</summary>
    public UpdateManifest? Available { get; init; }
}
