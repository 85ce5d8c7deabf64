using OblaLin.Core.Servers;

namespace OblaLin.Rules.Servers;

public sealed class TaskThresholds
{
    public int LateMinutes { get; set; } = 60;
    public int MaxWatched { get; set; } = 50;
    public bool IncludeMicrosoftTasks { get; set; }
    public bool IgnoreUserAndUpdaterTasks { get; set; } = true;

    public IList<string> Ignore { get; } = [];

    /// <summary>
    /// Whether a task should be watched at all, given the settings above -- Microsoft's own
    /// maintenance tasks are excluded, and so is anything matched by <see cref="Ignore"/>.
    /// </summary>
    public bool Watches(string fullName)
    {
        // A null name throws rather than counting as unwatched.
        ArgumentNullException.ThrowIfNull(fullName);

        // The Microsoft and user/updater exclusions apply only while their settings allow them,
        // and they are checked before the `Ignore` list.
        if (!IncludeMicrosoftTasks && TaskResults.IsMicrosoftTask(fullName)) { return false; }
        if (IgnoreUserAndUpdaterTasks && TaskResults.IsUserOrUpdaterTask(fullName)) { return false; }

        // A task that passes both exclusions is watched unless the `Ignore` list matches it.
        return !WindowsServerRules.Matches(fullName, Ignore);
    }
}
