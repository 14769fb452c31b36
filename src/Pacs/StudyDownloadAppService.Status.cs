/*
 * Two helpers of the study download service. One moves a study to Viewed when it is downloaded
 * after its report was verified or accepted. The other copies a cached download entry into its
 * status DTO.
 */
namespace Melteria.Pacs.Pacs
{
    public partial class StudyDownloadAppService
    {
        /// <summary>A study whose report is verified, and not yet viewed or delivered, counts as viewed once it is downloaded.</summary>
        private async Task MarkViewedAsync(Guid studyId)
        {
            // GetAsync throws for an unknown id; false skips loading details.
            var study = await _studyRepository.GetAsync(studyId, false);
            // Any other status leaves the study as it is, and the result of the status command is
            // not checked.
            if (study.StudyStatus is StudyStatus.Verified or StudyStatus.ReVerified or StudyStatus.Completed or StudyStatus.ReportAccepted)
            {
                await _mediator.Send(new ChangeStudyStatusCommand { StudyId = studyId, Status = StudyStatus.Viewed });
            }
        }

        /// <summary>
        /// The copy is field by field, so a new cache field reaches the DTO only once it is added
        /// here.
        /// </summary>
        private static StudyDownloadStatusDto ToStatusDto(StudyDownloadCacheItem item) => new()
        {
            RequestId = item.RequestId,
            StudyId = item.StudyId,
            Type = item.Type,
            Status = item.Status,
            Progress = item.Progress,
            SizeBytes = item.SizeBytes,
            FileName = item.FileName,
            FailureReason = item.FailureReason,
            FetchedAt = item.FetchedAt
        };
    }
}
