namespace OblaLin.Repository;

/// <summary>
/// One row of <c>insight.ConfiguredInstances</c>, as the web UI's instance management reads
/// and writes it. This is the *proposed* monitoring config (credentials, add / pause /
/// remove); the worker's *effective* config lives in <c>worker.InstanceState</c> and
/// lags this, reconciling on its next connect.
/// <see cref="PasswordCipher"/> is the protected AES-GCM secret-store value itself,
/// and no other property on this row exposes decrypted material.
/// Not serialized itself — no API response is an instance row directly (an instance
/// always travels with its databases in an <c>InstanceDetail<TDatabase></c>).
/// </summary>
public sealed record ConfiguredInstanceRow
{
    /// <summary><c>insight.ConfiguredInstances.ConfiguredInstanceId</c>; stable identity the worker's InstanceId maps to once reconciled.</summary>
    public int ConfiguredInstanceId { get; init; }

    /// <summary>
    /// Display name only; the row's identity is ConfiguredInstanceId, so renaming changes no links
    /// to it.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    public string Server { get; init; } = string.Empty;

    /// <summary>Null means the SQL Server default port.</summary>
    public int? Port { get; init; }

    /// <summary>
    /// Stored as text, not an enum; "Windows" is the default for a new row, which is why UserName
    /// and PasswordCipher may both stay null.
    /// </summary>
    public string Authentication { get; init; } = "Windows";

    public string? UserName { get; init; }

    /// <summary>the AES-GCM blob as stored, or null for no password (pure Windows auth).</summary>
    public byte[]? PasswordCipher { get; init; }

    /// <summary>identifies which ICredentialProtector key version produced <see cref="PasswordCipher"/>, so a later rotation stays decryptable.</summary>
    public string? PasswordKeyId { get; init; }

    /// <summary>
    /// Defaults to "Mandatory", so a row built without naming an encryption mode still asks for an
    /// encrypted connection.
    /// </summary>
    public string Encryption { get; init; } = "Mandatory";

    /// <summary>
    /// False unless set, so the server certificate is validated by default.
    /// </summary>
    public bool TrustServerCertificate { get; init; }

    /// <summary>ConfigFile | Web.</summary>
    public string Source { get; init; } = "Web";

    /// <summary>
    /// Pausing keeps the row and its databases; only RemovedAt marks removal.
    /// </summary>
    public bool Paused { get; init; }

    /// <summary>
    /// Governs whether databases that discovery finds later start out monitored; existing
    /// selections are separate per-database rows.
    /// </summary>
    public bool MonitorNewDatabases { get; init; }

    public DateTime CreatedAt { get; init; }

    public string? CreatedBy { get; init; }

    public DateTime UpdatedAt { get; init; }

    public string? UpdatedBy { get; init; }

    /// <summary>non-null = soft-deleted.</summary>
    public DateTime? RemovedAt { get; init; }

    /// <summary>
    /// Null until discovery has run once for this instance.
    /// </summary>
    public DateTime? LastDiscoveryAt { get; init; }

    /// <summary>
    /// Kept apart from CredentialError so a discovery failure and a bad stored credential can be
    /// reported separately.
    /// </summary>
    public string? LastDiscoveryError { get; init; }

    public string? CredentialError { get; init; }

    /// <summary>Derived from <see cref="Source"/>: true for ConfigFile-sourced rows, so the web UI can render its Add/Remove affordances off this flag.</summary>
    public bool FromConfigFile => Source == "ConfigFile";

    /// <summary>True when a secret is stored at all: lets callers render "a password is already set" without ever reading the plaintext.</summary>
    public bool HasPassword => PasswordCipher is { Length: > 0 };

    /// <summary>The composed data source for connecting to this instance, built from <c>Server</c> and <c>Port</c> by <see cref="OblaLin.Core.Configuration.ServerAddress.DataSource"/>; a derived, non-stored convenience for the UI.</summary>
    public string DataSource => OblaLin.Core.Configuration.ServerAddress.DataSource(Server, Port);
}
