namespace OblaLin.Servers;

/// <summary>A host could not be read: why (<see cref="Problem"/>), in a sentence the operator can act on.</summary>
public sealed class ServerAccessException(ServerAccessProblem problem, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public ServerAccessProblem Problem { get; } = problem;

    /// <summary>The Windows or WMI error code behind the problem, when one was reported.</summary>
    public uint? Code { get; init; }
}
