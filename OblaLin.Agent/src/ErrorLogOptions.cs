namespace OblaLin.Agent;

/// <summary>The error log (<c>OblaLin:ErrorLog</c>).</summary>
public sealed class ErrorLogOptions
{
    /// <summary>Failed logins within one collection that count as a burst.</summary>
    public int LoginFailureBurst { get; set; } = 20;
}
