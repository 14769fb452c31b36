using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Pacs.JobArgs;
using Melteria.Pacs.Pacs;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Timing;

namespace Melteria.Pacs.Workers;

/// <summary>
/// Asynchronous worker that prepares a study archive without holding a
/// request thread on the wait.
///
/// <para>
/// Each run advances one state of <see cref="StudyDownloadCacheItem"/> and,
/// unless the archive is ready, re-queues <b>itself</b>:
/// </para>
/// <list type="number">
/// <item><description><see cref="StudyDownloadStatus.Queued"/> &#8594;
/// ask the DICOM engine to archive and receive its job id.</description></item>
/// <item><description><see cref="StudyDownloadStatus.Building"/> &#8594;
/// poll that job until the engine has produced the ZIP.</description></item>
/// <item><description><see cref="StudyDownloadStatus.Spooling"/> &#8594;
/// pull the finished ZIP into the local spool.</description></item>
/// </list>
///
/// <para>
/// Every state change is written to the distributed cache, so the API host,
/// this worker and any other replica agree on progress and the caller's
/// polling works wherever it lands.
/// </para>
///
/// <para>
/// <see cref="AsyncBackgroundJob{TArgs}.ExecuteAsync"/> runs the host's
/// current tenant; we pin the tenant captured at submission so the cache key
/// encodes the same value the API host used to read it.
/// </para>
/// </summary>
public class PrepareStudyDownloadJob
    : AsyncBackgroundJob<StudyDownloadJobArgs>, ITransientDependency
{
    /// <summary>
    /// Upper bound on archives mid-transfer when the setting is missing, unparsable or not
    /// positive.
    /// </summary>
    private const int DefaultConcurrency = 3;
    /// <summary>
    /// Marks an in-flight transfer; the count of files with this suffix is the transfer slot count.
    /// </summary>
    private const string PartialSuffix = ".part";

    /// <summary>
    /// Delay between engine polls while the build runs.
    /// </summary>
    private static readonly TimeSpan PollDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Longer back-off when every transfer slot is taken.
    /// </summary>
    private static readonly TimeSpan BusyDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Measured from StartedAt; a build older than this is failed instead of polled again.
    /// </summary>
    private static readonly TimeSpan BuildTimeout = TimeSpan.FromHours(2);
    /// <summary>
    /// Passed to the copy call as its idle limit for the transfer.
    /// </summary>
    private static readonly TimeSpan TransferIdleTimeout = TimeSpan.FromMinutes(2);

    private readonly ICurrentTenant _currentTenant;
    private readonly IDistributedCache<StudyDownloadCacheItem> _cache;
    private readonly IStudyArchiveJobClient _jobClient;
    private readonly IStudyDownloadSpoolSweeper _sweeper;
    private readonly IBackgroundJobManager _backgroundJobManager;
    private readonly ISettingProvider _settingProvider;
    private readonly IClock _clock;
    private readonly ILogger<PrepareStudyDownloadJob> _logger;

    public PrepareStudyDownloadJob(
        ICurrentTenant currentTenant,
        IDistributedCache<StudyDownloadCacheItem> cache,
        IStudyArchiveJobClient jobClient,
        IStudyDownloadSpoolSweeper sweeper,
        IBackgroundJobManager backgroundJobManager,
        ISettingProvider settingProvider,
        IClock clock,
        ILogger<PrepareStudyDownloadJob> logger)
    {
        _currentTenant = currentTenant;
        _cache = cache;
        _jobClient = jobClient;
        _sweeper = sweeper;
        _backgroundJobManager = backgroundJobManager;
        _settingProvider = settingProvider;
        _clock = clock;
        _logger = logger;
    }

    public override async Task ExecuteAsync(StudyDownloadJobArgs args)
    {
        // The cache key must be read under the tenant captured at submission, not the host's
        // current tenant.
        using (_currentTenant.Change(args.TenantId))
        {
            var item = await LoadAsync(args.RequestId).ConfigureAwait(false);
            // The entry may have expired or been removed; there is nothing left to report progress
            // to.
            if (item == null)
            {
                _logger.LogInformation(
                    "Study download {RequestId} is no longer in the cache", args.RequestId);
                return;
            }

            // A duplicate or late run finds the item settled and must not restart work.
            if (!item.IsInFlight())
            {
                return; // already settled by an earlier run
            }

            try
            {
                // Each run handles exactly one state and re-queues itself; Completed and Failed never
                // reach here.
                switch (item.Status)
                {
                    case StudyDownloadStatus.Queued:
                        await StartBuildAsync(args, item).ConfigureAwait(false);
                        break;

                    case StudyDownloadStatus.Building:
                        await AdvanceBuildAsync(args, item).ConfigureAwait(false);
                        break;

                    case StudyDownloadStatus.Spooling:
                        // An interrupted spool restarts from zero; the partial
                        // file is never mistaken for a complete one.
                        await SpoolAsync(args, item).ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to prepare study download {RequestId}", args.RequestId);
                // FailAsync reloads the entry, so a failure is recorded even if the in-memory item
                // is stale.
                await FailAsync(args.RequestId, ex.Message).ConfigureAwait(false);
            }
        }
    }

    private async Task StartBuildAsync(StudyDownloadJobArgs args, StudyDownloadCacheItem item)
    {
        // Runs before starting a new build; its failure is swallowed inside and cannot stop the
        // build.
        await SweepQuietlyAsync().ConfigureAwait(false);

        var jobId = await _jobClient
            .StartArchiveJobAsync(item.DicomStudyId, item.Type)
            .ConfigureAwait(false);

        // The engine job id must be saved before re-queueing, since the next run polls by it.
        item.EngineJobId = jobId;
        item.Status = StudyDownloadStatus.Building;
        // Start of the build timeout window.
        item.StartedAt = _clock.Now;
        await SaveAsync(item).ConfigureAwait(false);

        await RequeueAsync(args, PollDelay).ConfigureAwait(false);
    }

    private async Task AdvanceBuildAsync(StudyDownloadJobArgs args, StudyDownloadCacheItem item)
    {
        // Without the job id there is nothing to poll, so waiting could never end.
        if (string.IsNullOrWhiteSpace(item.EngineJobId))
        {
            await FailAsync(args.RequestId, "The archive job id was lost.").ConfigureAwait(false);
            return;
        }

        // If StartedAt is null the timeout is never applied.
        if (item.StartedAt.HasValue && _clock.Now > item.StartedAt.Value.Add(BuildTimeout))
        {
            await FailAsync(args.RequestId,
                "The DICOM engine did not finish building the archive in time.").ConfigureAwait(false);
            return;
        }

        var state = await _jobClient.GetJobStateAsync(item.EngineJobId).ConfigureAwait(false);
        if (state.IsFailure)
        {
            await FailAsync(args.RequestId,
                state.ErrorDescription ?? "The DICOM engine failed to build the archive.").ConfigureAwait(false);
            return;
        }

        // Neither failed nor succeeded means still building: record progress and poll again.
        if (!state.IsSuccess)
        {
            item.Progress = state.Progress;
            // A zero or negative size is treated as unknown and does not overwrite an earlier
            // value.
            if (state.ArchiveSizeBytes > 0) item.SizeBytes = state.ArchiveSizeBytes;
            await SaveAsync(item).ConfigureAwait(false);
            await RequeueAsync(args, PollDelay).ConfigureAwait(false);
            return;
        }

        // Spooling starts in this same run once the build has succeeded.
        await SpoolAsync(args, item).ConfigureAwait(false);
    }

    private async Task SpoolAsync(StudyDownloadJobArgs args, StudyDownloadCacheItem item)
    {
        // Bound how many archives are mid-transfer at once. The slot is the
        // partial spool file, so the count is derived from the spool itself
        // rather than held in a counter.
        var concurrency = await ResolveConcurrencyAsync().ConfigureAwait(false);
        // All slots busy: wait and retry later instead of failing.
        if (CountPartialSpools() >= concurrency)
        {
            await RequeueAsync(args, BusyDelay).ConfigureAwait(false);
            return;
        }

        // Saving Spooling first means an interrupted run resumes at SpoolAsync, not at another
        // build.
        item.Status = StudyDownloadStatus.Spooling;
        item.Progress = 100;
        await SaveAsync(item).ConfigureAwait(false);

        var spoolPath = StudyDownloadRetention.SpoolPathFor(item.RequestId);
        var partialPath = spoolPath + PartialSuffix;

        // The spool directory may not exist yet on a fresh host.
        Directory.CreateDirectory(StudyDownloadRetention.SpoolDirectory);

        try
        {
            var size = await _jobClient
                .CopyJobArchiveToAsync(item.EngineJobId!, partialPath, TransferIdleTimeout)
                .ConfigureAwait(false);

            // Publish only the complete file, so a concurrent delivery or the
            // spool sweeper never sees an unfinished archive.
            File.Move(partialPath, spoolPath, overwrite: true);

            item.Status = StudyDownloadStatus.Completed;
            item.SpoolPath = spoolPath;
            item.SizeBytes = size;
            await SaveAsync(item).ConfigureAwait(false);
        }
        catch
        {
            // Removing the partial file also frees the transfer slot it held.
            TryDelete(partialPath);
            // Rethrown so ExecuteAsync records the failure.
            throw;
        }
    }

    /// <summary>
    /// Counts spooled archives whose transfer is still in flight.
    /// </summary>
    private static int CountPartialSpools()
    {
        var directory = StudyDownloadRetention.SpoolDirectory;
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        // Only partial files count; finished archives hold no slot.
        return Directory.EnumerateFiles(directory, "*" + PartialSuffix).Count();
    }

    /// <summary>
    /// Hands the work back to the queue with a delay, so that waiting between
    /// polls never holds a thread.
    /// </summary>
    private async Task RequeueAsync(StudyDownloadJobArgs args, TimeSpan delay)
    {
        await _backgroundJobManager.EnqueueAsync(args, delay: delay).ConfigureAwait(false);
    }

    /// <summary>
    /// Releases idle completed DicomEngine entries before the next build.
    ///
    /// A sweep failure is swallowed so losing it can never fail the build it
    /// was protecting; the next build runs another.
    /// </summary>
    private async Task SweepQuietlyAsync()
    {
        try
        {
            await _sweeper.SweepAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Spool sweep failed; continuing with the download");
        }
    }

    private async Task<int> ResolveConcurrencyAsync()
    {
        var raw = await _settingProvider
            .GetOrNullAsync("Pacs.AsyncStudyDownloadConcurrency")
            .ConfigureAwait(false);

        // Example: "5" gives 5; "0", "-2", "abc" or null give 3.
        return int.TryParse(raw, out var concurrency) && concurrency > 0
            ? concurrency
            : DefaultConcurrency;
    }

    private Task<StudyDownloadCacheItem?> LoadAsync(Guid requestId) =>
        _cache.GetAsync(StudyDownloadCacheItem.KeyFor(requestId));

    private Task SaveAsync(StudyDownloadCacheItem item) =>
        _cache.SetAsync(
            StudyDownloadCacheItem.KeyFor(item.RequestId),
            item,
            StudyDownloadAppService.EntryOptions());

    /// <summary>
    /// Reloads rather than using the caller's item so the latest cached state is the one marked
    /// failed.
    /// </summary>
    private async Task FailAsync(Guid requestId, string reason)
    {
        var item = await LoadAsync(requestId).ConfigureAwait(false);
        // An entry already gone has nobody to inform.
        if (item == null)
        {
            return;
        }

        item.Status = StudyDownloadStatus.Failed;
        item.FailureReason = reason;
        await SaveAsync(item).ConfigureAwait(false);
    }

    /// <summary>
    /// Cleanup must never mask the original exception, so its own failure is only logged.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove the partial spool {Path}", path);
        }
    }
}
