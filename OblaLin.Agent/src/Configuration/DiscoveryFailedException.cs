namespace OblaLin.Agent.Configuration;

/// <summary>
/// Thrown when a configured discovery source could not be read. The agent
/// must not treat that as "no instances".
/// </summary>
public sealed class DiscoveryFailedException : Exception
{
    /// <summary>Initializes a new instance with a default message.</summary>
    public DiscoveryFailedException()
    {
    }

    /// <summary>Initializes a new instance with the specified message.</summary>
    public DiscoveryFailedException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance with the specified message and inner exception.</summary>
    public DiscoveryFailedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
