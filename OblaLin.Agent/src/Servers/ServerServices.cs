/*
 * Registers Windows server monitoring and synthetic checks in the container. It binds both option
 * sections and lets the server source read its connection settings from the bound ServerOptions.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OblaLin.Servers;
using OblaLin.Servers.Synthetic;

namespace OblaLin.Agent.Servers;

/// <summary>Registers Windows server monitoring and the synthetic checks (<c>OblaLin:Servers</c>, <c>OblaLin:SyntheticChecks</c>).</summary>
public static class ServerServices
{
    public static void Add(IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<ServerOptions>(configuration.GetSection("OblaLin:Servers"));
        services.Configure<SyntheticCheckOptions>(configuration.GetSection("OblaLin:SyntheticChecks"));
        // The Connection options are read once, when this singleton is first resolved.
        services.AddSingleton<IWindowsServerSource>(sp => new CimWindowsServerSource(
            sp.GetRequiredService<IOptions<ServerOptions>>().Value.Connection, sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IBusinessConnectorLocator, BusinessConnectorLocator>();
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<SyntheticCheckRunner>();
        // One instance runs the schedule and answers "run now" from the web.
        services.AddSingleton<SyntheticCheckService>();
        // Resolving the registered singleton means the hosted service is the same instance others
        // receive. AddHostedService<SyntheticCheckService>() would build a second, separate one.
        services.AddHostedService(sp => sp.GetRequiredService<SyntheticCheckService>());
        services.AddHostedService<ServerMonitoringService>();
    }
}
