using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using OblaLin.Updates;

namespace OblaLin.Agent.Setup;

/// <summary>The configuration the console commands read: the same files and installer settings as the service.</summary>
internal static class CommandConfiguration
{
    public static IConfiguration Load()
    {
        // No arguments: the command's own words are not configuration.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [] });
        InstallerSettings.Add(builder.Configuration, AppContext.BaseDirectory);
        return builder.Configuration;
    }
}
