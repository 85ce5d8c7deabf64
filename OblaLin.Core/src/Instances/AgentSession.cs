namespace OblaLin.Core.Instances;

/// <summary>
/// Sessionsindstillinger agenten angiver på sine forbindelser: kort timeout på lås-venten  <br/>
/// og lav deadlockprioritet, så overvågningen ikke forstyrrer instansens egen trafik.  <br/>
/// </summary>
public static class AgentSession
{
    /// <summary>
    /// Waits at most 5000 milliseconds for a lock before the statement fails.
    /// </summary>
    public const string LockTimeout = "SET LOCK_TIMEOUT 5000;";

    public const string DeadlockPriority = "SET DEADLOCK_PRIORITY LOW;";

    /// <summary>
    /// Agenten læser med isolation READ UNCOMMITTED, så læsningen ikke venter på andres låse.  <br/>
    /// </summary>
    public const string Isolation = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;";

    /// <summary>
    /// All three statements joined with spaces, sent as one batch.
    /// </summary>
    public const string Settings = LockTimeout + " " + DeadlockPriority + " " + Isolation;
}
