/*
 * Fetches the verified report as a docx and flattens it to plain text, joining every paragraph's
 * text with newlines.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Melteria.Pacs.Reporting;
using Volo.Abp.DependencyInjection;

namespace Melteria.Pacs.AiValidation;

/// <summary>The text of a study's verified report, one line a paragraph.</summary>
public class ReportDocxTextReader(IStudyReportAppService studyReportAppService) : ITransientDependency
{
    /// <summary>Empty when the study has no verified report.</summary>
    public async Task<string> GetVerifiedReportTextAsync(string dicomStudyId, string dicomPatientId)
    {
        using var docx = await studyReportAppService.GetReportDocxAsync(dicomStudyId, dicomPatientId).ConfigureAwait(false);
        if (docx == null)
        {
            return string.Empty;
        }

        // The docx is copied into memory, so WordprocessingDocument opens it read-only from a
        // seekable stream.
        using var buffer = new MemoryStream();
        await docx.GetStream().CopyToAsync(buffer).ConfigureAwait(false);
        using var document = WordprocessingDocument.Open(buffer, false);
        var body = document.MainDocumentPart?.Document?.Body;
        // Descendants finds paragraphs at any depth, including inside tables, and InnerText joins
        // the text of their runs.
        return body == null ? string.Empty : string.Join("\n", body.Descendants<Paragraph>().Select(p => p.InnerText));
    }
}
