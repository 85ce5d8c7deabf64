/*
 * Runs the "update check" and "update apply" console commands. It reads the OblaLin:Updates
 * settings and asks UpdateChecker for a verified manifest. For apply, it then pulls the offered
 * release through that same checker. The download must come after CheckAsync, because
 * FetchPayloadAsync uses the feed the manifest came from and throws before any manifest is read.
 * Exit codes are 0 for success or nothing to do, 1 for a failed check or install, and 2 for bad
 * arguments.
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using OblaLin.Agent.Setup;
using OblaLin.Updates;

namespace OblaLin.Agent.Updates;

/// <summary>
/// <c>OblaLin.Agent update check</c>: læser og verificerer feedets manifest og siger, hvad det giver.
/// <c>OblaLin.Agent update apply</c>: installerer den nyere udgivelse, manifestet tilbyder; et manifest,
/// der ikke kan verificeres med programmets egne nøgler, afvises, og intet hentes.
/// </summary>
public static class UpdateCommands
{
    public static bool Handles(string[] args) => args is ["update", ..];

    public static async Task<int> RunAsync(string[] args)
    {
        var output = Console.Out;
        // Only exactly two arguments pass, such as ["update", "apply"]; ["update", "check", "x"]
        // gets the usage text.
        if (args is not ["update", "check" or "apply"])
        {
            await output.WriteLineAsync("Brug: OblaLin.Agent update check | update apply").ConfigureAwait(false);
            return 2;
        }

        var settings = CommandConfiguration.Load().GetSection("OblaLin:Updates").Get<UpdateOptions>() ?? new UpdateOptions();
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        var checker = new UpdateChecker(http, settings.Sources, settings.Keys);
        var installed = AppVersion.Running;
        var result = await checker.CheckAsync(installed, CancellationToken.None).ConfigureAwait(false);
        await output.WriteLineAsync($"Installeret: {installed}. {result.Status}{(string.IsNullOrEmpty(result.Message) ? "" : ": " + result.Message)}").ConfigureAwait(false);
        if (result.Status == "error")
        {
            return 1;
        }

        // Apply goes on only when the result has an Available manifest with a release, which
        // CheckAsync sets only for a newer version; the statuses "current" and "off" end here with
        // 0.
        if (args[1] == "check" || result.Available?.Release is not { } release)
        {
            return 0;
        }

        try
        {
            var directories = settings.Directories;
            var pulled = await new ReleaseBundleCache(directories.Cache).PullAsync(
                release, file => checker.FetchPayloadAsync(file, CancellationToken.None), directories.BundleDrop, CancellationToken.None).ConfigureAwait(false);
            if (Platform.InstalledWithMsi)
            {
                // The installer log goes beside the dropped file: the same path with its extension
                // replaced by .log.
                var log = Path.ChangeExtension(pulled.DroppedFile, ".log");
                var exit = await new MsiExec().InstallAsync(pulled.DroppedFile, log, CancellationToken.None).ConfigureAwait(false);
                await output.WriteLineAsync(exit == 0
                    ? $"OblaLin Pro {release.Version} er installeret."
                    : $"Windows Installer sluttede med kode {exit}; se {log}.").ConfigureAwait(false);
                return exit == 0 ? 0 : 1;
            }

            // Without Windows Installer, OblaLin Update replaces the files while the services are stopped.
            var now = DateTime.UtcNow;
            // NotBefore equals QueuedAt, so the job may run at once, unlike the delayed jobs from
            // SilentUpdateWindow.
            var name = new UpdateJobQueue(directories.UpdateQueue).Write(new QueuedUpdateJob(release.Version, Platform.Installed, now, now));
            await output.WriteLineAsync($"OblaLin Pro {release.Version} er hentet og verificeret ({pulled.DroppedFile}) og sat i kø i OblaLin Update ({name}).").ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException)
        {
            // Update, I/O and access errors become exit 1; any other exception type still
            // propagates.
            await output.WriteLineAsync("Opdateringen kunne ikke installeres: " + ex.Message).ConfigureAwait(false);
            return 1;
        }
    }
}
