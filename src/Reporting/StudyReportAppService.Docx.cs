using Melteria.Pacs.Replication;
using Melteria.Pacs.Reporting.WopiAbstractions;
using Volo.Abp.Content;

namespace Melteria.Pacs.Reporting;

public partial class StudyReportAppService
{
    /// <summary>
    /// The DOCX of the study's latest verified report, from this site's WOPI storage; when this site has
    /// none, from the peer site. Null when neither has it.
    /// </summary>
    public async Task<RemoteStreamContent?> GetReportDocxAsync(string studyIdentifier, string patientIdentifier)
    {
        var fileName = await LazyServiceProvider.LazyGetRequiredService<VerifiedReportFileLocator>()
            .FindLatestAsync(studyIdentifier, patientIdentifier).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            var file = LazyServiceProvider.LazyGetRequiredService<IWopiStorageProvider>().GetWopiFile(fileName.EncodeIdentifier());
            if (await file.ExistsAsync().ConfigureAwait(false))
            {
                return new RemoteStreamContent(file.GetReadStream(), fileName, DocxContentType);
            }
        }

        var peerStream = await LazyServiceProvider.LazyGetRequiredService<PeerSiteReportDocxClient>()
            .TryFetchAsync(studyIdentifier, patientIdentifier, CancellationToken.None).ConfigureAwait(false);
        return peerStream == null ? null : new RemoteStreamContent(peerStream, fileName ?? $"{studyIdentifier}.docx", DocxContentType);
    }

    private const string DocxContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
}
