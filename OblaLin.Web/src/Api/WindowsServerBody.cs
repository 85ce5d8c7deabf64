using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;

namespace OblaLin.Web.Api;

/// <summary>
/// A Windows server as sent to the configuration API: name, host, role and the services watched or ignored.
/// </summary>
public sealed record WindowsServerBody(
    string Name,
    string? Host,
    string Role,
    IReadOnlyList<string> WatchedServices,
    IReadOnlyList<string> IgnoredServices);
