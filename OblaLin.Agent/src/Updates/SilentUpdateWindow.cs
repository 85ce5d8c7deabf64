using System.Text.Json;
using OblaLin.Updates;

namespace OblaLin.Agent.Updates;

/// <summary>Et opdateringsjob til OblaLin Update: installér <see cref="Version"/> tidligst <see cref="NotBefore"/>.</summary>
public sealed record QueuedUpdateJob(string Version, string Platform, DateTime QueuedAt, DateTime NotBefore);

/// <summary>Afgør, om en udgivelse må installeres stille.</summary>
public static class SilentUpdateWindow
{
    /// <summary>
    /// En nyere udgivelse inden for samme hovedversion sættes i kø til installation, når den har været ude
    /// i det naturlige vindue; en ny hovedversion kræver godkendelse.
    /// </summary>
    public static bool TryQueueWithinWindow(AppRelease release, AppVersion installed, DateTime utcNow, TimeSpan window,
        out QueuedUpdateJob job, out string? blocked)
    {
        ArgumentNullException.ThrowIfNull(release);
        job = null!;
        var version = AppVersion.Parse(release.Version);
        if (version <= installed)
        {
            blocked = $"den er ikke nyere end den installerede {installed}";
            return false;
        }

        if (version.Core.Major != installed.Core.Major)
        {
            blocked = "en ny hovedversion installeres ikke automatisk";
            return false;
        }

        var notBefore = release.Released.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) + window;
        job = new QueuedUpdateJob(release.Version, OblaLin.Updates.Platform.Installed, utcNow, notBefore > utcNow ? notBefore : utcNow);
        blocked = null;
        return true;
    }
}

/// <summary>Mappen med opdateringsjob, som OblaLin Update tager op.</summary>
public sealed class UpdateJobQueue(string directory)
{
    /// <returns>Jobfilens navn.</returns>
    public string Write(QueuedUpdateJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        var name = "update-" + job.Version + ".json";
        UpdateDirectories.WriteAtomic(Path.Combine(directory, name), JsonSerializer.SerializeToUtf8Bytes(job, JsonSerializerOptions.Web));
        return name;
    }
}
