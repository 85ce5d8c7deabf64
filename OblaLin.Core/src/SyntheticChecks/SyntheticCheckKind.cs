using System.Collections.Generic;
using System.Linq;

namespace OblaLin.Core.SyntheticChecks;

/// <summary>
/// Literal constants for the synthetic-check kinds, so that a kind can be switched on without
/// computing it from a C# name.
/// </summary>
public static class SyntheticCheckKind
{
    public const string Tcp = nameof(Tcp);
    public const string Http = nameof(Http);
    public const string Sql = nameof(Sql);
    public const string Dns = nameof(Dns);
    public const string AxLogon = nameof(AxLogon);

    /// <summary>Every known kind, for validating a stored kind.</summary>
    public static readonly IReadOnlyList<string> All = [Tcp, Http, Sql, Dns, AxLogon];

    public static bool IsKnown(string? kind) => kind != null && All.Contains(kind, System.StringComparer.Ordinal);

    /// <summary>The Danish display name.</summary>
    public static string Display(string? kind) => kind switch
    {
        Tcp => "TCP-port",
        Http => "HTTP(S)",
        Sql => "SQL-login og forespørgsel",
        Dns => "DNS-opslag",
        AxLogon => "Dynamics AX-logon",
        _ => kind ?? string.Empty,
    };
}
