/*
 * Flags a study as multi-region, adds a system log entry and notifies subscribers. The study is
 * loaded first, and an already-flagged study ends the call with success and no changes. Otherwise
 * the flag is applied and a log entry is built, using the branch name from the cache when it can
 * be read. The study is then saved once, and the notification is sent only after the update, as a
 * best-effort step.
 */
using FluentResults;
using Mediator;
using Microsoft.Extensions.Logging;
using Melteria.Pacs;
using Melteria.Pacs.Domain;
using Volo.Abp.Domain.Entities.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;

namespace Melteria.Pacs;

/// <summary>
/// Persists the multi-region flag on a study when progression across multiple anatomical
/// regions has been detected in a single study. Flips the study's MultiRegionStatus,
/// records a study log entry and notifies the study's subscribers.
/// </summary>
public class FlagStudyMultiRegionHandler : ICommandHandler<FlagStudyMultiRegion, Result>
{
    private readonly IRepository<Study, Guid> _repository;
    private readonly IEntityCache<Branch, Guid> _branchCache;
    private readonly IStudySubscriptionNotifier _notifier;
    private readonly IClock _clock;
    private readonly ILogger<FlagStudyMultiRegionHandler> _logger;

    public FlagStudyMultiRegionHandler(IRepository<Study, Guid> repository, IEntityCache<Branch, Guid> branchCache, IStudySubscriptionNotifier notifier, IClock clock, ILogger<FlagStudyMultiRegionHandler> logger)
    {
        _repository = repository;
        _branchCache = branchCache;
        _notifier = notifier;
        _clock = clock;
        _logger = logger;
    }

    public async ValueTask<Result> Handle(FlagStudyMultiRegion command, CancellationToken cancellationToken)
    {
        var study = await _repository.FindAsync(command.StudyId, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (study is null)
        {
            return Result.Fail("study not found");
        }

        // Any status other than None counts as already handled. This makes repeated commands
        // idempotent: they add no duplicate log entries and send no duplicate notifications.
        if (study.MultiRegionStatus != MultiRegionStatusEnum.None)
        {
            return Result.Ok();
        }

        // The regions are joined with bare commas, so ["Chest", "Abdomen"] becomes
        // "Chest,Abdomen". The same string is used in the log text and in the notification.
        var regions = string.Join(",", command.Regions);
        study.FlagMultiRegion(command.Regions, _clock.Now);

        // The branch name only decorates the log entry. Any failure reading the cache is
        // swallowed, so flagging still proceeds with an empty name.
        var branchName = string.Empty;
        try
        {
            var branch = await _branchCache.GetAsync(study.BranchId).ConfigureAwait(false);
            branchName = branch?.Name ?? string.Empty;
        }
        catch
        {
            // Branch cache lookup failed; keep empty name
        }

        // The log entry captures the study's priority and status as they are after the flag has
        // been applied.
        study.AddLog(StudyLog.Create(
            study.Id,
            null,
            "System",
            "System",
            StudyActionType.MultiRegionDetected,
            $"Detected multiple body regions: {regions}",
            _clock.Now,
            branchName,
            study.Priority,
            study.StudyStatus));
        // The flag and the log entry are persisted in this single update before anyone is
        // notified.
        await _repository.UpdateAsync(study, cancellationToken: cancellationToken).ConfigureAwait(false);

        // Best-effort notification; failures don't fail the flag itself.
        try
        {
            // If the notification fails, the failure is logged as a warning and the handler still
            // returns Ok. The saved flag is not rolled back.
            await _notifier.NotifyMultiRegionDetectedAsync(study.Id, regions).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to notify multi-region detection for study {StudyId}", study.Id);
        }

        return Result.Ok();
    }
}
