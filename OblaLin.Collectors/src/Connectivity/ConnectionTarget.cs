namespace OblaLin.Connectivity;

/// <summary>
/// The SQL Server instance to connect to and how: the login, the encryption and how long the
/// connect may take.
/// </summary>
public sealed record ConnectionTarget
{
    /// <summary>Data source as SqlClient takes it: "host", "host\instance" or "host,port".</summary>
    public required string Server { get; init; }

    public AuthenticationMode Authentication { get; init; } = AuthenticationMode.Windows;

    /// <summary>Only read for the modes that log in with a user name and password.</summary>
    public string? UserName { get; init; }

    public string? Password { get; init; }

    public EncryptionMode Encryption { get; init; } = EncryptionMode.Mandatory;

    /// <summary>False validates the server's certificate.</summary>
    public bool TrustServerCertificate { get; init; }

    /// <summary>Null keeps the provider's default login timeout.</summary>
    public TimeSpan? ConnectTimeout { get; init; }
}

/// <summary>
/// How the agent logs in. The member names are the strings the web stores for a configured
/// instance (<c>AgentConnectionStrings</c>), which the agent parses back with Enum.TryParse.
/// </summary>
public enum AuthenticationMode
{
    /// <summary>The agent's own Windows identity (the service account).</summary>
    Windows,
    SqlLogin,
    MicrosoftEntraPassword,
}

/// <summary>Whether the connection must be encrypted; the names are the strings the web stores.</summary>
public enum EncryptionMode
{
    Mandatory,
    Optional,
}
