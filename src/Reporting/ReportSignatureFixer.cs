/*
 * Appends the current user's signature to the end of a Word document held in a stream, either by
 * copying the body of a signature document or by adding a line of text. Both insert paths open the
 * caller's stream for editing, skip documents whose text is blank, and use a bookmark named after
 * the current user so that signing twice by the same user leaves the document unchanged. After a
 * signature is added or skipped as a repeat, the same stream is returned rewound to its start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Users;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
namespace Melteria.Pacs.Reporting;
public class ReportSignatureFixer(IAbpLazyServiceProvider LazyServiceProvider)
    : IReportSignatureFixer, ITransientDependency
{
    /// <summary>
    /// Joined with the user id in "N" format (32 hex digits, no hyphens) to form a per-user
    /// bookmark name.
    /// </summary>
    private const string SignatureBookmarkPrefix = "MvSig_";

    public async Task<Stream?> GetUserSignatureStreamAsync()
    {
        var service = LazyServiceProvider.LazyGetRequiredService<ITemplatesAppService>();
        // Returns null when the service reports no "sig.docx" file, so callers can tell a missing
        // signature from an empty one.
        if (await service.IsSignatureFileExistsAsync("sig.docx").ConfigureAwait(false))
        {
            return await service.GetUserSignatureStreamAsync().ConfigureAwait(false);
        }
        return null;
    }

    public async Task<Stream> InsertUserSignatureFromFileAsync(Stream docToBeSigned, Stream userSignature)
    {
        var service = LazyServiceProvider.LazyGetRequiredService<IReportHeaderFixer>();
        // Headers are stripped from a private copy, so the caller's signature stream itself is not
        // passed to RemoveHeadersAsync.
        using var signatureCopy = new NonTimeoutMemoryStream();
        await userSignature.CopyToAsync(signatureCopy).ConfigureAwait(false);
        await service.RemoveHeadersAsync(signatureCopy).ConfigureAwait(false);
        // Both streams are rewound so each package is read from its start.
        signatureCopy.Position = 0;

        docToBeSigned.Position = 0;


        using (WordprocessingDocument userSigDocument = WordprocessingDocument.Open(signatureCopy, false))
        using(WordprocessingDocument document = WordprocessingDocument.Open(docToBeSigned, true))
        {
            // Requires both bodies and some non-blank text in the target; otherwise the stream
            // comes back without changes.
            if (userSigDocument.MainDocumentPart.Document.Body is Body userSigBody
                && document.MainDocumentPart.Document.Body is Body body
                && !string.IsNullOrWhiteSpace(document.MainDocumentPart.Document.InnerText))
            {
                string bookmarkName = CurrentSignatureBookmarkName();

                // A bookmark for this user already in the body means the document is returned
                // unchanged, so repeated calls do not stack signatures.
                if (IsAlreadySigned(body, bookmarkName))
                {
                    document.Dispose();
                    docToBeSigned.Position = 0;
                    return docToBeSigned;
                }

                // A page break makes the copied signature start on a new page.
                var insertPagePara = new Paragraph(
                    new Run(
                        new Break { Type = BreakValues.Page }
                    )
                );
                body.AppendChild(insertPagePara);

                foreach (var element in userSigBody.Elements())
                {
                    // Deep clone, because an element still attached to the signature body cannot
                    // be appended to another tree.
                    var clonedElement = element.CloneNode(true);
                    body?.AppendChild(clonedElement);
                }

                // Add a paragraph with the signature date to the end of the main document part.

                var signatureDatePara = new Paragraph();

                // Throws if the host has no time zone with this id.
                var timezone = TimeZoneInfo.FindSystemTimeZoneById("Egypt Standard Time");

                var currDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timezone);

                // Day/month/year with a 12-hour clock and the culture's AM/PM designator.
                var sigDateRun = new Run(new Text($"{currDate:dd/MM/yyyy hh:mm tt}"));

                // Prepended because run properties must be the first child of a run.
                sigDateRun.PrependChild(new RunProperties(new Bold()));

                // Create the new paragraph to add the new content

                signatureDatePara.AppendChild(sigDateRun);

                body.AppendChild(signatureDatePara);
                // Added after the content, so a later call finds it through IsAlreadySigned.
                MarkAsSigned(document, body, bookmarkName);

                document.MainDocumentPart.Document.Save();
                document.Dispose();
                docToBeSigned.Position = 0;
                return docToBeSigned;
            }
        }
        return docToBeSigned;
    }

    public Stream InsertUserSignatureFromText(Stream docToBeSigned, string userSignature)
    {
        docToBeSigned.Position = 0;
        using (WordprocessingDocument document = WordprocessingDocument.Open(docToBeSigned, true))
        {
            if (!string.IsNullOrWhiteSpace(document.MainDocumentPart.Document.InnerText))
            {
                var body = document.MainDocumentPart.Document.Body;
                string bookmarkName = CurrentSignatureBookmarkName();

                if (IsAlreadySigned(body, bookmarkName))
                {
                    document.Dispose();
                    docToBeSigned.Position = 0;
                    return docToBeSigned;
                }
                // A text-wrapping break is a line break, not a page break.
                var lineBreakParagraph = new Paragraph(
                    new Run(new Break() { Type = BreakValues.TextWrapping })
                );
                body.AppendChild(lineBreakParagraph);

                var newPara = new Paragraph(
                    new Run(
                        new RunProperties(
                            new Bold(),
                            new Italic()
                        ),
                        new Text(userSignature)
                    )
                );

                body.AppendChild(newPara);

                MarkAsSigned(document, body, bookmarkName);

                document.MainDocumentPart.Document.Save();
                document.Dispose();

                docToBeSigned.Position = 0;
                return docToBeSigned;
            }
        }
        return docToBeSigned;
    }

    private string CurrentSignatureBookmarkName()
    {
        var currentUser = LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        // Users without an id all fall back to the same all-zero Guid and so share one bookmark
        // name.
        return SignatureBookmarkPrefix + (currentUser.Id ?? Guid.Empty).ToString("N");
    }

    /// <summary>
    /// Matches by name only, so another user's signature bookmark does not block this user from
    /// signing.
    /// </summary>
    private static bool IsAlreadySigned(Body body, string bookmarkName) =>
        body.Descendants<BookmarkStart>()
            .Any(x => (string?)x.Name == bookmarkName);

    private static void MarkAsSigned(WordprocessingDocument document, Body body, string bookmarkName)
    {
        // Non-numeric ids count as 0 and an empty list gives 0, so ids "0", "5" and "abc" yield 6,
        // and a document without bookmarks yields 1.
        int nextId = document.MainDocumentPart.Document.Descendants<BookmarkStart>()
            .Select(x => int.TryParse((string?)x.Id, out var id) ? id : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;

        // Start and end are adjacent, giving an empty marker at the end of the body.
        body.AppendChild(new BookmarkStart
        {
            Id = nextId.ToString(),
            Name = bookmarkName
        });
        body.AppendChild(new BookmarkEnd
        {
            Id = nextId.ToString()
        });
    }
}
