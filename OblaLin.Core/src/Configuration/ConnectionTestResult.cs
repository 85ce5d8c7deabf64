using System.Collections.Immutable;

namespace OblaLin.Core.Configuration;

/// <summary>
/// Result of probing a connection string: can we open it, and what permissions
/// does the account actually have? Used to fill in defaults and warn about
/// missing requirements before writing config.
/// </summary>
public sealed record ConnectionTestResult
{
    /// <summary>
    /// Connected can be true while required permissions are still missing; check MissingRequired
    /// before treating the login as usable.
    /// </summary>
    public bool Connected { get; init; }
    /// <summary>
    /// Set when the connection failed; read Hint alongside it for a suggested next step.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>Actionable hint paired with <see cref="Error"/>.</summary>
    public string? Hint { get; init; }

    /// <summary>Name of the client provider that made the connection.</summary>
    public string? Provider { get; init; }

    /// <summary>True when the connection only succeeded through the legacy fallback.</summary>
    public bool UsedLegacyFallback { get; init; }

    // Server identity. Populated on any successful connection regardless of
    // permissions.
    public string? ProductVersion { get; init; }  // e.g. "16.0.4150.1"
    /// <summary>
    /// Release and Edition are null when the connection failed, since identity is only read after a
    /// successful open.
    /// </summary>
    public string? Release { get; init; }         // e.g. "SP3", "RTM"
    public string? Edition { get; init; }
    /// <summary>
    /// This is the machine name, which can differ from the instance name used in the connection
    /// string.
    /// </summary>
    public string? ServerName { get; init; }      // SERVERPROPERTY('MachineName')

    // Who we're connected as. Only populated on a successful connection.
    /// <summary>"DOMAIN\user" or "user@domain" or SQL login name.</summary>
    public string? Login { get; init; }

    /// <summary>Membership in the sysadmin server role. Populated from the
    /// server-level probe; false where we never asked.</summary>
    public bool IsSysadmin { get; init; }

    // "Connected" only proves the login can log in. DMV access (dm_exec_sessions
    // etc.) requires VIEW SERVER STATE, which a plain login doesn't have by default.
    //
    // When the server can't report its own permissions, this is false and
    // Permissions is empty — NOT all-granted. "Can't tell" and "tested and
    // missing" are different states.
    public bool PermissionsChecked { get; init; }
    /// <summary>
    /// Empty by default, so MissingRequired yields nothing when permissions were never checked;
    /// read PermissionsChecked first to tell "none missing" from "unknown".
    /// </summary>
    public IReadOnlyList<PermissionStatus> Permissions { get; init; } = [];

    // Non-blocking observations from the probe. Never affects success/failure.
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>Required permissions the login does not have.</summary>
    public IEnumerable<PermissionStatus> MissingRequired =>
        Permissions.Where(p => p.Required && !p.Granted);
}
