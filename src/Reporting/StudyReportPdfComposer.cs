/*
 * Builds the final report PDF: the finished DOCX is turned into a PDF by ConvertDocxToPdfAsync,
 * then optional front and last letterhead pages named by two settings are loaded from file storage
 * and placed around it with iText. Each letterhead goes through GetLetterheadPageAsync, which
 * passes stored PDFs on as they are and wraps images into a single page. That method turns every
 * problem into a logged warning and a null slot, so a letterhead never stops a report. Merge then
 * joins the surviving parts in the order front, report, last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AbpExt.FileManagement.Files;
using Gotenberg.Sharp.API.Client;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Utils;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Melteria.Pacs.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Settings;

namespace Melteria.Pacs.Reporting
{
    public partial class StudyReportPdfComposer : ITransientDependency
    {
        private readonly GotenbergSharpClient GotenbergSharpClient;
        private readonly IFilesAppService FilesAppService;
        private readonly ISettingProvider SettingProvider;
        private readonly IStringLocalizer<PacsResource> L;
        private readonly ILogger<StudyReportPdfComposer> Logger;

        public StudyReportPdfComposer(GotenbergSharpClient gotenbergSharpClient,
            IFilesAppService filesAppService,
            ISettingProvider settingProvider,
            IStringLocalizer<PacsResource> localizer, ILogger<StudyReportPdfComposer> logger)
        {
            GotenbergSharpClient = gotenbergSharpClient;
            FilesAppService = filesAppService;
            SettingProvider = settingProvider;
            L = localizer;
            Logger = logger;
        }

        /// <summary>
        /// Converts the report DOCX to a PDF and merges the front/last-page letterheads around it.
        /// </summary>
        /// <param name="docxStream">Stream of the finished report DOCX.</param>
        /// <param name="docxFileName">Original DOCX file name.</param>
        /// <returns>The composed PDF bytes.</returns>
        public async Task<byte[]> ComposeAsync(Stream docxStream, string docxFileName)
        {
            // The report conversion runs first and is not guarded here, so a failed conversion
            // ends the call before any letterhead is loaded.
            var reportPdf = await ConvertDocxToPdfAsync(docxStream, docxFileName).ConfigureAwait(false);

            var (frontPage, lastPage) = await GetLetterheadPagesAsync().ConfigureAwait(false);

            // Parts are collected in page order, with the report always present between the
            // optional letterheads. Example: front set and last unset gives [front, report].
            var parts = new List<byte[]>();
            if (frontPage != null)
            {
                parts.Add(frontPage);
            }

            parts.Add(reportPdf);

            if (lastPage != null)
            {
                parts.Add(lastPage);
            }

            // With no letterheads the list holds only the report, which is returned as the
            // converter produced it without an iText round trip; any other count is merged.
            return parts.Count == 1 ? reportPdf : Merge(parts);
        }

        /// <summary>
        /// Resolves the configured front/last page letterheads and returns them as PDF byte arrays.
        /// Either slot may independently be <c>null</c>
        /// </summary>
        private async Task<(byte[] FrontPage, byte[] LastPage)> GetLetterheadPagesAsync()
        {
            // Both settings hold a stored file id as text. They are read before either file is
            // fetched, and the two fetches run one after the other.
            var frontPageFileId = await SettingProvider.GetOrNullAsync("Pacs.FrontPageFile").ConfigureAwait(false);
            var lastPageFileId = await SettingProvider.GetOrNullAsync("Pacs.LastPageFile").ConfigureAwait(false);

            // The second argument is only a label for log messages.
            var frontPage = await GetLetterheadPageAsync(frontPageFileId, "FrontPageFile").ConfigureAwait(false);
            var lastPage = await GetLetterheadPageAsync(lastPageFileId, "LastPageFile").ConfigureAwait(false);

            return (frontPage, lastPage);
        }

        /// <summary>
        /// Loads a stored file and converts it to PDF. PDFs are returned as-is; images are
        /// wrapped into a single page sized to the image. Returns <c>null</c> when the setting
        /// is unset, the file is missing, or the file type is unsupported.
        /// </summary>
        private async Task<byte[]> GetLetterheadPageAsync(string fileIdString, string settingName)
        {
            // An unset setting, or text that is not a GUID, yields null without a log entry,
            // unlike the cases below.
            if (string.IsNullOrWhiteSpace(fileIdString) || !Guid.TryParse(fileIdString, out var fileId))
            {
                return null;
            }

            try
            {
                // The returned metadata drives the type checks below; the bytes are either
                // returned or converted.
                var (file, content) = await FilesAppService.DownloadFileAsync(fileId).ConfigureAwait(false);
                if (content == null || content.Length == 0)
                {
                    Logger.LogWarning("{Setting} (FileId: {FileId}) is empty; skipping it.", settingName, fileId);
                    return null;
                }

                // PDF is tested before image, so a file matching both rules is passed on
                // unchanged. Its bytes are not parsed here, so a stored PDF that iText cannot read
                // throws later in Merge, outside this catch.
                if (IsPdf(file))
                {
                    return content;
                }

                if (IsImage(file))
                {
                    return ImageToPdfPage(content);
                }

                Logger.LogWarning(
                    "{Setting} (FileId: {FileId}) has unsupported content type '{ContentType}' (name '{OriginalName}'); skipping it.",
                    settingName, fileId, file?.ContentType, file?.OriginalName);
                return null;
            }
            catch (Exception ex)
            {
                // Any failure in download or image conversion is logged with the exception and
                // reduced to a null slot, so the report is composed without this letterhead.
                Logger.LogWarning(ex, "Failed to prepare {Setting} (FileId: {FileId}); continuing without it.", settingName, fileId);
                return null;
            }
        }

        /// <summary>
        /// True when the stored file is a PDF. Detection prefers the declared content type and
        /// falls back to the original file extension for cases where the content type is unreliable.
        /// </summary>
        private static bool IsPdf(FilesDto file)
        {
            // The content type is matched by containment, so a declared type with parameters after
            // application/pdf also counts.
            return HasContentType(file, "application/pdf")
                   || HasExtension(file, ".pdf");
        }

        /// <summary>
        /// True when the stored file is an image.
        /// </summary>
        private static bool IsImage(FilesDto file)
        {
            return file?.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true
                   || HasExtension(file, ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff");
        }

        private static bool HasContentType(FilesDto file, string contentType)
        {
            return file?.ContentType?.Contains(contentType, StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Extension fallback for when the content type is a generic <c>application/octet-stream</c>.
        /// </summary>
        private static bool HasExtension(FilesDto file, params string[] extensions)
        {
            // The file name is consulted only when the content type is blank or mentions
            // octet-stream; any other declared type decides alone. Example: type
            // "application/octet-stream" with name "head.PDF" passes the .pdf check, while type
            // "text/plain" with the same name does not.
            if (!string.IsNullOrWhiteSpace(file?.ContentType)
                && !file.ContentType.Contains("octet-stream", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var name = file?.OriginalName;
            return !string.IsNullOrWhiteSpace(name) && extensions.Any(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Wraps an image into a single PDF page with the page sized to the image's intrinsic size.
        /// </summary>
        private static byte[] ImageToPdfPage(byte[] imageBytes)
        {
            var imageData = ImageDataFactory.Create(imageBytes);
            // The page is exactly the image's width by height as iText reports them, and the image
            // is drawn to fill it, so no margins or paper size are applied.
            var pageSize = new PageSize(imageData.GetWidth(), imageData.GetHeight());

            using var output = new MemoryStream();
            using (var writer = new PdfWriter(output))
            {
                // Keeping the stream open lets output be read after the writer and document are
                // disposed.
                writer.SetCloseStream(false);
                // Disposing the document writes the finished PDF into output, so ToArray has to
                // come after these blocks.
                using (var pdfDocument = new PdfDocument(writer))
                {
                    var pdfPage = pdfDocument.AddNewPage(pageSize);
                    new PdfCanvas(pdfPage).AddImageFittedIntoRectangle(imageData, pageSize, false);
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// Merges the supplied PDF parts in order into a single PDF.
        /// </summary>
        private static byte[] Merge(IReadOnlyCollection<byte[]> parts)
        {
            using var output = new MemoryStream();

            using (var writer = new PdfWriter(output))
            {
                writer.SetCloseStream(false);
                using (var pdfDoc = new PdfDocument(writer))
                {
                    // PdfMerger copies pages into pdfDoc, which writes to the shared output
                    // stream.
                    var merger = new PdfMerger(pdfDoc);

                    foreach (var partBytes in parts)
                    {
                        // Each part is opened from its own bytes and disposed as soon as its pages
                        // are copied, so only one source document is open at a time.
                        using var reader = new PdfReader(new MemoryStream(partBytes));
                        using var part = new PdfDocument(reader);
                        // Every page of every part is copied, from page 1 to its page count,
                        // keeping the order of the parts.
                        merger.Merge(part, 1, part.GetNumberOfPages());
                    }
                }
            }

            return output.ToArray();
        }
    }
}
