using Microsoft.Extensions.Logging;
using System.Text.Json;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs.Pipelines;

public partial class ReadOnlyModePipelineBehavior<TMessage, TResponse>
{
    // The names of the binary-mutation requests; a request type whose name contains one of them is one.
    private const string UploadFile = nameof(UploadFile);
    private const string UploadReport = nameof(UploadReport);
    private const string UploadReportFromWord = nameof(UploadReportFromWord);
    private const string UploadReportFromSfdt = nameof(UploadReportFromSfdt);
    private const string DeleteFile = nameof(DeleteFile);
    private const string DeleteReport = nameof(DeleteReport);

    /// <summary>
    /// Successful uploads are captured here; deletes are captured by their handlers, which still have the
    /// file record before it is removed.
    /// </summary>
    private static bool ShouldCaptureBinaryChange(TMessage message, TResponse response)
    {
        var name = message.GetType().Name;
        return (name.Contains(UploadFile) || name.Contains(UploadReport)) && IsSuccessfulResult(response);
    }

    /// <summary>Queues the change with the request as JSON and, when the request names a study, that study.</summary>
    private async Task CaptureChangeAsync(TMessage message, TResponse response, CancellationToken cancellationToken)
    {
        var studyId = message.GetType().GetProperty("StudyId")?.GetValue(message) as Guid?;
        var study = studyId.HasValue ? await _studyRepository.FindAsync(studyId.Value, includeDetails: false, cancellationToken: cancellationToken).ConfigureAwait(false) : null;

        await _queueRepository.InsertAsync(new PacsBackupChangeQueueEntry(Guid.NewGuid())
        {
            TenantId = _currentTenant.Id,
            MessageType = message.GetType().Name,
            StudyId = studyId,
            DicomStudyId = study?.DicomStudyId,
            Payload = JsonSerializer.Serialize(message, message.GetType())
        }, cancellationToken: cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Queued {Type} by {UserId} for replication", message.GetType().Name, _currentUser.Id);
    }
}
