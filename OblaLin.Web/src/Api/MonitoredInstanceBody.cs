/*
 * Request records for creating a monitored instance, patching it, and setting per-database
 * choices; only Name, Server and each database Name are marked required.
 */
using System.ComponentModel.DataAnnotations;

namespace OblaLin.Web.Api;

public sealed record MonitoredInstanceBody(
    [Required] string Name,
    [Required] string Server,
    int? Port,
    string? Authentication,
    string? UserName,
    string? Password,
    string? Encryption,
    bool? TrustServerCertificate,
    bool? MonitorNewDatabases);

/// <summary>
/// Both fields are nullable, so a patch body can leave either one unset.
/// </summary>
public sealed record MonitoredInstancePatch(bool? Paused, bool? MonitorNewDatabases);

public sealed record DatabaseChoiceBody(
    [Required] string Name,
    bool? Monitored,
    bool? SendDynamicsAxToHub);

public sealed record DatabaseChoicesBody(
    bool? MonitorNewDatabases,
    IReadOnlyList<DatabaseChoiceBody> Databases);
