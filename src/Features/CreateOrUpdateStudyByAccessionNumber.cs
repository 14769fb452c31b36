/*
 * Works through the command's studies one at a time, in order, and returns the id and accession
 * number of each. Each item's engine deletions run before its accession lookup, so a study deleted
 * there that carried the same accession number is not found and comes back as a new worklist item.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Domain.Shared;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;

namespace Melteria.Pacs.Features.Study.ChangeTransferStatus.v1;

/// <summary>
/// For each worklist study: removes the studies of the DICOM engine that RIS says were deleted, finds the study of the
/// accession number or makes a worklist item of it (in the Main branch), fills what it lacks and moves its transfer status.
/// </summary>
public class CreateOrUpdateStudyByAccessionNumber(
    IRepository<Entities.Study, Guid> studyRepository,
    IRepository<Branch, Guid> branchRepository,
    IGuidGenerator guidGenerator) : ICommandHandler<CreateOrUpdateStudyByAccessionNumberCommand, Result<List<StudyAccessionDto>>>
{
    public async ValueTask<Result<List<StudyAccessionDto>>> Handle(CreateOrUpdateStudyByAccessionNumberCommand command, CancellationToken cancellationToken)
    {
        var studies = new List<StudyAccessionDto>();
        foreach (var item in command.Studies)
        {
            foreach (var deleted in item.DeletedOrthancStudies)
            {
                await studyRepository.DeleteAsync(x => x.DicomStudyId == deleted.OrthancStudyId, cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            // When several studies share the accession number, only the first match is updated.
            var study = await studyRepository.FirstOrDefaultAsync(x => x.AccessionNumber == item.Accession, cancellationToken).ConfigureAwait(false);
            if (study == null)
            {
                // GetAsync throws when no branch has the Main name, which ends the whole command.
                var branch = await branchRepository.GetAsync(x => x.Name == PacsDataSeedContributor.MainBranchName, cancellationToken: cancellationToken).ConfigureAwait(false);
                // The date falls back from study date to scheduled time to the local clock; with
                // no study date and a schedule of 09:00, the item gets 09:00.
                study = await studyRepository.InsertAsync(Entities.Study.CreateWorklistItem(guidGenerator.Create(), item.Accession, branch.Id,
                    item.StudyDate ?? item.ScheduleDateTime ?? DateTime.Now), cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            study.UpdateFromWorklist(item.StudyModality, item.StudyDescription, item.StudyDate);
            // A study with no current workflow has a null state, so any requested status is
            // applied to it.
            if (item.UpdateStatusTo != null && !item.UpdateStatusTo.Equals(study.CurrentWorkflow?.State))
            {
                study.ApplyWorkflowStateTransition(StudyTransferStatus.FromId(item.UpdateStatusTo.Id));
            }

            // This also runs for a just-inserted study, saving what the worklist update and the
            // transition changed.
            await studyRepository.UpdateAsync(study, cancellationToken: cancellationToken).ConfigureAwait(false);
            studies.Add(new StudyAccessionDto(study.Id, study.AccessionNumber));
        }

        return studies;
    }
}
