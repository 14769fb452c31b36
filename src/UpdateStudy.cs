/*
 * Applies a partial update to a study found by its DICOM study id, where a null field in the
 * command keeps the stored value. It resolves the branch to report, writes the fields through the
 * study's setters, optionally clears the assigned user, and appends an update log entry. It then
 * saves, publishes a StudyUpdatedEvent and returns the study mapped to a DTO with that branch.
 * GetAsync throws when the study or branch is missing, and both lookups run before any field is
 * changed.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.Json.Serialization;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Settings;
using Volo.Abp.Users;

namespace Melteria.Pacs;

public class UpdateStudy(IRepository<Study, Guid> Repository, IRepository<Branch, Guid> BranchRepository, ILocalEventBus LocalEventBus, ICurrentUser CurrentUser,
    ISettingProvider SettingProvider) : ICommandHandler<UpdateStudyDto, Result<StudyDto>>
{
    public async ValueTask<Result<StudyDto>> Handle(UpdateStudyDto command, CancellationToken cancellationToken)
    {
        var entity = await Repository.GetAsync(x => x.DicomStudyId == command.DicomStudyId, true, cancellationToken).ConfigureAwait(false);
        // The branch is loaded before any setter runs: the requested branch when one is given,
        // otherwise the study's current one; its name goes into the log and the DTO.
        var branch = command.Branch != null ? await BranchRepository.GetAsync(x => x.Id == command.Branch.Value, true, cancellationToken).ConfigureAwait(false) : await BranchRepository.GetAsync(x => x.Id == entity.BranchId, true, cancellationToken).ConfigureAwait(false);

        // Null means keep the stored value, so this command cannot clear a field; for example, a
        // null StudyDate leaves the old date in place.
        entity.StudyDate = command.StudyDate ?? entity.StudyDate;
        entity.StudyId = command.StudyId ?? entity.StudyId;
        entity.IsWorkListItem = command.IsWorkListItem ?? entity.IsWorkListItem;
        entity.ReadyForDelivery = command.ReadyForDelivery ?? entity.ReadyForDelivery;
        entity.SetBranch(command.Branch ?? entity.BranchId);
        entity.SetImageCount(command.ImagesCount ?? entity.ImagesCount);
        entity.SetPaymentStatus(command.PaymentStatus ?? entity.PaymentStatus, CurrentUser.Id);
        // ExamRoom, and PatientTitle below, are always passed through unchanged because the
        // command carries no value for them.
        entity.SetModalityInfo(command.Modality ?? entity.Modality, command.MachineAeTitle ?? entity.MachineAeTitle, entity.ExamRoom);
        entity.SetPatientInfo(
            command.PatientId ?? entity.PatientId,
            command.PatientName ?? entity.PatientName,
            command.SecondaryLanguagePatientName ?? entity.SecondaryLanguagePatientName,
            command.PatientSex ?? entity.PatientSex,
            command.PatientMobile ?? entity.PatientMobile,
            command.PatientAge ?? entity.PatientAge,
            command.PatientEmail ?? entity.PatientEmail,
            command.PatientIdentityNumber ?? entity.PatientIdentityNumber,
            entity.PatientTitle);
        entity.SetStudyMeta(
            command.Code ?? entity.Code,
            command.Institution ?? entity.Institution,
            command.Comment ?? entity.Comment,
            command.AccessionNumber ?? entity.AccessionNumber,
            command.ReferringPhysician ?? entity.ReferringPhysician,
            command.StudyDescription ?? entity.StudyDescription,
            command.InsuranceCompanyName ?? entity.InsuranceCompanyName);
        entity.UpdatePriority(command.Priority ?? entity.Priority);
        entity.UpdateSendToPortal(command.SendToPortal ?? entity.SendToPortal, command.SendDicomToPortal ?? entity.SendDicomToPortal);

        // Handle assigned user removal
        if (command.RemoveAssignedUser)
        {
            // This needs an authenticated user, since Id.Value throws when the current user id is
            // null.
            entity.RemoveAssignedUser(true, true, true, CurrentUser.Id.Value);
        }

        // Trim drops the stray space when a name part is missing, so Name 'Ana' with no surname
        // gives 'Ana'; priority and status are read after the updates above.
        entity.AddLog(StudyLog.Create(entity.Id, CurrentUser.Id, CurrentUser.UserName, $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(), StudyActionType.UpdateStudy, string.Empty, DateTime.UtcNow, branch.Name, entity.Priority, entity.StudyStatus));
        await Repository.UpdateAsync(entity, false, cancellationToken).ConfigureAwait(false);

        // The event is published only after UpdateAsync returns, and it carries the study id and
        // tenant id.
        await LocalEventBus.PublishAsync(new StudyUpdatedEvent(entity.Id, entity.TenantId)).ConfigureAwait(false);

        var studyDto = await entity.ToStudyDto(branch, SettingProvider).ConfigureAwait(false);

        return studyDto;
    }
}
