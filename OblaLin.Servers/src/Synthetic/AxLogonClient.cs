using System.Globalization;
using System.Text;

namespace OblaLin.Servers.Synthetic;

/// <summary>
/// The AX logon as a process: Windows PowerShell loads the .NET Business Connector, logs on to the
/// object server and company named in its environment, logs off, and writes one result line:
/// <see cref="Succeeded"/> and the logon's milliseconds, or <see cref="Failed"/> and the
/// connector's message (exit code 1).
/// </summary>
public static class AxLogonClient
{
    public const string Succeeded = "OBLALIN-AX-LOGON-OK";
    public const string Failed = "OBLALIN-AX-LOGON-FAILED";

    public const string ConnectorVariable = "OBLALIN_AX_CONNECTOR";
    public const string CompanyVariable = "OBLALIN_AX_COMPANY";
    public const string ObjectServerVariable = "OBLALIN_AX_AOS";
    public const string ConfigurationVariable = "OBLALIN_AX_CONFIGURATION";

    /// <summary>
    /// Logon(company, language, objectServer, configuration); an unset variable is null, which
    /// leaves the connector's own default.
    /// </summary>
    private const string Script = """
        $ErrorActionPreference = 'Stop'
        try {
            Add-Type -Path $env:OBLALIN_AX_CONNECTOR
            $ax = New-Object Microsoft.Dynamics.BusinessConnectorNet.Axapta
            $watch = [Diagnostics.Stopwatch]::StartNew()
            $ax.Logon($env:OBLALIN_AX_COMPANY, $null, $env:OBLALIN_AX_AOS, $env:OBLALIN_AX_CONFIGURATION)
            $watch.Stop()
            [void]$ax.Logoff()
            'OBLALIN-AX-LOGON-OK ' + $watch.ElapsedMilliseconds
        } catch {
            'OBLALIN-AX-LOGON-FAILED ' + $_.Exception.GetBaseException().Message
            exit 1
        }
        """;

    /// <summary>
    /// Windows PowerShell with the logon script. The AX 2009 connector (5.x) is 32-bit and built
    /// for .NET 2.0, so it loads only in the 32-bit shell running PowerShell 2.0. Without a Windows
    /// folder (an agent outside Windows) there is no Windows PowerShell: the located connector is
    /// started as a program of its own, which there is the stand-in.
    /// </summary>
    public static (string Command, IReadOnlyList<string> Arguments) Command(BusinessConnectorInstallation installation, string windowsFolder)
    {
        bool ax2009 = installation.Version.StartsWith("5.", StringComparison.Ordinal);
        List<string> arguments = ax2009 ? ["-Version", "2"] : [];
        arguments.AddRange(["-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(Script))]);
        string shell = string.IsNullOrEmpty(windowsFolder)
            ? installation.Path
            : Path.Combine(windowsFolder, ax2009 ? "SysWOW64" : "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        return (shell, arguments);
    }

    /// <summary>The connector and the logon's company, object server and configuration, for the process's environment.</summary>
    public static IReadOnlyDictionary<string, string> Environment(
        BusinessConnectorInstallation installation,
        string? company,
        string objectServer,
        string? configuration)
    {
        Dictionary<string, string> variables = new()
        {
            [ConnectorVariable] = installation.Path,
            [ObjectServerVariable] = objectServer,
        };
        if (!string.IsNullOrWhiteSpace(company))
        {
            variables[CompanyVariable] = company.Trim();
        }

        if (!string.IsNullOrWhiteSpace(configuration))
        {
            variables[ConfigurationVariable] = configuration.Trim();
        }

        return variables;
    }

    /// <summary>Reads the result line; without one, the exit code and the first line of the error output explain.</summary>
    public static (bool Success, int? LogonMs, string Message) Parse(ProcessResult result, BusinessConnectorInstallation installation)
    {
        if (result.TimedOut)
        {
            return (false, null, $"Logon gennem Business Connector {installation.Version} blev ikke færdigt inden for tjekkets tid; processen blev stoppet.");
        }

        string[] lines = result.Output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (result.ExitCode == 0
            && lines.LastOrDefault(l => l.StartsWith(Succeeded + " ", StringComparison.Ordinal)) is { } succeeded
            && int.TryParse(succeeded[(Succeeded.Length + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int ms))
        {
            return (true, ms, "Logon i AX lykkedes.");
        }

        if (lines.LastOrDefault(l => l.StartsWith(Failed + " ", StringComparison.Ordinal)) is { } failed)
        {
            return (false, null, "Logon i AX fejlede: " + failed[(Failed.Length + 1)..]);
        }

        string? error = result.Error.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return (false, null, $"Business Connector {installation.Version} svarede ikke med et logon-resultat (afslutningskode {result.ExitCode.ToString(CultureInfo.InvariantCulture)})"
            + (error is null ? "." : ": " + error));
    }
}
