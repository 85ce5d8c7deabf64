using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using OblaLin.Agent.Setup;
using OblaLin.Agent.Updates;
using OblaLin.Core.CustomRules;
using OblaLin.Rules;
using OblaLin.Rules.Servers;

namespace OblaLin.Agent.CustomRules;

/// <summary>
/// <c>OblaLin.Agent rules list</c>: de regler, agenten kører (indbyggede, server- og tjekregler, community og lokale).
/// <c>OblaLin.Agent rules validate [fil eller mappe]</c>: tjekker regelfiler, som agenten ville indlæse dem;
/// uden sti den konfigurerede mappe.
/// </summary>
public static class RuleCommands
{
    /// <summary>
    /// Any argument list starting with "rules" is claimed here, including unknown subcommands,
    /// which get the usage text.
    /// </summary>
    public static bool Handles(string[] args) => args is ["rules", ..];

    public static async Task<int> RunAsync(string[] args, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(output);
        var configuration = CommandConfiguration.Load();
        var updates = configuration.GetSection("OblaLin:Updates").Get<UpdateOptions>() ?? new UpdateOptions();
        var custom = configuration.GetSection("OblaLin:CustomRules").Get<CustomRuleOptions>() ?? new CustomRuleOptions();
        // The same sections and the same resolver as the service, so both commands see the folder
        // the running agent reads.
        var directory = CustomRuleService.DirectoryOf(custom, updates);

        switch (args)
        {
            case ["rules", "list"]:
                // A null logger keeps knowledge-loading messages out of the command's output.
                var knowledge = UpdateService.LoadKnowledge(updates, NullLogger.Instance);
                var local = CustomRuleLoader.LoadDirectory(directory);
                await output.WriteLineAsync($"Regelpakke {knowledge.Current.Version} ({knowledge.Current.Source})").ConfigureAwait(false);
                foreach (var rule in BuiltInRules.Create(knowledge))
                {
                    await output.WriteLineAsync($"{rule.Id}\t{rule.Title}").ConfigureAwait(false);
                }

                foreach (var (id, title) in ServerRuleCatalog.All)
                {
                    await output.WriteLineAsync($"{id}\t{title}").ConfigureAwait(false);
                }

                // Combine is given no errors and its errors are not printed; the list shows only
                // rules that would load.
                foreach (var rule in CustomRuleLoader.Combine([.. knowledge.Current.CommunityRules, .. local.Rules], []).Rules)
                {
                    await output.WriteLineAsync($"{rule.Id}\t{rule.Title}\t({rule.Origin})").ConfigureAwait(false);
                }

                return 0;

            // At most one path is accepted; more arguments fall through to the usage text.
            case ["rules", "validate", .. var rest] when rest.Length <= 1:
                var path = rest.Length == 1 ? rest[0] : directory;
                // A file is checked before a folder, and a single file is parsed with the origin
                // "lokal" like a file in the rules folder.
                var result = File.Exists(path)
                    ? CustomRuleLoader.Parse(await File.ReadAllTextAsync(path).ConfigureAwait(false), Path.GetFileName(path), "lokal")
                    : Directory.Exists(path)
                        ? CustomRuleLoader.LoadDirectory(path)
                        : new CustomRuleLoadResult([], [$"{path} findes ikke."]);
                foreach (var rule in result.Rules)
                {
                    await output.WriteLineAsync($"OK\t{rule.Id}\t{rule.Title}").ConfigureAwait(false);
                }

                foreach (var error in result.Errors)
                {
                    await output.WriteLineAsync("FEJL\t" + error).ConfigureAwait(false);
                }

                // Exit code 1 on any error, even when some rules parsed.
                return result.Errors.Count == 0 ? 0 : 1;

            default:
                await output.WriteLineAsync("Brug: OblaLin.Agent rules list | rules validate [fil eller mappe]").ConfigureAwait(false);
                // Exit code 2 marks a usage error, apart from 1 for invalid rule files.
                return 2;
        }
    }
}
