/*
 * Runs a background update check for the agent, first after a fixed startup delay and then once
 * per configured interval. Each check asks an UpdateChecker about rule packs and app releases,
 * pulls a newer rule pack into the cache and swaps it into the shared RuleKnowledge, and in
 * Automatic mode also pulls the release bundle and may queue a silent install job. Every check
 * that is not skipped ends by saving an UpdateStatusRow through the repository. A check is skipped
 * while RuleEvaluationState reports an evaluation in progress. The static LoadKnowledge builds a
 * RuleKnowledge from the embedded pack plus any newer stored pack.
 */
using System.Net.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OblaLin.Repository;
using OblaLin.Rules.Lifecycle;
using OblaLin.Updates;

namespace OblaLin.Agent.Updates
{
    // OblaLin Pro holder sig selv opdateret: periodisk regelpakke-
    // OG release-check.
    // Checken nægter at køre i en verifikation: et høsttræk må ikke ændre regelværket
    // under sin egen evaluering.
    public sealed partial class UpdateService : BackgroundService
    {
        private readonly IOptions<UpdateOptions> options;
        /// <summary>
        /// Shared rule knowledge; a check calls Replace on it when a strictly newer pack arrives,
        /// so evaluations that read it later see the new pack.
        /// </summary>
        private readonly RuleKnowledge knowledge;
        private readonly InsightRepository repository;
        private readonly IHttpClientFactory httpClientFactory;
        /// <summary>
        /// Drives the startup delay, the periodic timer and the window check, so a substituted
        /// TimeProvider controls all three.
        /// </summary>
        private readonly TimeProvider time;
        private readonly ILogger<UpdateService> log;

        // Lad først agenten være startet og den indlæste viden være etableret.
        public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);

        public UpdateService(
            IOptions<UpdateOptions> options,
            RuleKnowledge knowledge,
            InsightRepository repository,
            IHttpClientFactory httpClientFactory,
            TimeProvider time,
            ILogger<UpdateService> logger)
        {
            this.options = options;
            this.knowledge = knowledge;
            this.repository = repository;
            this.httpClientFactory = httpClientFactory;
            this.time = time;
            log = logger;
        }

