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
    DateTimeOffset At);
