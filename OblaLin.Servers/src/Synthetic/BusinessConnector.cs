using System.Diagnostics;

namespace OblaLin.Servers.Synthetic;

/// <summary>The .NET Business Connector found on the agent's server: its file and file version.</summary>
public sealed record BusinessConnectorInstallation(string Path, string Version);

/// <summary>
/// Finds the .NET Business Connector where the AX 2012 and AX 2009 setups put it, AX 2012 first.
/// OBLALIN_AX_BUSINESS_CONNECTOR names one elsewhere; on an agent outside Windows, where no setup
/// puts one, that is the stand-in program.
/// </summary>
public sealed class BusinessConnectorLocator : IBusinessConnectorLocator
{
    public const string Variable = "OBLALIN_AX_BUSINESS_CONNECTOR";

    private const string Assembly = "Microsoft.Dynamics.BusinessConnectorNet.dll";

    public BusinessConnectorInstallation? Find()
    {
        string? named = Environment.GetEnvironmentVariable(Variable);
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programs32 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string[] candidates = !string.IsNullOrWhiteSpace(named)
            ? [named]
            : [
                Path.Combine(programs, "Microsoft Dynamics AX", "60", "BusinessConnector", "Bin", Assembly),
                Path.Combine(programs32, "Microsoft Dynamics AX", "60", "BusinessConnector", "Bin", Assembly),
                Path.Combine(programs32, "Microsoft Dynamics AX", "50", "Client", "Bin", Assembly),
            ];
        string? path = candidates.FirstOrDefault(File.Exists);
        return path is null
            ? null
            : new BusinessConnectorInstallation(path, FileVersionInfo.GetVersionInfo(path).FileVersion ?? "ukendt version");
    }
}
