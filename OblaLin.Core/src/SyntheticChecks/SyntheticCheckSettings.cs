using System.Globalization;
using System.Text.Json.Serialization;
using OblaLin.Core.Configuration;

namespace OblaLin.Core.SyntheticChecks;

/// <summary>
/// The kind-specific data of a synthetic check. One flat record covers every
/// <see cref="SyntheticCheckKind"/>; each kind reads only the properties it
/// needs and ignores the rest, so switching a check's kind loses nothing.
/// </summary>
public sealed record SyntheticCheckSettings
{
    /// <summary>
    /// Used only when an axLogon check gives no port and no object server, so the report shows
    /// host:2712.
    /// </summary>
    public const int DefaultAosPort = 2712;

    /// <summary>
    /// A read-only statement that needs no existing tables or views in the
    /// target database.
    /// </summary>
    public const string DefaultQuery = "SELECT 1";

    /// <summary>tcp / axLogon / dns: the machine to connect to or the name to resolve.</summary>
    public string? Host { get; init; }

    /// <summary>tcp / axLogon / sql: the port.</summary>
    public int? Port { get; init; }

    /// <summary>http: the full address.</summary>
    public Uri? Url { get; init; }

    /// <summary>http: the status codes that count as a pass.</summary>
    public IReadOnlyList<int> ExpectedStatus { get; init; } = [];

    /// <summary>http: text that must appear in the response body.</summary>
    public string? ExpectedText { get; init; }

    /// <summary>http: log on with the agent's Windows identity instead of anonymously.</summary>
    public bool UseWindowsAuthentication { get; init; }

    /// <summary>http: accept an untrusted certificate instead of failing the handshake.</summary>
    public bool AllowInvalidCertificate { get; init; }

    /// <summary>
    /// sql: the Data Source as typed, e.g. <c>aos-sql.contoso.local</c>
    /// or <c>AOS-SQL\INST01</c>. A named instance comes with its hostname.
    /// </summary>
    public string? Server { get; init; }

    /// <summary>sql: the initial database, e.g. <c>MicrosoftDynamicsAX</c>.</summary>
    public string? Database { get; init; }

    /// <summary>
    /// sql: <c>Windows</c> (the agent's own identity) or <c>SqlLogin</c>.
    /// </summary>
    public string Authentication { get; init; } = "Windows";

    /// <summary>sql: the SQL login, only meaningful for <c>SqlLogin</c>.</summary>
    public string? UserName { get; init; }

    /// <summary>
    /// sql: <c>Mandatory</c> or <c>Optional</c>. There is deliberately no "off".
    /// </summary>
    public string Encryption { get; init; } = "Mandatory";

    /// <summary>sql: trust an untrusted certificate instead of failing the handshake.</summary>
    public bool TrustServerCertificate { get; init; }

    /// <summary>
    /// sql: what to run against the target, e.g. <c>SELECT @@SERVERNAME</c>.
    /// The text is validated as read-only.
    /// </summary>
    public string? Query { get; init; }

    /// <summary>dns: the addresses the name must resolve to.</summary>
    public IReadOnlyList<string> ExpectedAddresses { get; init; } = [];

    /// <summary>axLogon: the AX company/legal entity (DataAreaId), e.g. <c>DAT</c>.</summary>
    public string? Company { get; init; }

    /// <summary>axLogon: the AX object server, e.g. <c>01@aos-ax01:2712</c>. Null means <c>host:port</c>.</summary>
    public string? ObjectServer { get; init; }

    /// <summary>axLogon: the named client configuration from the AX Configuration Utility.</summary>
    public string? Configuration { get; init; }

    /// <summary>axLogon: log on through the Business Connector.</summary>
    public bool BusinessConnectorLogon { get; init; } = true;

    /// <summary>
    /// The Windows service expected to be running on the check's server.
    /// </summary>
    public string? ServiceName { get; init; }

    /// <summary>
    /// Slow-but-successful threshold in milliseconds. Null means only
    /// pass/fail is considered.
    /// </summary>
    public int? WarnMilliseconds { get; init; }

    /// <summary>
    /// Uses the shared Web options, so property names are written camelCase and read back
    /// case-insensitively.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Tolerates an empty or unreadable string (e.g. a check created before its
    /// settings were set): it reads as defaults.
    /// </summary>
    public static SyntheticCheckSettings FromJson(string? json)
    {
        // A blank or whitespace string reads as all defaults rather than being passed to the
        // parser.
        if (string.IsNullOrWhiteSpace(json))
            return new SyntheticCheckSettings();
        try
        {
            // A literal JSON null deserializes to null, which also falls back to defaults.
            return System.Text.Json.JsonSerializer.Deserialize<SyntheticCheckSettings>(json, Json) ?? new SyntheticCheckSettings();
        }
        catch (System.Text.Json.JsonException)
        {
            // Only malformed JSON is absorbed here; any other exception still propagates to the
            // caller.
            return new SyntheticCheckSettings();
        }
    }

    /// <summary>Same camelCase convention as the rule definitions.</summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    /// <summary>
    /// A one-line rendering of what the check connects to, for the fleet
    /// report. Names the kind's own target: an AX object server routinely
    /// differs from the server's Windows machine.
    /// </summary>
    public string Target(string kind)
    {
        // Kind names are matched case-sensitively; an unknown kind renders as an empty string
        // rather than throwing.
        return kind switch
        {
            "Tcp" => Host + ":" + Port?.ToString(CultureInfo.InvariantCulture),
            "AxLogon" => ObjectServer is { Length: > 0 } os ? os : Host + ":" + (Port ?? SyntheticCheckSettings.DefaultAosPort).ToString(CultureInfo.InvariantCulture),
            "Http" => Url?.ToString() ?? string.Empty,
            "Sql" => ServerAddress.DataSource(Server ?? string.Empty, Port) + (Database is { Length: >0 } db ? " / " + db : string.Empty),
            "Dns" => Host ?? string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// What the SQL login's secret is bound to: the data source together with
    /// the login, so the same database reached as a different login is a
    /// different account.
    /// </summary>
    public string SecretContext() => CredentialEnvelope.Context("synthetic-sql:" + ServerAddress.DataSource(Server ?? string.Empty, Port), UserName);
}
