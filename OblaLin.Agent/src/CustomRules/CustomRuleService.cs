using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OblaLin.Agent.Updates;
using OblaLin.Core.CustomRules;
using OblaLin.Rules.Lifecycle;

namespace OblaLin.Agent.CustomRules;

/// <summary>
/// Holder den delte <see cref="CustomRuleCatalog"/> ajour: regelpakkens community-regler og de lokale
/// regelfiler. Reglerne køres som forespørgsler af overvågningen.
/// </summary>
public sealed partial class CustomRuleService(
    IOptions<CustomRuleOptions> options,
    IOptions<UpdateOptions> updates,
    CustomRuleCatalog catalog,
    RuleKnowledge knowledge,
    TimeProvider time,
    ILogger<CustomRuleService> logger) : BackgroundService
{
    /// <summary>
    /// Starting empty means a first load without problems logs nothing.
    /// </summary>
    private string _lastErrors = string.Empty;

    public string Directory => DirectoryOf(options.Value, updates.Value);

    /// <summary>
    /// With no directory configured the rules folder sits under the update root, which the rules
    /// command also uses.
    /// </summary>
    internal static string DirectoryOf(CustomRuleOptions options, UpdateOptions updates) =>
        options.Directory ?? Path.Combine(updates.Directories.Root, "rules");

    /// <summary>Indlæser reglerne igen og erstatter kataloget.</summary>
    public CustomRuleLoadResult Reload()
    {
        var local = CustomRuleLoader.LoadDirectory(Directory);
        // Community rules are listed before local ones, and the local load errors are passed on to
        // be reported with the combined result.
        var combined = CustomRuleLoader.Combine([.. knowledge.Current.CommunityRules, .. local.Rules], local.Errors);
        // The catalog is replaced even when there are errors, with whichever rules were combined.
        catalog.Replace(combined.Rules);

        // Problems are logged when they change, not on every refresh.
        var errors = string.Join(Environment.NewLine, combined.Errors);
        // A change back to no errors resets the stored text without logging, so a later recurrence
        // is logged again.
        if (errors != _lastErrors)
        {
            _lastErrors = errors;
            if (errors.Length > 0)
            {
                LogProblems(logger, Directory, errors);
            }
        }

        return combined;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PeriodicTimer rejects a zero or negative interval, and its ticks follow the injected
        // TimeProvider.
        using var timer = new PeriodicTimer(options.Value.RefreshInterval, time);
        var first = true;
        // The first load runs before the first await, so it is done when the monitoring starts.
        do
        {
            try
            {
                var loaded = Reload();
                if (first)
                {
                    LogLoaded(logger, loaded.Rules.Count, Directory);
                    // The flag is cleared only after a successful load, so if the first read fails
                    // the count is logged on the first success.
                    first = false;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only read failures are caught; any other exception ends the refresh loop.
                LogReadFailed(logger, ex, Directory);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "{Count} custom rules loaded (local rules from {Directory}).")]
    private static partial void LogLoaded(ILogger logger, int count, string directory);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Custom rules in {Directory} not used:\n{Errors}")]
    private static partial void LogProblems(ILogger logger, string directory, string errors);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Custom rules could not be read from {Directory}.")]
    private static partial void LogReadFailed(ILogger logger, Exception exception, string directory);
}
