using System.Text.Json;
using Melteria.Pacs.AiValidation;
using Melteria.Pacs.JobArgs;
using Melteria.Pacs.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Uow;

namespace Melteria.Pacs.Workers
{
    /// <summary>
    /// Grades a generated draft report with the AI validator.
    ///
    /// When validation fails, the study is marked AI-invalid, suspended (if
    /// enabled) and assigned to an action maker (if enabled). A valid report
    /// releases the study for delivery to the patient portal.
    ///
    /// The validator input is the verified report text from the DICOM engine
    /// plus the study details.
    /// </summary>
    public class AiValidationJob : AsyncBackgroundJob<AiValidationJobArgs>, ITransientDependency
    {
        /// <summary>
        /// How recent a prior study has to be for the report to be required
        /// to compare against it.
        /// </summary>
        private static readonly TimeSpan ComparisonWindow = TimeSpan.FromDays(7);

        private readonly ICurrentTenant _currentTenant;
        private readonly IRepository<Study, Guid> _studyRepository;
        private readonly ReportDocxTextReader _reportTextReader;
        private readonly IStudyAppService _studyAppService;
        private readonly AiReportValidatorClient _validatorClient;
        private readonly PriorStudyLocator _priorStudyLocator;
        private readonly ISettingProvider _settingProvider;
        private readonly IBackgroundJobManager _backgroundJobManager;
        private readonly IStudySubscriptionNotifier _notifier;
        private readonly IStringLocalizer<PacsResource> _localizer;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ILogger<AiValidationJob> _logger;

        public AiValidationJob(
            ICurrentTenant currentTenant,
            IRepository<Study, Guid> studyRepository,
            ReportDocxTextReader reportTextReader,
            IStudyAppService studyAppService,
            AiReportValidatorClient validatorClient,
            PriorStudyLocator priorStudyLocator,
            ISettingProvider settingProvider,
            IBackgroundJobManager backgroundJobManager,
            IStudySubscriptionNotifier notifier,
            IStringLocalizer<PacsResource> localizer,
            IUnitOfWorkManager unitOfWorkManager,
            ILogger<AiValidationJob> logger)
        {
            _currentTenant = currentTenant;
            _studyRepository = studyRepository;
            _reportTextReader = reportTextReader;
            _studyAppService = studyAppService;
            _validatorClient = validatorClient;
            _priorStudyLocator = priorStudyLocator;
            _settingProvider = settingProvider;
            _backgroundJobManager = backgroundJobManager;
            _notifier = notifier;
            _localizer = localizer;
            _unitOfWorkManager = unitOfWorkManager;
            _logger = logger;
        }

