/*
 * Immutable records hold the input for a server (name, host, role, watched and ignored service
 * lists) and for a synthetic check with its settings, password and optional interval and timeout.
 */
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

namespace OblaLin.Web;

public sealed record ServerInput(
    string Name,
    string Host,
    string Role,
    IReadOnlyList<string> WatchedServices,
    IReadOnlyList<string> IgnoredServices);

public sealed record CheckInput(
    string Name,
    string Kind,
    int? ServerId,
    SyntheticCheckSettings Settings,
    string Password,
    int? IntervalSeconds,
    int? TimeoutSeconds);