        /// <summary>
        /// A failing check is logged and the loop keeps going; only cancellation of stoppingToken,
        /// or the timer stopping, ends it.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Delay(StartupDelay, time, stoppingToken).ConfigureAwait(false);
            // The timer is created after the startup delay, so ticks are measured from there.
            // PeriodicTimer coalesces missed ticks: with a 1 h interval and a 70 min check, the
            // next wait returns at once, and only once.
            using var timer = new PeriodicTimer(options.Value.CheckInterval, time);
            while (!stoppingToken.IsCancellationRequested)
            {
                // An OperationCanceledException that is not caused by stoppingToken, such as an
                // HTTP timeout, falls through to the generic catch and is logged as a failure.
                try
                {
                    await CheckOnceAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // Et fejlende opdateringstjek må ikke vælte agenten.
                    LogCheckFailed(log, ex);
                }
                try
                {
                    // A false result means the timer was disposed; cancellation throws instead and
                    // is caught below.
                    if (!await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                    {
                        break;
                    }
                }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Returns the saved status row, or null when the check was skipped for a running
        /// verification.
        /// </summary>
        public async Task<UpdateStatusRow?> CheckOnceAsync(CancellationToken cancellationToken)
        {
            // Any count above zero means a verification is running; the check then returns null and
            // saves no status row.
            if (Volatile.Read(ref RuleEvaluationState.EvaluationCount) > 0)
            {
                // En verifikation kører lige nu; læs hellere med end ændre.
                return null;
            }

            var settings = options.Value;
            AppVersion installed = AppVersion.Running;
            var checker = new UpdateChecker(
                httpClientFactory.CreateClient(UpdateChecker.UpdateHttpClientName),
                settings.Sources,
                settings.Keys);
            // In Off mode no network call is made; the installed version is used as both versions,
            // and the status is set to "off".
            UpdateResult result = settings.Mode == AppUpdateMode.Off
                ? new UpdateResult(UpdateOutcome.NothingToDo, installed.ToString(), installed.ToString(), string.Empty, time.GetUtcNow()) { Status = "off" }
                : await checker.CheckAsync(installed, cancellationToken).ConfigureAwait(false);
            if (result.Status == "error")
            {
                LogCheckError(log, result.Message);
            }

            // Status joins status and message: "error" with "timeout" gives "error: timeout", and
            // an empty message gives just "error". Feed is the first source with an absolute file
            // or https URI, so an http source is skipped; it is null when no source matches.
            var row = new UpdateStatusRow
            {
                LastCheckAt = DateTime.UtcNow,
                Status = string.IsNullOrEmpty(result.Message) ? result.Status : $"{result.Status}: {result.Message}",
                LastError = result.Status == "error" ? result.Message : null,
                ManifestSerial = result.Current is null ? null : await repository.ManifestSerialAsync(result.Current.Serial, cancellationToken).ConfigureAwait(false),
                RulePackVersion = knowledge.Current.Version.ToString(),
                RulePackSource = knowledge.Current.Source,
                InstalledVersion = installed.ToString(),
                Mode = settings.Mode.ToString(),
                Feed = settings.Sources.FirstOrDefault(s => s.Uri.IsAbsoluteUri && (s.Uri.IsFile || s.Uri.Scheme == Uri.UriSchemeHttps))?.Uri.ToString(),
            };

            // Packs and bundles are pulled only for an "update" result that carries a manifest.
            if (result.Status == "update" && result.Current is not null)
            {
                var directories = settings.Directories;

                // Regelpakken hentes til cache.
                CachedRulePack? cached = await new RuleKnowledgeCache(directories.Cache).PullAsync(
                        result.Current,
                        file => checker.FetchPayloadAsync(file, cancellationToken),
                        cancellationToken)
                    .ConfigureAwait(false);
                // Only a strictly newer version replaces the current pack: a cached 2.3 against a
                // loaded 2.3 is ignored.
                if (cached is not null && cached.Pack.Version > knowledge.Current.Version)
                {
                    LogRulePackLoaded(log, cached.Pack.Version, knowledge.Current.Version);
                    knowledge.Replace(cached.Pack);
                }

                // Selve opdateringen hentes til cache.
                row.AvailableVersion = result.Current.Release!.Version;
                AppRelease release = result.Current.Release;
                // In any mode but Automatic the row is saved and returned here. The Available step
                // below is then not reached for an "update" result.
                if (settings.Mode != AppUpdateMode.Automatic)
                {
                    await repository.SaveUpdateStatusAsync(row, cancellationToken).ConfigureAwait(false);
                    return row;
                }
                // Only in Automatic mode is the bundle pulled into the cache and
                // directories.BundleDrop. Control then falls through to the Available step.
                await new ReleaseBundleCache(directories.Cache).PullAsync(
                        release,
                        file => checker.FetchPayloadAsync(file, cancellationToken),
                        directories.BundleDrop,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Queuing happens only in Automatic mode, only for UpdateBundle delivery, and
            // only when TryQueueWithinWindow agrees. Every other case just sets a waiting message,
            // with the block reason when one is given.
            if (result.Available is not null)
            {
                // Automatisk tilstand sætter stille en opdatering i kø inden
                // for sit vindue. Kun UpdateBundle er stille.
                string? blocked = null;
                // TryQueueWithinWindow fills blocked when it refuses, and job when it accepts.
                if (settings.Mode == AppUpdateMode.Automatic
                    && result.Available.Release.Delivery == ReleaseDelivery.UpdateBundle
                    && SilentUpdateWindow.TryQueueWithinWindow(
                            result.Available.Release!, installed, time.GetUtcNow().UtcDateTime, options.Value.NaturalWindow,
                            out QueuedUpdateJob job, out blocked))
                    {
                        string? name;
                        // Only IO and access errors from writing the job are caught here. They
                        // mark the row as an error, and other exceptions reach the generic catch
                        // in ExecuteAsync.
                        try
                        {
                            name = new UpdateJobQueue(settings.Directories.UpdateQueue).Write(job);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            name = null;
                            result = result with { Message = $"OblaLin Pro {result.Available.Release.Version} kunne ikke sættes i kø: {ex.Message}" };
                            row.Status = "error";
                            row.LastError = ex.Message;
                        }
                        // name is null only when the queue write failed above.
                        if (name is not null)
                        {
                            result = result with { Message = $"OblaLin Pro {result.Available.Release.Version} sat i kø i OblaLin Update. Den installeres efter det naturlige vindue." };
                            LogReleaseAvailable(log, result.Available.Release.Version, installed, settings.Mode);
                        }
                    }
                    else
                    {
                        // Reached when the mode is not Automatic, the delivery is not
                        // UpdateBundle, or the window check refused.
                        result = result with { Message = blocked is null
                            ? $"OblaLin Pro {result.Available.Release.Version} venter til næste cyklus eller godkendelse"
                            : $"OblaLin Pro {result.Available.Release.Version} venter: {blocked}" };
                    }
            }

            // Rows for non-"update" results, and for "update" results in Automatic mode, are saved
            // here.
            await repository.SaveUpdateStatusAsync(row, cancellationToken).ConfigureAwait(false);
            return row;
        }

        // Den gemte regelpakke foruden den indbyggede: en ikke-nyere pakke
        // bruges ikke, og en fejl ved indlæsningen udelukker brug af den.
        public static RuleKnowledge LoadKnowledge(UpdateOptions settings, ILogger logger)
        {
            ArgumentNullException.ThrowIfNull(settings);
            var knowledge = RuleKnowledge.Embedded();
            try
            {
                var rulePack = new RulePackStore(settings.Directories).Load(settings.Keys);
                // A null pack means nothing is stored. An equal or older version is ignored, so
                // the embedded pack stays current.
                if (rulePack is not null && rulePack.Version > knowledge.Current.Version)
                {
                    knowledge.Replace(rulePack);
                }
            }
            catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException)
            {
                LogStoredPackRejected(logger, ex.Message);
            }
            return knowledge;
        }

        /// <summary>
        /// These partial methods are bound to their message templates by the LoggerMessage
        /// attribute from Microsoft.Extensions.Logging.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Regelpakke {Version} indlæst (før {Previous}).")]
        private static partial void LogRulePackLoaded(ILogger logger, Version version, Version previous);

        [LoggerMessage(Level = LogLevel.Information, Message = "OblaLin Pro {Available} er tilgængelig (installeret: {Installed}, tilstand: {Mode}).")]
        private static partial void LogReleaseAvailable(ILogger logger, string available, AppVersion installed, AppUpdateMode mode);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Opdateringstjek fejlede: {Message}")]
        private static partial void LogCheckError(ILogger logger, string message);

        [LoggerMessage(Level = LogLevel.Error, Message = "Opdateringstjek fejlede uventet.")]
        private static partial void LogCheckFailed(ILogger logger, Exception exception);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Den gemte regelpakke bruges ikke: {Message}. Den indbyggede bruges i stedet.")]
        private static partial void LogStoredPackRejected(ILogger logger, string message);
    }
}
