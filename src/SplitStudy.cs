/*
 * Moves selected Orthanc series out of a study with one Orthanc split call per assignment. Each
 * split either becomes a new study through CreateSplitStudyAsync or is handed to an existing
 * workitem. All repository changes run in a new unit of work. Handle loads the source and splits
 * each assignment in turn. It then recounts the source's remaining instances to set its image
 * count, marks it as a multi-region split, logs, and completes the unit. A bad split response or
 * any exception rolls the unit back and returns a failed Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Mediator;
using Melteria.Pacs.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Refit;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;
using Volo.Abp.Users;
using Volo.Abp.Uow;

namespace Melteria.Pacs
{
    /// <summary>
    /// Splits chosen Orthanc series of a study into one or more new studies. Parts
    /// assigned to an existing workitem are re-homed onto that workitem instead.
    /// </summary>
    public partial class SplitStudy : ICommandHandler<SplitStudyCommand, Result>
    {
        private readonly IRepository<Study, Guid> _repository;
        private readonly IEntityCache<Branch, Guid> _branchCache;
        private readonly IOrthancClient _orthancClient;
        private readonly IMediator _mediator;
        private readonly ICurrentUser _currentUser;
        private readonly IClock _clock;
        private readonly IStringLocalizer<PacsResource> _localizer;
        private readonly IUnitOfWorkManager _uowManager;
        private readonly ILogger<SplitStudy> _logger;

        public SplitStudy(
            IRepository<Study, Guid> repository,
            IEntityCache<Branch, Guid> branchCache,
            IOrthancClient orthancClient,
            IMediator mediator,
            ICurrentUser currentUser,
            IClock clock,
            IStringLocalizer<PacsResource> localizer,
            IUnitOfWorkManager uowManager,
            ILogger<SplitStudy> logger)
        {
            _repository = repository;
            _branchCache = branchCache;
            _orthancClient = orthancClient;
            _mediator = mediator;
            _currentUser = currentUser;
            _clock = clock;
            _localizer = localizer;
            _uowManager = uowManager;
            _logger = logger;
        }

        public async ValueTask<Result> Handle(SplitStudyCommand command, CancellationToken cancellationToken)
        {
            // Assignments with null or empty series lists are dropped first. A command whose
            // assignments are all empty, or whose list is null, fails with SplitNoSelection.
            var assignments = command.Assignments
                ?.Where(a => a.OrthancSeriesIds != null && a.OrthancSeriesIds.Count > 0)
                .ToList();
            if (assignments == null || assignments.Count == 0)
                return Result.Fail(_localizer["Study:SplitNoSelection"]);

            // With requiresNew, this handler gets its own unit of work apart from any caller's, so
            // its rollback and complete cover only the changes made here.
            using var uow = _uowManager.Begin(requiresNew: true);
            try
            {
                var source = await _repository.FindAsync(command.SourceStudyId, true, cancellationToken);
                if (source == null)
                    return Result.Fail("study not found");
                // Without a DICOM study id there is no Orthanc study to split.
                if (string.IsNullOrWhiteSpace(source.DicomStudyId))
                    return Result.Fail("study has no DICOM data");

                var branchName = await ResolveBranchNameAsync(source.BranchId);

                foreach (var assignment in assignments)
                {
                    // KeepSource false asks Orthanc to remove the chosen series from the source
                    // study, which is why the source's remaining instances are counted after the
                    // loop. The empty Replace map leaves the copied tags unchanged.
                    var split = await _orthancClient.SplitStudyAsync(source.DicomStudyId, new OrthancSplitRequest
                    {
                        Series = assignment.OrthancSeriesIds,
                        KeepSource = false,
                        Replace = new Dictionary<string, string>()
                    });

                    // A null response or blank ID gives no new study to link. The unit is rolled
                    // back, which also undoes repository changes made for earlier assignments in
                    // this loop.
                    if (split == null || string.IsNullOrWhiteSpace(split.ID))
                    {
                        await _uowManager.Current.RollbackAsync(cancellationToken);
                        return Result.Fail(_localizer["MergeStudies:ErrorMergingStudies"]);
                    }

                    // The image count is the number of instances in the new Orthanc study, and a
                    // null list counts as 0.
                    var instances = await _orthancClient.GetChildInstancesAsync(split.ID);
                    var imageCount = instances?.Count ?? 0;

                    if (assignment.TargetWorkitemStudyId.HasValue)
                    {
                        // The source's Code is passed for the target's log text, falling back to
                        // AccessionNumber and then to an empty string.
                        await ReassignToWorkitemAsync(
                            assignment.TargetWorkitemStudyId.Value,
                            split.ID,
                            imageCount,
                            source.Code ?? source.AccessionNumber ?? string.Empty,
                            branchName,
                            cancellationToken);
                    }
                    else
                    {
                        await CreateSplitStudyAsync(source, split.ID, imageCount, assignment.Region, cancellationToken);
                    }
                }

                long remainingImages;
                try
                {
                    // If every series was split out, the source may no longer exist in Orthanc. A
                    // 404 is therefore read as zero remaining images, while other API errors reach
                    // the outer catch and roll back.
                    var remainingInstances = await _orthancClient.GetChildInstancesAsync(source.DicomStudyId);
                    remainingImages = remainingInstances?.Count ?? 0;
                }
                catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    remainingImages = 0;
                }

                source.SetImageCount(remainingImages);
                source.MarkMultiRegionSplit();
                // The logged count is the number of non-empty assignments. Three regions give "(3
                // region(s))".
                source.AddLog(BuildLog(
                    source,
                    StudyActionType.UpdatedImageCount,
                    $"Split into separate studies/workitems ({assignments.Count} region(s))",
                    branchName));

                // The source update and the target and new-study changes are committed together by
                // CompleteAsync.
                await _repository.UpdateAsync(source, cancellationToken: cancellationToken);
                await uow.CompleteAsync(cancellationToken);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                // Any exception lands here, including the InvalidOperationException for a missing
                // target workitem. It is logged, and the unit is rolled back.
                _logger.LogError(ex, "Error splitting study {StudyId}", command.SourceStudyId);
                await _uowManager.Current.RollbackAsync(cancellationToken);
                return Result.Fail(_localizer["MergeStudies:ErrorMergingStudies"]);
            }
        }

        /// <summary>
        /// Points an existing workitem at the newly split DICOM study and sets its image count and
        /// last-received time. It also turns the workitem from a worklist item into a study ready
        /// for delivery and logs where the images came from. A missing workitem throws, and
        /// Handle's catch turns that into a rollback.
        /// </summary>
        private async Task ReassignToWorkitemAsync(
            Guid targetStudyId,
            string newDicomStudyId,
            long imageCount,
            string sourceCode,
            string branchName,
            CancellationToken cancellationToken)
        {
            var target = await _repository.FindAsync(targetStudyId, true, cancellationToken);
            if (target == null)
                throw new InvalidOperationException($"split target workitem {targetStudyId} not found");

            target.DicomStudyId = newDicomStudyId;
            target.SetImageCount(imageCount);
            target.IsWorkListItem = false;
            target.ReadyForDelivery = true;
            target.SetLastReceived(_clock.Now);
            target.AddLog(BuildLog(target, StudyActionType.UpdatedImageCount,
                "Received split-out images from study " + sourceCode, branchName));

            await _repository.UpdateAsync(target, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// The branch name is used only in log entries, so a cache failure or a missing branch
        /// gives an empty name instead of failing the split.
        /// </summary>
        private async Task<string> ResolveBranchNameAsync(Guid branchId)
        {
            try
            {
                var branch = await _branchCache.GetAsync(branchId);
                return branch?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Log entries are stamped with _clock.Now and the current user. The user name falls back
        /// to "System" when none is set.
        /// </summary>
        private StudyLog BuildLog(Study study, StudyActionType action, string description, string branchName)
        {
            return StudyLog.Create(
                study.Id,
                _currentUser.Id,
                _currentUser.UserName ?? "System",
                (_currentUser.Name + " " + _currentUser.SurName).Trim(),
                action,
                description,
                _clock.Now,
                branchName,
                study.Priority,
                study.StudyStatus);
        }
    }
}
