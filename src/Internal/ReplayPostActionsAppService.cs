/*
 * Replays the post-actions of an externally captured change to a study. Inside the tenant given in
 * the DTO, it loads the study and publishes a StudyStatusUpdatedDistributedEventEto built from the
 * study and the DTO. For a newly created or verified report on a deliverable study, it also
 * enqueues a delayed patient-portal send job. A missing study is logged and rethrown as
 * EntityNotFoundException, so nothing is published for it.
 */
using System;
using System.Threading.Tasks;
using Melteria.DistributedEventArgs;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Pacs.JobArgs;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace Melteria.Pacs.Internal;

/// <summary>
/// Applies external-capture side effects for a study.
///
/// Tenant context is switched via
/// <see cref="ICurrentTenant.Change"/> for the lifetime of the call
/// so publishes + background-job enqueues are tenant-scoped.
/// </summary>
public class ReplayPostActionsAppService(
    IRepository<Study, Guid> studyRepository,
    IDistributedEventBus distributedEventBus,
    IBackgroundJobManager backgroundJobManager,
    ISettingProvider settingProvider,
    ICurrentTenant currentTenant,
    ILogger<ReplayPostActionsAppService> logger)
    : PacsAppService, IReplayPostActionsAppService
{
    public async Task ApplyAsync(ReplayPostActionsDto dto)
    {
        // Both checks run before the tenant switch, so invalid input fails without touching the
        // repository.
        if (dto == null) throw new ArgumentNullException(nameof(dto));
        if (dto.StudyId == Guid.Empty)
            throw new ArgumentException("StudyId is required", nameof(dto));

        // Change returns a scope that restores the previous tenant when it is disposed at the end
        // of this using block; the lookup, the publish and the enqueue all run inside it.
        using (currentTenant.Change(dto.TenantId))
        {
            var study = await studyRepository
                .FindAsync(dto.StudyId, includeDetails: false)
                .ConfigureAwait(false);
            if (study == null)
            {
                logger.LogWarning(
                    "Replay post-actions: study {StudyId} not found on this instance",
                    dto.StudyId);
                throw new Volo.Abp.Domain.Entities.EntityNotFoundException(
                    typeof(Study), dto.StudyId);
            }

            // The captured user from the DTO is sent as CurrentUser, and a null StudyUid is sent
            // as an empty string. The three reporter ids are null when StudyReadOnlyMetaData is
            // null.
            var args = new StudyStatusUpdatedDistributedEventEto
            {
                TenantId = dto.TenantId,
                CurrentUser = new CurrentUserEto
                {
                    Id = dto.CapturedByUserId,
                    UserName = dto.CapturedByUserName
                },
                DicomStudyId = study.DicomStudyId,
                DicomPatientId = study.DicomPatientId,
                StudyUid = study.StudyUid ?? string.Empty,
                AccessionNumber = study.AccessionNumber,
                StudyStatus = dto.NewStatus,
                ReportFilePath = dto.ReportFilePath,
                ReportReporterId = study.StudyReadOnlyMetaData?.ReportReporter,
                ReportVerifierId = study.StudyReadOnlyMetaData?.ReportVerifier,
                ReportReVerifierId = study.StudyReadOnlyMetaData?.ReportReVerifier
            };
            // With onUnitOfWorkComplete and useOutbox set, the event is stored in the outbox and
            // sent once the surrounding unit of work completes, not at this call.
            await distributedEventBus
                .PublishAsync(args, onUnitOfWorkComplete: true, useOutbox: true)
                .ConfigureAwait(false);

            // Patient Portal scheduling for the signed branch. Skip when
            // the study isn't deliverable or the capture didn't produce a
            // new report.
            if (dto.ChangeKind == BackupChangeKind.Create
                && study.ReadyForDelivery
                && dto.NewStatus is StudyStatus.ReportCreated or StudyStatus.ReportVerified)
            {
                // The setting defaults to 0, which gives no delay. A value of 24 becomes
                // TimeSpan.FromHours(24), so the portal send waits one day.
                var delayHours = await settingProvider
                    .GetAsync<int>(
                        "PatientPortal.DeliverReportsAfterHours",
                        0)
                    .ConfigureAwait(false);

                var portalCommand = new SendDicomToPatientPortalCommand(
                    Id: study.Id,
                    PatientMobile: study.PatientMobile,
                    PatientEmail: study.PatientEmail);
                // The job arguments carry the tenant id explicitly, because the job runs later,
                // outside this call's tenant scope.
                await backgroundJobManager
                    .EnqueueAsync(
                        new SendToPortalJobArgs
                        {
                            TenantId = dto.TenantId,
                            SendToPatientPortalCommand = portalCommand
                        },
                        priority: BackgroundJobPriority.Normal,
                        delay: TimeSpan.FromHours(delayHours))
                    .ConfigureAwait(false);
                logger.LogInformation(
                    "Replay post-actions: enqueued SendToPortalJob for study {StudyId} (delay {Delay}h)",
                    study.Id, delayHours);
            }

            logger.LogInformation(
                "Replay post-actions completed for study {StudyId} status {Status}",
                dto.StudyId, dto.NewStatus);
        }
    }
}
