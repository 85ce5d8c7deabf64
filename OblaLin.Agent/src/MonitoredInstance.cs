using OblaLin.Connectivity;

namespace OblaLin.Agent;

/// <summary>One instance under <c>OblaLin:Instances</c> in the configuration file, or one stored by the web.</summary>
public sealed class MonitoredInstance
{
    /// <summary>The name the instance is shown and stored under.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Data source as SqlClient takes it: "host", "host\instance" or "host,port".</summary>
    public string Server { get; set; } = string.Empty;

    public AuthenticationMode Authentication { get; set; } = AuthenticationMode.Windows;

    public string? UserName { get; set; }

    public string? Password { get; set; }

    public EncryptionMode Encryption { get; set; } = EncryptionMode.Mandatory;

    public bool TrustServerCertificate { get; set; }

    /// <summary>The client provider to connect with; null is SqlClient.</summary>
    public string? Provider { get; set; }

    /// <summary>The ODBC driver for the legacy provider.</summary>
    public string? OdbcDriver { get; set; }

    /// <summary>The Microsoft Entra tenant of an Entra login.</summary>
    public string? TenantId { get; set; }

    public ConnectionTarget ToTarget() => new()
    {
        Server = Server,
        Authentication = Authentication,
        UserName = UserName,
        Password = Password,
        Encryption = Encryption,
        TrustServerCertificate = TrustServerCertificate,
    };
}
