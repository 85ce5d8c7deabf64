/*
 * Main first checks for command-line subcommands (repository setup, rule commands, update
 * commands), runs the matching one and returns its exit code without starting a host. Otherwise it
 * builds a generic host, binds option sections from configuration, registers singletons and hosted
 * services for monitoring, notifications, hub sync, updates and reports, and runs until shutdown.
 * Most singletons are built by factory delegates the first time they are resolved, so their
 * configuration errors surface then rather than at registration. The rule engine is built from the
 * knowledge object loaded with the update options, and the credential key directory comes from the
 * update data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OblaLin.Agent;
using OblaLin.Agent.Configuration;
using OblaLin.Agent.CustomRules;
using OblaLin.Agent.Hub;
using OblaLin.Agent.Monitoring;
using OblaLin.Agent.Reports;
using OblaLin.Agent.Security;
using OblaLin.Agent.Servers;
using OblaLin.Agent.Setup;
using OblaLin.Agent.Updates;
using OblaLin.Connectivity;
using OblaLin.Core.CustomRules;
using OblaLin.Core.Data;
using OblaLin.Notifications;
using OblaLin.Repository;
using OblaLin.Rules;
using OblaLin.Rules.Engine;
using OblaLin.Rules.Lifecycle;
using OblaLin.Updates;

internal class Program
{
	private static async Task<int> Main(string[] args)
	{
		// UTF-8 console output is set only in command modes, so Danish text prints correctly there
		// and hosted runs keep the default encoding.
		if (RuleCommands.Handles(args) || UpdateCommands.Handles(args) || RepositorySetup.Handles(args))
		{
			Console.OutputEncoding = System.Text.Encoding.UTF8;
		}

		// If the arguments match several command sets, the first check wins: repository setup,
		// then rule commands, then update commands.
		if (RepositorySetup.Handles(args))
		{
			return await RepositorySetup.RunAsync(args, Console.Out);
		}

		if (RuleCommands.Handles(args))
		{
			return await RuleCommands.RunAsync(args, Console.Out);
		}

		if (UpdateCommands.Handles(args))
		{
			return await UpdateCommands.RunAsync(args);
		}

		var builder = Host.CreateApplicationBuilder(args);

		InstallerSettings.Add(builder.Configuration, AppContext.BaseDirectory);

		// Both service integrations are registered; each takes effect only when the process runs
		// under its own service manager.
		builder.Services.AddWindowsService(o => o.ServiceName = "OblaLin Agent");
		builder.Services.AddSystemd();

		builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection(AgentOptions.SectionName));
		builder.Services.AddSingleton(TimeProvider.System);
		builder.Services.AddSingleton<ISqlConnectionFactory, SqlConnectionFactory>();

		builder.Services.Configure<UpdateOptions>(builder.Configuration.GetSection("OblaLin:Updates"));
		// Loads the knowledge object from the update options; the rule engine factory below
		// resolves it as RuleKnowledge.
		builder.Services.AddSingleton(sp =>
			UpdateService.LoadKnowledge(
				sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<UpdateOptions>>().Value,
				sp.GetRequiredService<ILoggerFactory>().CreateLogger<UpdateService>()));

		builder.Services.Configure<CustomRuleOptions>(builder.Configuration.GetSection("OblaLin:CustomRules"));
		builder.Services.AddSingleton(new OblaLin.Core.CustomRules.CustomRuleCatalog());
		builder.Services.AddSingleton<CustomRuleService>();
		// Resolving the singleton here means the hosted service is the same instance that other
		// services inject, not a second copy.
		builder.Services.AddHostedService(sp => sp.GetRequiredService<CustomRuleService>());

		builder.Services.AddSingleton(sp =>
			new RuleEngine(
				BuiltInRules.Create(sp.GetRequiredService<RuleKnowledge>()),
				sp.GetRequiredService<OblaLin.Core.CustomRules.CustomRuleCatalog>()));

		// The connection string is checked only when the repository is first resolved; a null,
		// empty or whitespace value throws InvalidOperationException.
		builder.Services.AddSingleton(sp =>
		{
			var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value;
			var connectionString = options.Repository.ConnectionString;

			if (string.IsNullOrWhiteSpace(connectionString))
			{
				throw new InvalidOperationException(
					$"{AgentOptions.SectionName}:Repository:ConnectionString mangler. Angiv forbindelsen til " +
					"repository-databasen (SQL Server 2016+, ikke en af de overvågede instanser).");
			}

			return new InsightRepository(connectionString);
		});

		builder.Services.Configure<NotificationOptions>(
			builder.Configuration.GetSection("OblaLin:Notifications"));

		// Teams and webhook channels share this named client and its 15-second timeout.
		builder.Services.AddHttpClient(
			"notifications", static c => c.Timeout = TimeSpan.FromSeconds(15));

		// The channel list is built once. A channel is added only when enabled, and the event log
		// also requires Windows. If none are enabled, the dispatcher gets an empty list.
		builder.Services.AddSingleton(sp =>
		{
			var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<NotificationOptions>>().Value;
			var factory = sp.GetRequiredService<IHttpClientFactory>();
			var channels = new List<INotificationChannel>();

			if (options.Email.Enabled)
			{
				channels.Add(new EmailChannel(options.Email));
			}

			if (options.Teams.Enabled)
			{
				channels.Add(new TeamsChannel(options.Teams, factory.CreateClient("notifications")));
			}

			if (options.Webhook.Enabled)
			{
				channels.Add(new WebhookChannel(options.Webhook, factory.CreateClient("notifications")));
			}

			if (options.EventLog.Enabled && OperatingSystem.IsWindows())
			{
				channels.Add(new EventLogChannel(options.EventLog, new WindowsEventLogWriter()));
			}

			return new NotificationDispatcher(channels, options, sp.GetRequiredService<TimeProvider>(),
				sp.GetRequiredService<ILogger<NotificationDispatcher>>());
		});

		builder.Services.Configure<HubOptions>(builder.Configuration.GetSection("OblaLin:Hub"));
		builder.Services.AddHttpClient("hub", static c => c.Timeout = TimeSpan.FromSeconds(30));
		builder.Services.AddSingleton<HubOutbox>();
		builder.Services.AddHostedService<HubSyncService>();

		builder.Services.AddHttpClient("updates", static c => c.Timeout = TimeSpan.FromMinutes(10));
		builder.Services.AddHostedService<UpdateService>();

		builder.Services.Configure<ReportOptions>(
			builder.Configuration.GetSection("OblaLin:Reports"));
		builder.Services.AddHostedService<MonthlyReportService>();

		// Active Directory lookup is used only when group expansion is on and the agent runs on
		// Windows. Otherwise a NoGroupResolver carries the reason.
		builder.Services.AddSingleton<IGroupMemberResolver>(sp =>
		{
			if (!sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AgentOptions>>().Value
					.Privileges.ExpandWindowsGroups)
			{
				return new NoGroupResolver("Udfoldning af Windows-grupper er slået fra (OblaLin:Privileges:ExpandWindowsGroups).");
			}

			return OperatingSystem.IsWindows()
				? new ActiveDirectoryGroupResolver(sp.GetRequiredService<TimeProvider>(),
					sp.GetRequiredService<ILogger<ActiveDirectoryGroupResolver>>())
				: new NoGroupResolver("Agenten kører ikke på Windows og kan derfor ikke spørge Active Directory.");
		});

		// With no DataDirectory set, the key store falls back to UpdateDirectories.DefaultRoot, so
		// keys live in DefaultRoot/keys.
		builder.Services.AddSingleton(sp =>
			AgentCredentialKey.LoadOrCreate(
				Path.Combine(
					sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<UpdateOptions>>().Value.DataDirectory
						?? OblaLin.Updates.UpdateDirectories.DefaultRoot, "keys"),
				sp.GetRequiredService<ILoggerFactory>().CreateLogger("OblaLin.Agent.CredentialKey")));

		builder.Services.AddSingleton<RepositoryReadiness>();
		builder.Services.AddSingleton<InstanceConfigurationStore>();
		builder.Services.AddHostedService<AgentRequestService>();
		builder.Services.AddHostedService<MonitoringService>();

		ServerServices.Add(builder.Services, builder.Configuration);

		var host = builder.Build();
		// RunAsync waits until the host stops; Main then returns 0, and exceptions from startup
		// propagate out of Main.
		await host.RunAsync();
		return 0;
	}
}
