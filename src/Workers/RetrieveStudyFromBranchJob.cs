/*
 * Processes one study retrieval request per run. It loads the request under the captured tenant
 * and in a fresh unit of work, then calls PullAsync and tells the requesting user the study
 * arrived. If anything throws, the request is marked failed with a truncated reason, saved, and a
 * failure notice is sent instead. The unit of work is completed in both cases.
 */
using System;
using System.Threading.Tasks;
using Melteria.Pacs.JobArgs;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Melteria.Pacs.Workers;

/// <summary>
/// Resolves a <see cref="StudyRetrievalRequest"/> when its branch answers.
/// </summary>
/// <remarks>
/// The central archive pulls the study from the branch and the subscribers
/// are notified once the pull has finished. Execution is tenant-pinned because
/// the request row is tenant-filtered.
/// </remarks>
public partial class RetrieveStudyFromBranchJob : AsyncBackgroundJob<StudyRetrievalJobArgs>, ITransientDependency
{
    /// <summary>
    /// How often to record progress while instances stream through.
    /// </summary>
    private const int ProgressSaveEvery = 10;

    private readonly ICurrentTenant _currentTenant;
    private readonly IRepository<StudyRetrievalRequest, Guid> _requestRepository;
    private readonly IRepository<Branch, Guid> _branchRepository;
    private readonly IBranchOrthancClientFactory _branchClientFactory;
    private readonly IStudySubscriptionNotifier _notifier;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<RetrieveStudyFromBranchJob> _logger;

    public RetrieveStudyFromBranchJob(
        ICurrentTenant currentTenant,
        IRepository<StudyRetrievalRequest, Guid> requestRepository,
        IRepository<Branch, Guid> branchRepository,
        IBranchOrthancClientFactory branchClientFactory,
        IStudySubscriptionNotifier notifier,
        IUnitOfWorkManager unitOfWorkManager,
        IServiceProvider serviceProvider,
        ILogger<RetrieveStudyFromBranchJob> logger)
    {
        _currentTenant = currentTenant;
        _requestRepository = requestRepository;
        _branchRepository = branchRepository;
        _branchClientFactory = branchClientFactory;
        _notifier = notifier;
        _unitOfWorkManager = unitOfWorkManager;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public override async Task ExecuteAsync(StudyRetrievalJobArgs args)
    {
        // Both scopes end when the block exits, which restores the previous tenant. Passing
        // requiresNew gives this run its own unit of work instead of joining one that is already
        // open.
        using (_currentTenant.Change(args.TenantId))
        using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
        {
            var request = await _requestRepository.FindAsync(args.RequestId);
            if (request == null)
            {
                _logger.LogWarning(
                    "Study retrieval request {RequestId} no longer exists; nothing to do", args.RequestId);
                // Returning here skips CompleteAsync, but nothing has been changed yet, so there
                // is nothing to commit.
                return;
            }

            try
            {
                await PullAsync(request, uow).ConfigureAwait(false);
                // Subscribers hear of success only after PullAsync returns. If this call throws,
                // the catch below still marks the request failed.
                await _notifier.NotifyStudyRetrievedAsync(request.StudyId, request.RequestedByUserId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Retrieval of study {StudyId} from branch {BranchId} failed", request.StudyId, request.BranchId);

                // The failure time is recorded in UTC. A 1500-character exception message is
                // stored as its first 1024 characters.
                request.MarkFailed(Truncate(ex.Message), DateTime.UtcNow);
                await _requestRepository.UpdateAsync(request);
                // Flushes the Failed state inside the unit of work before the failure notice goes
                // out. The commit still happens at CompleteAsync.
                await uow.SaveChangesAsync().ConfigureAwait(false);

                await _notifier.NotifyStudyRetrievalFailedAsync(
                    request.StudyId, request.RequestedByUserId, request.FailureReason);
            }

            // Reached after success or after a handled failure. An exception thrown inside the
            // catch propagates and skips this commit.
            await uow.CompleteAsync();
        }
    }

    /// <summary>
    /// Null or empty messages, and messages of at most 1024 characters, come back unchanged.
    /// </summary>
    private static string Truncate(string message) =>
        !string.IsNullOrEmpty(message) && message.Length > 1024 ? message[..1024] : message;
}
