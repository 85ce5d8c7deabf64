/*
 * Record holding an optional pause flag, role, and lists of watched and ignored service names.
 */
namespace OblaLin.Web.Api;

public sealed record WindowsServerPatch(
    bool? Paused,
    string? Role,
    IReadOnlyList<string>? WatchedServices,
    IReadOnlyList<string>? IgnoredServices);
