/*
 * Turns the report's DOCX stream into PDF bytes through the Gotenberg client and holds the whole
 * PDF in memory.
 */
namespace Melteria.Pacs.Reporting
{
    public partial class StudyReportPdfComposer
    {
        /// <summary>Converts the report DOCX to PDF through the Gotenberg client.</summary>
        private async Task<byte[]> ConvertDocxToPdfAsync(Stream docxStream, string docxFileName)
        {
            // The returned PDF stream is disposed when the method ends; the DOCX stream is left
            // open for its owner.
            await using var pdf = await GotenbergSharpClient.ConvertOfficeToPdfAsync(docxStream, docxFileName).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            await pdf.CopyToAsync(buffer).ConfigureAwait(false);
            return buffer.ToArray();
        }
    }
}
