using System.Globalization;
using OblaLin.Core.Servers;

namespace OblaLin.Servers;

/// <summary>
/// Turns a failed read into a <see cref="ServerAccessException"/>: the problem from the Windows or
/// WMI error code when there is one, else from the kind of failure (the CIM error name), and a
/// Danish sentence naming the host, the protocol, the area and, when access was refused, the
/// account and the right it needs.
/// </summary>
public static class ServerErrors
{
    public static ServerAccessException Describe(
        uint? code,
        string kind,
        string message,
        string? area,
        string host,
        string account,
        string protocol)
    {
        ServerAccessProblem problem = Problem(code, kind);
        string what = area is null ? string.Empty : $" ({ServerArea.Display(area)})";
        string reason = code is { } c ? "fejl 0x" + c.ToString("X8", CultureInfo.InvariantCulture) : kind;
        string right = area is null ? string.Empty : ServerArea.Right(area);
        string text = problem switch
        {
            ServerAccessProblem.AccessDenied =>
                $"{host} nægtede agentens konto ({account}) adgang over {protocol}{what}. Kør tildelingsscriptet på serveren" +
                (right.Length > 0 ? $"; kontoen skal have {right}." : "."),
            ServerAccessProblem.Timeout => $"{host} svarede ikke over {protocol}{what}.",
            ServerAccessProblem.Unreachable =>
                $"{host} kunne ikke nås over {protocol} ({reason}): navnet er forkert, serveren er slukket, protokollen er ikke slået til, eller en firewall blokerer.",
            _ => $"{host} svarede med en fejl over {protocol}{what} ({reason})" +
                (string.IsNullOrWhiteSpace(message) ? "." : ": " + message.Trim()),
        };
        return new ServerAccessException(problem, text) { Code = code };
    }

    private static ServerAccessProblem Problem(uint? code, string kind) => code switch
    {
        5 or 0x80070005 or 0x80041003 => ServerAccessProblem.AccessDenied,
        // The RPC server (DCOM) or WinRM cannot be reached.
        0x800706BA or 0x80338012 or 0x80338126 => ServerAccessProblem.Unreachable,
        // WBEM_S_TIMEDOUT, ERROR_TIMEOUT, the WS-Management operation timeout.
        0x00040004 or 0x800705B4 or 0x80338029 => ServerAccessProblem.Timeout,
        _ => kind switch
        {
            "AccessDenied" => ServerAccessProblem.AccessDenied,
            "Timeout" or "InvalidOperationTimeout" => ServerAccessProblem.Timeout,
            "InvalidNamespace" or "InvalidClass" or "NotFound" or "MethodNotAvailable" or "MethodNotFound" => ServerAccessProblem.NotAvailable,
            "NotSupported" or "QueryLanguageNotSupported" or "FilteredEnumerationNotSupported" => ServerAccessProblem.NotSupported,
            _ => ServerAccessProblem.Other,
        },
    };
}