        /// <summary>
        /// Each outcome ends the unit of work itself: the invalid, released and skipped branches
        /// complete it, while a missing validator verdict returns without completing, so nothing is
        /// saved.
        /// </summary>
        public override async Task ExecuteAsync(AiValidationJobArgs args)
        {
            // The tenant is switched before the unit of work opens so the repository reads and
            // writes run in the job's tenant.
            using (_currentTenant.Change(args.TenantId))
            using (IUnitOfWork uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                Study study = await _studyRepository.GetAsync(args.StudyId).ConfigureAwait(false);
                DateTime now = DateTime.UtcNow;

                // The suspend setting also serves as the "was held" flag for releasing, so with
                // suspension off a valid report only records the verdict.
                bool suspendEnabled = await AiValidationSettings
                    .SuspendReportIfNotValidAsync(_settingProvider)
                    .ConfigureAwait(false);
                bool assignEnabled = await AiValidationSettings
                    .AssignToActionMakerAsync(_settingProvider)
                    .ConfigureAwait(false);

                // The verified report from the DICOM engine is graded. A
                // copied-report banner left in the body fails the draft with
                // a specific reason.
                string reportText = await _reportTextReader
                    .GetVerifiedReportTextAsync(study.DicomStudyId, study.DicomPatientId)
                    .ConfigureAwait(false);
                // An empty or whitespace-only verified report is released with a note instead of
                // being graded.
                if (string.IsNullOrWhiteSpace(reportText))
                {
                    // Nothing verified to grade: release it rather than
                    // stranding the study awaiting review.
                    _logger.LogWarning(
                        "Verified report DOCX unavailable for study {StudyId}; releasing for delivery without AI validation.",
                        study.Id);
                    await ReleaseForDeliveryAsync(
                            study, args, now, suspendEnabled,
                            "AI validation skipped: verified report unavailable")
                        .ConfigureAwait(false);
                    await uow.CompleteAsync().ConfigureAwait(false);
                    return;
                }

                // The banner check runs before the prior-study lookup and the validator call, so a
                // copied report fails without spending a validator request.
                if (SeededReportBanner.IsPresent(reportText))
                {
                    await ApplyInvalidAsync(
                            study, args, now, suspendEnabled, assignEnabled,
                            _localizer["AiValidation:CopiedReportBannerLeftIn"])
                        .ConfigureAwait(false);
                    await uow.CompleteAsync().ConfigureAwait(false);
                    return;
                }

                // Only a prior study of the same kind within the last seven days requires the
                // report to mention a comparison.
                Study? previousStudy = await _priorStudyLocator
                    .FindPreviousAsync(study, sameMachine: true)
                    .ConfigureAwait(false);
                if (previousStudy != null && previousStudy.StudyDate < study.StudyDate - ComparisonWindow)
                {
                    previousStudy = null;
                }

                // The missing-comparison reason names the prior study's code (empty when null) and
                // its date, for example 2024-03-05.
                if (previousStudy != null && !ComparisonMention.IsPresent(reportText))
                {
                    await ApplyInvalidAsync(
                            study, args, now, suspendEnabled, assignEnabled,
                            _localizer["AiValidation:MissingComparison",
                                previousStudy.Code ?? string.Empty,
                                previousStudy.StudyDate.ToString("yyyy-MM-dd")])
                        .ConfigureAwait(false);
                    await uow.CompleteAsync().ConfigureAwait(false);
                    return;
                }

                // The validator gets the study details as JSON next to the report text.
                string studyContextJson = JsonSerializer.Serialize(
                    (await _studyAppService.GetAsync(study.Id).ConfigureAwait(false)).Value);

                AiValidationResult? result = await _validatorClient
                    .ValidateAsync(
                        reportText,
                        studyContextJson)
                    .ConfigureAwait(false);

                // A null result means no verdict, so the uncompleted unit of work drops any
                // changes.
                if (result == null)
                {
                    // No verdict: leave the study as it is.
                    _logger.LogWarning(
                        "AI validator not configured; skipping verdict for study {StudyId}",
                        study.Id);
                    return;
                }

                // The discrepancy advisory is sent independently of the verdict and can accompany
                // either a valid or an invalid result.
                if (result.AiFindingsAdvisory?.Discrepancy == true)
                {
                    // A failed notification must not block the verdict.
                    try
                    {
                        await _notifier
                            .NotifyAiFindingsDiscrepancyAsync(
                                study.Id,
                                result.AiFindingsAdvisory.Message)
                            .ConfigureAwait(false);
                    }
                    catch (Exception notifyEx)
                    {
                        _logger.LogWarning(
                            notifyEx,
                            "Failed to send AI-findings discrepancy notification for study {StudyId}",
                            study.Id);
                    }
                }

                if (result.IsValid)
                {
                    // A suspended study that an earlier pass found invalid is
                    // unsuspended; a study already marked valid is not sent
                    // to the portal again.
                    bool alreadyValid = study.AiValidationStatus == AiValidationStatusEnum.Valid;
                    // Only a study that is both marked invalid and suspended counts as rescued;
                    // its suspension is lifted before the release.
                    bool rescuedFromAiSuspend = study.AiValidationStatus == AiValidationStatusEnum.Invalid
                        && study.Suspended;
                    if (rescuedFromAiSuspend)
                    {
                        study.MarkAsUnSuspended();
                    }
                    // alreadyValid becomes suppressDelivery, so a repeat valid verdict does not
                    // queue a second portal send.
                    await ReleaseForDeliveryAsync(study, args, now, suspendEnabled, null, rescuedFromAiSuspend, alreadyValid)
                        .ConfigureAwait(false);
                }
                else
                {
                    await ApplyInvalidAsync(
                            study, args, now, suspendEnabled, assignEnabled, result.Reason ?? string.Empty)
                        .ConfigureAwait(false);
                }

                await uow.CompleteAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Marks the study AI-invalid, optionally suspends it and assigns it
        /// to an action maker, persists, and notifies.
        /// Shared by every "invalid" outcome (comparison missing, banner left
        /// in, validator verdict).
        /// </summary>
        private async Task ApplyInvalidAsync(
            Study study,
            AiValidationJobArgs args,
            DateTime now,
            bool suspend,
            bool assign,
            string reason)
        {
            // The invalid status is recorded whether or not suspension and assignment are enabled.
            study.MarkAiValidationInvalid(reason, now);

            if (suspend)
            {
                string suspensionComment = string.IsNullOrWhiteSpace(reason)
                    ? "Suspended by AI"
                    : "Suspended by AI: " + reason;
                study.MarkAsSuspended(new SuspendedData { Comment = suspensionComment });
            }

            if (assign)
            {
                // Only the action maker from the job arguments is passed; the second assignee is
                // Guid.Empty.
                study.AssignToFirst(args.ActionMakerUserId, Guid.Empty);
            }

            // Saved before the notification, so a failed notification throws without completing
            // the caller's unit of work.
            await _studyRepository.UpdateAsync(study).ConfigureAwait(false);
            await _notifier
                .NotifyAiInvalidAsync(study.Id, reason, args.ActionMakerUserId)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Releases a held study and, when it is ready for delivery, enqueues
        /// sending it to the patient portal; a study that was not held only
        /// gets the valid AI verdict recorded.
        /// </summary>
        /// <param name="rescuedFromAiSuspend">
        /// True when clearing an earlier AI invalidity (its suspension was
        /// lifted just before this call): the study is released even when
        /// it was not held.
        /// </param>
        /// <param name="suppressDelivery">
        /// True when the study must not be enqueued for the patient portal.
        /// </param>
        private async Task ReleaseForDeliveryAsync(
            Study study,
            AiValidationJobArgs args,
            DateTime now,
            bool wasHeld,
            string? reason,
            bool rescuedFromAiSuspend = false,
            bool suppressDelivery = false)
        {
            // wasHeld comes from the suspend setting, not from the study's own state.
            if (wasHeld || rescuedFromAiSuspend)
            {
                study.ReleaseAfterAiValidation(now, reason);
                await _studyRepository.UpdateAsync(study).ConfigureAwait(false);

                // The portal send is queued as a separate job only when the study reports it is
                // ready, carrying the tenant so that job runs in the same tenant.
                if (study.ReadyForDelivery && !suppressDelivery)
                {
                    SendDicomToPatientPortalCommand command = new(
                        Id: study.Id,
                        PatientMobile: study.PatientMobile,
                        PatientEmail: study.PatientEmail);

                    await _backgroundJobManager.EnqueueAsync(new SendToPortalJobArgs
                    {
                        SendToPatientPortalCommand = command,
                        TenantId = args.TenantId
                    }).ConfigureAwait(false);
                }
            }
            else
            {
                // A study that was never held gets only the verdict recorded and is not queued for
                // the portal.
                study.MarkAiValidationValid(now, reason);
                await _studyRepository.UpdateAsync(study).ConfigureAwait(false);
            }
        }
    }
}
