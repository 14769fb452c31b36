/*
 * Pulls a study's instances from a branch's DICOM engine into the central engine and keeps the
 * retrieval request's progress saved. The request is marked as fetching, with the instance count,
 * and saved before copying starts. It is saved again every ProgressSaveEvery instances and marked
 * completed at the end.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Uow;

namespace Melteria.Pacs.Workers;

public partial class RetrieveStudyFromBranchJob
{
    /// <summary>
    /// Copies each instance of the study from the branch's DICOM engine into the central one, recording progress every
    /// few instances; the central engine then reports the study as received.
    /// </summary>
    private async Task PullAsync(StudyRetrievalRequest request, IUnitOfWork uow)
    {
        var branch = await _branchRepository.GetAsync(request.BranchId).ConfigureAwait(false);
        // A branch without a DICOM engine URL throws before any request state changes.
        var branchClient = _branchClientFactory.Create(branch.GetDicomEngineBaseUrlOrNull()
            ?? throw new InvalidOperationException($"Branch {branch.Name} has no DICOM engine to retrieve from."));
        var centralClient = _serviceProvider.GetRequiredService<IOrthancClient>();

        var instances = await branchClient.GetStudyInstancesAsync(request.BranchDicomStudyId).ConfigureAwait(false);
        request.MarkFetching(instances.Count);
        await _requestRepository.UpdateAsync(request).ConfigureAwait(false);
        // Saved at once, so the instance count is visible while the copy runs.
        await uow.SaveChangesAsync().ConfigureAwait(false);

        var done = 0;
        foreach (var instance in instances)
        {
            // Each instance file is streamed and disposed before the next one, so only one file is
            // open at a time.
            await using (var file = await branchClient.GetInstanceFileAsync(instance.ID).ConfigureAwait(false))
            {
                await centralClient.UploadInstanceAsync(file).ConfigureAwait(false);
            }

            // Example: with ProgressSaveEvery 10 and 25 instances, progress is saved at 10 and 20;
            // the last 5 show only in the completed state.
            if (++done % ProgressSaveEvery == 0)
            {
                request.ReportProgress(done);
                await _requestRepository.UpdateAsync(request).ConfigureAwait(false);
                await uow.SaveChangesAsync().ConfigureAwait(false);
            }
        }

        // A failed download or upload throws before this point, leaving the request at its last
        // saved progress.
        request.MarkCompleted(DateTime.UtcNow);
        await _requestRepository.UpdateAsync(request).ConfigureAwait(false);
        _logger.LogInformation("Retrieved {Count} instances of study {StudyId} from branch {Branch}", done, request.StudyId, branch.Name);
    }
}
