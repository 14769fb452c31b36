/*
 * Sends each study with one of the given accession numbers to the patient portal as a distributed
 * event, then logs the send on that study. The event carries patient and study data and the branch
 * name. Studies are handled one at a time, each fetching its branch again, and the command returns
 * Ok once every study has been sent.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.EventArgs;
using Melteria.Pacs.JobArgs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Users;

namespace Melteria.Pacs;

/// <summary>
/// Puts each study of the accession numbers on the patient portal, without report or images, so that the portal keeps
/// the patient's file of it; the send is logged on the study.
/// </summary>
public class UpsertSttExtFile(
    IRepository<Study, Guid> studyRepository,
    IRepository<Branch, Guid> branchRepository,
    IDistributedEventBus distributedEventBus,
    ICurrentUser currentUser) : ICommandHandler<UpsertSttExtFileArgs, Result>
{
    public async ValueTask<Result> Handle(UpsertSttExtFileArgs command, CancellationToken cancellationToken)
    {
        // When no study matches, the loop does nothing and the result is still Ok.
        var studies = await studyRepository.GetListAsync(x => command.AccessionNumbers.Contains(x.AccessionNumber), cancellationToken: cancellationToken).ConfigureAwait(false);
        foreach (var study in studies)
        {
            // A missing branch throws and stops the loop; studies already sent stay sent.
            var branch = await branchRepository.GetAsync(study.BranchId, cancellationToken: cancellationToken).ConfigureAwait(false);
            await distributedEventBus.PublishAsync(new SendPatientReportsEto
            {
                StudyId = study.Id,
                TenantId = study.TenantId,
                DicomStudyId = study.DicomStudyId,
                DicomPatientId = study.DicomPatientId,
                InternalStudyId = study.PatientId + "_" + study.StudyId,
                PatientId = study.PatientId,
                PatientName = study.PatientName,
                SecondaryLanguagePatientName = study.SecondaryLanguagePatientName,
                PatientEmail = study.PatientEmail,
                PatientMobile = study.PatientMobile,
                PatientSex = study.PatientSex,
                PatientAge = study.PatientAge,
                ReferringPhysician = study.ReferringPhysician,
                StudyDate = study.StudyDate,
                StudyDescription = study.StudyDescription,
                Modality = study.Modality,
                Branch = branch.Name,
                PaymentStatus = study.PaymentStatus,
                CreationUserId = currentUser.Id
            }).ConfigureAwait(false);
            // The log is added only after the publish. Without a user name, the log records
            // "Automated Task", and IsWorklist changes only the log text.
            study.AddLog(StudyLog.Create(study.Id, currentUser.Id, currentUser.UserName ?? "Automated Task", $"{currentUser.Name} {currentUser.SurName}".Trim(),
                StudyActionType.SentToPortal, command.IsWorklist ? "Worklist sent to portal" : "Study file sent to portal", DateTime.UtcNow, branch.Name,
                study.Priority, study.StudyStatus));
        }

        return Result.Ok();
    }
}
