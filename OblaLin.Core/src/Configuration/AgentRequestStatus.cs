namespace OblaLin.Core.Configuration;

/// <summary>
/// Status values of an agent request.  <br/>
/// </summary>
public static class AgentRequestStatus
{
    /// <summary>
    /// Stored as text; these exact strings must match what readers compare against.
    /// </summary>
    public const string Pending = "Pending";
    public const string Running = "Running";
    public const string Done = "Done";
    public const string Failed = "Failed";
}
