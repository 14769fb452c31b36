/*
 * Rolls back a study's report status for the current user, logs the rollback and publishes a
 * status-updated distributed event. Studies that are already Viewed or Delivered are refused
 * before anything changes.
 */
using FluentResults;
using Mediator;
using Melteria.DistributedEventArgs;
using Melteria.Pacs.DistributedEventArgs;
using Melteria.Pacs.Localization;
using Melteria.Pacs.Settings;
using Melteria.Shared.Domain.Shared;
using Melteria.Shared.Domain.Shared.Constants;
using Melteria.Shared.SettingDefinitionProviders;
using Melteria.Shared.SettingDefinitionProviders.Pacs;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Security.Encryption;
using Volo.Abp.Settings;
using Volo.Abp.Timing;
using Volo.Abp.Users;


namespace Melteria.Pacs;

public class RollbackReportStatus(
    IRepository<Study, Guid> Repository,
    ICurrentUser CurrentUser,
    IDistributedEventBus DistributedEventBus,
    IRepository<Branch, Guid> BranchRepository,
    IStringLocalizer<PacsResource> Localizer
) : ICommandHandler<RollbackReportStatusCommand, Result>
{
    public async ValueTask<Result> Handle(RollbackReportStatusCommand command, CancellationToken cancellationToken)
    {

        // The second argument asks for details, so the study's related data is loaded for the
        // rollback, the log and the event.
        var study = await Repository.FindAsync(command.StudyId, true, cancellationToken).ConfigureAwait(false);
        if (study == null)
        {
            // This message is a fixed string, unlike the localized failure below.
            return Result.Fail("study not found");
        }

        if (study.StudyStatus == StudyStatus.Viewed || study.StudyStatus == StudyStatus.Delivered)
        {
            return Result.Fail(Localizer["CannotRollbackViewedAndDelivered"]);
        }
        // GetAsync is ABP's throwing lookup: a missing branch raises an exception instead of
        // returning null.
        var branch = await BranchRepository.GetAsync(x => x.Id == study.BranchId, true, cancellationToken).ConfigureAwait(false);
        // Id!.Value throws InvalidOperationException when no user is signed in, so the command
        // needs an authenticated caller.
        study.RollBackReportStatus(CurrentUser.Id!.Value);
        // The log is built after the rollback, so it records the rolled-back status.
        study.AddLog(StudyLog.Create(
            id: study.Id,
            userId: CurrentUser.Id,
            userName: CurrentUser.UserName,
            fullName: (CurrentUser.Name + " " + CurrentUser.SurName)
                            .Trim(),
            actionType: StudyActionType.Rollback,
            action: "Rollback",
            actionTime: DateTime.UtcNow,
            contactName: branch.Name,
            priority: study.Priority,
            studyStatus: study.StudyStatus
        ));
        // The event also carries the status after the rollback. StudyUid falls back to empty, and
        // the report user ids are null when StudyReadOnlyMetaData is absent.
        var studyStatusUpdatedEto = new StudyStatusUpdatedDistributedEventEto
        {
            TenantId = study.TenantId,
            CurrentUser = new CurrentUserEto
            {
                Id = CurrentUser.Id,
                UserName = CurrentUser.UserName
            },
            DicomStudyId = study.DicomStudyId,
            DicomPatientId = study.DicomPatientId,
            StudyUid = study.StudyUid ?? string.Empty,
            AccessionNumber = study.AccessionNumber,
            StudyStatus = study.StudyStatus,
            ReportReporterId = study.StudyReadOnlyMetaData?.ReportReporter,
            ReportVerifierId = study.StudyReadOnlyMetaData?.ReportVerifier,
            ReportReVerifierId = study.StudyReadOnlyMetaData?.ReportReVerifier,
        };
        // The two flags are ABP's onUnitOfWorkComplete and useOutbox, so the event waits for the
        // unit of work to complete and is sent through the outbox.
        await DistributedEventBus.PublishAsync(studyStatusUpdatedEto, true, true).ConfigureAwait(false);

        return Result.Ok();
    }
}
