/*
 * Creates the study record for series that were moved into a new DICOM study during a split. The
 * create command copies the source study's patient, order and branch data and takes the study
 * instance UID from the DICOM engine. If creation fails the method throws, so the caller's split
 * stops there. Otherwise the new study is loaded and gets a log entry naming its source.
 */
using Microsoft.Extensions.Logging;

namespace Melteria.Pacs
{
    public partial class SplitStudy
    {
        /// <summary>
        /// The series split out into a new DICOM study become a new study of the same patient and branch, its description
        /// naming the region; both the new study and its log say where it came from.
        /// </summary>
        private async Task CreateSplitStudyAsync(Study source, string newDicomStudyId, long imageCount, string region, CancellationToken cancellationToken)
        {
            // Example: description "CT Chest" with region "Abdomen" gives "CT Chest (Abdomen)"; a
            // null description gives "(Abdomen)" after the trim; a blank region keeps the source
            // description.
            var description = string.IsNullOrWhiteSpace(region) ? source.StudyDescription : $"{source.StudyDescription} ({region})".Trim();
            var created = await _mediator.Send(new CreateStudyCommand
            {
                DicomStudyId = newDicomStudyId,
                DicomPatientId = source.DicomPatientId,
                StudyDate = source.StudyDate,
                StudyId = source.StudyId,
                StudyUid = (await _orthancClient.GetStudyAsync(newDicomStudyId).ConfigureAwait(false)).MainDicomTags.StudyInstanceUID,
                PatientId = source.PatientId,
                PatientName = source.PatientName,
                PatientSex = source.PatientSex,
                PatientAge = source.PatientAge,
                PatientMobile = source.PatientMobile,
                PatientEmail = source.PatientEmail,
                PatientIdentityNumber = source.PatientIdentityNumber,
                SecondaryLanguagePatientName = source.SecondaryLanguagePatientName,
                PatientTitle = source.PatientTitle,
                AccessionNumber = source.AccessionNumber,
                Institution = source.Institution,
                ReferringPhysician = source.ReferringPhysician,
                StudyDescription = description,
                Modality = source.Modality,
                MachineAeTitle = source.MachineAeTitle,
                Branch = source.BranchId,
                ImagesCount = imageCount,
                Priority = source.Priority,
                ReadyForDelivery = source.ReadyForDelivery
            }, cancellationToken).ConfigureAwait(false);

            if (created.IsFailed)
            {
                // All the error messages are joined with "; " into one exception.
                throw new InvalidOperationException($"split study {newDicomStudyId} could not be created: {string.Join("; ", created.Errors.Select(e => e.Message))}");
            }

            // Loaded by the id the create command returned, with details, so the log is added to
            // the stored study.
            var study = await _repository.GetAsync(created.Value.Id, true, cancellationToken).ConfigureAwait(false);
            study.AddLog(BuildLog(study, StudyActionType.UpdatedImageCount,
                $"Split from study {source.Code ?? source.AccessionNumber ?? source.DicomStudyId} ({region})", await ResolveBranchNameAsync(study.BranchId).ConfigureAwait(false)));
            _logger.LogInformation("Study {SourceId} split: {Region} moved to new study {StudyId}", source.Id, region, study.Id);
        }
    }
}
