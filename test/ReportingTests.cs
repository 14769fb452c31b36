/*
 * Runs the study report workflow end to end through the host's HTTP API. A class fixture seeds two
 * studies of one patient in Orthanc and waits until the host lists both. The tests then create,
 * open, verify and export reports, wrap PDFs in configured front and last pages, fetch reports
 * from a configured peer site, manage user and tenant template folders, and call the header and
 * signature fixers straight from the service container. Small helpers build in-memory Word
 * documents and read DOCX and PDF output back as plain text, so assertions compare strings.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melteria.Pacs.Tests;

/// <summary>Two studies of one patient from Orthanc (a prior and a newer one), on a host whose peer site is the stand-in server.</summary>
public class ReportingFixture : IAsyncLifetime
{
    /// <summary>
    /// The host is configured with this value as its peer site's API key. PutOnPeerAsync sends the
    /// same value in the internal key header, so the peer accepts reports the tests place there
    /// directly.
    /// </summary>
    public const string PeerKey = "peer-site-internal-key";
    /// <summary>
    /// PutOnPeerAsync writes to the same base address as the peer site configured here, so a report
    /// this host lacks can be fetched from the peer.
    /// </summary>
    public PacsHost Host { get; } = new(new() { ["PeerSite:BaseUrl"] = "http://127.0.0.1:5081", ["PeerSite:ApiKey"] = PeerKey });
    /// <summary>
    /// A random eight-character hex suffix keeps this patient apart from every other patient in the
    /// store. That is what lets the fixture wait for a list count of exactly two.
    /// </summary>
    public string Patient { get; } = "PR-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Set once in InitializeAsync and read by the tests. This is the study whose accession ends in
    /// 1101.
    /// </summary>
    public JsonElement Prior { get; private set; }
    public JsonElement Current { get; private set; }

    /// <summary>
    /// Creates the two studies, which differ only in date and accession. It then polls this
    /// patient's study list, passing 60 as EventuallyAsync's limit, until both have arrived.
    /// </summary>
    public async Task InitializeAsync()
    {
        var client = Host.Client();
        foreach (var date in new[] { "20261101", "20261201" })
        {
            await Orthanc.CreateAsync(new { PatientID = Patient, PatientName = "ROE^RITA", AccessionNumber = $"{Patient}-{date}", Modality = "CT", StudyDescription = "CT chest", StudyDate = date });
        }
        // The query parameter name is sent exactly as the endpoint expects it.
        var list = await client.EventuallyAsync($"api/app/study/get-list?PatinetId={Patient}", l => l.Items().Count() == 2, 60);
        // Single throws if the suffix matches no study or more than one, so a stray duplicate
        // fails the fixture instead of a test.
        Prior = list.Items().Single(s => s.GetProperty("accessionNumber").GetString()!.EndsWith("1101"));
        Current = list.Items().Single(s => s.GetProperty("accessionNumber").GetString()!.EndsWith("1201"));
    }

    /// <summary>
    /// Disposing the host ends every client the tests created from it.
    /// </summary>
    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

public class ReportingTests(ReportingFixture fixture) : IClassFixture<ReportingFixture>
{
    /// <summary>
    /// Client() with no arguments is the caller whose id the verifier assertions compare with
    /// PacsHost.AdminId.
    /// </summary>
    private readonly HttpClient _client = fixture.Host.Client();

    /// <summary>
    /// Every study-keyed report endpoint takes the same pair: the DICOM study id and the DICOM
    /// patient id from a listed study.
    /// </summary>
    private static string Ids(JsonElement study) =>
        $"studyIdentifier={study.GetProperty("dicomStudyId").GetString()}&patientIdentifier={study.GetProperty("dicomPatientId").GetString()}";

    /// <summary>
    /// Writes one paragraph, with a single run, per string. The document is disposed before ToArray
    /// so the package is flushed into the stream; reading earlier would return an incomplete
    /// archive.
    /// </summary>
    public static byte[] Docx(params string[] paragraphs)
    {
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(p => new Paragraph(new Run(new Text(p))))));
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Joins only the body's direct paragraphs with newlines, so headers and tables are ignored. An
    /// empty paragraph shows up as an empty line, which the signature test relies on.
    /// </summary>
    private static string DocxText(byte[] docx)
    {
        using var document = WordprocessingDocument.Open(new MemoryStream(docx), false);
        return string.Join("\n", document.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(p => p.InnerText));
    }

    /// <summary>
    /// Returns the page count and the text of all pages, joined by newlines, so callers can check
    /// length and content together.
    /// </summary>
    private static (int Pages, string Text) Pdf(byte[] pdf)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        return (document.NumberOfPages, string.Join("\n", document.GetPages().Select(p => p.Text)));
    }

    /// <summary>
    /// Every file is added under the same "files" field, so the endpoint receives them as one list.
    /// The response is returned unchecked for the caller to assert.
    /// </summary>
    private async Task<HttpResponseMessage> UploadAsync(string url, params (string Name, byte[] Content)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, content) in files) form.Add(new ByteArrayContent(content), "files", name);
        return await _client.PostAsync(url, form);
    }

    /// <summary>
    /// Sends the report straight to the peer's internal endpoint, bypassing this host. It uses a
    /// fresh client with no base address, hence the absolute URL. Asserting success here makes a
    /// refused upload fail at setup, not later as a missing report.
    /// </summary>
    private static async Task PutOnPeerAsync(string study, string patient, byte[] docx)
    {
        using var peer = new HttpClient();
        Assert.True((await peer.SendAsync(new HttpRequestMessage(HttpMethod.Put, $"http://127.0.0.1:5081/api/internal/pacs/report-docx/{study}/{patient}")
        {
            Content = new ByteArrayContent(docx),
            Headers = { { "X-Internal-Api-Key", ReportingFixture.PeerKey } }
        })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task A_study_report_is_created_from_the_template_opened_in_the_editor_verified_and_exported()
    {
        var prior = fixture.Prior;
        // Before any report exists, the lookup answers normally with reportCreated set to false
        // rather than with an error.
        var report = await _client.GetJsonAsync($"api/app/study-report/get-study-report-by-study-identifier-and-patient-identifier?{Ids(prior)}");
        Assert.False(report.GetProperty("reportCreated").GetBoolean());
        var log = await _client.GetJsonAsync($"api/app/study/get-study-log?StudyId={prior.GetProperty("id")}&MaxResultCount=100");
        // The study's log must already hold an entry whose action is 0 before any report is
        // created.
        Assert.Contains(log.Items(), l => l.GetProperty("action").GetInt32() == 0);

        // Creates the prior study's report from the master template.
        await _client.PostJsonAsync($"api/app/study-report/create-report?{Ids(prior)}");
        // The WOPI file id is the Base64 of the UTF-8 string "<accession>.docx". Base64 can
        // contain '+', '/' and '=', so the id is URL-escaped wherever it goes into a query.
        var fileId = Convert.ToBase64String(Encoding.UTF8.GetBytes(prior.GetProperty("accessionNumber").GetString() + ".docx"));
        var editor = await _client.GetJsonAsync($"api/app/wopi-web/get-report?Id={Uri.EscapeDataString(fileId)}&WopiAction=Edit");
        // The editor URL is the peer's editor page. Its WOPISrc points back at this host's WOPI
        // files endpoint for the same id, escaped a second time as a query value.
        Assert.Equal("http://127.0.0.1:5081/browser/editor.html?ui=en-US&WOPISrc=" + Uri.EscapeDataString($"http://127.0.0.1:5080/wopi/files/{fileId}"),
            editor.GetProperty("url").GetString());
        Assert.EndsWith("x-office-document.svg", editor.GetProperty("wopiHostIconUrl").GetString());

        // The user's template replaces the report's text, as the editor opens it.
        // Saved by a word processor, the template has styles and formatted runs: the report made from it outgrows the
        // master template's, and the template is larger still.
        using var chest = new MemoryStream();
        // The bytes go into an expandable MemoryStream. A stream built over a byte array has a
        // fixed size, and the edits below could not grow it.
        chest.Write(Docx("CT chest:"));
        using (var document = WordprocessingDocument.Open(chest, true))
        {
            // Adds a default paragraph style named Normal, so the template carries a styles part
            // like one saved by a word processor.
            document.MainDocumentPart!.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(new Style(new StyleName { Val = "Normal" },
                new StyleRunProperties(new RunFonts { Ascii = "Arial", HighAnsi = "Arial" }, new FontSize { Val = "22" })) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true });
            var paragraph = document.MainDocumentPart.Document!.Body!.GetFirstChild<Paragraph>()!;
            paragraph.PrependChild(new ParagraphProperties(new SpacingBetweenLines { After = "120", Line = "276" }, new Justification { Val = JustificationValues.Both }));
            paragraph.GetFirstChild<Run>()!.PrependChild(new RunProperties(new RunFonts { Ascii = "Arial", HighAnsi = "Arial" }, new Bold(), new FontSize { Val = "24" }));
            // Space = Preserve keeps the leading space of " no acute abnormality.", so the joined
            // text reads "CT chest: no acute abnormality." and not "CT chest:no…".
            paragraph.AppendChild(new Run(new RunProperties(new RunFonts { Ascii = "Arial", HighAnsi = "Arial" }, new Bold(), new FontSize { Val = "24" }), new Text(" no acute abnormality.") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
        }
        Assert.True((await UploadAsync("api/app/templates/upload-user-template", ("chest.docx", chest.ToArray()))).IsSuccessStatusCode);
        // The template is found by its uploaded name. Its "path" value is what open-with-template
        // takes.
        var template = (await _client.GetJsonAsync("api/app/templates/get-list")).EnumerateArray().Single(t => t.GetProperty("name").GetString() == "chest.docx");
        // Opening the report's file id with a template replaces the report's text with the
        // template's.
        var opened = await _client.PostJsonAsync($"api/app/wopi-web/open-with-template?templateName={Uri.EscapeDataString(template.GetProperty("path").GetString()!)}",
            new { id = fileId, wopiAction = "Edit" });
        Assert.StartsWith("http://127.0.0.1:5081/browser/editor.html", opened.GetProperty("url").GetString());

        report = await _client.GetJsonAsync($"api/app/study-report/get-study-report-by-study-identifier-and-patient-identifier?{Ids(prior)}");
        // Opening with a template is enough to mark the report as created.
        Assert.True(report.GetProperty("reportCreated").GetBoolean());
        var reportId = report.GetProperty("id").GetGuid();
        // Verification answers with supportsEdit, which must be true for this report.
        Assert.True((await _client.PostJsonAsync($"api/app/study-report/verify-report?reportId={reportId}")).GetProperty("supportsEdit").GetBoolean());
        await _client.PostJsonAsync($"api/app/study-report/re-verify-report?reportId={reportId}");
        report = await _client.GetJsonAsync($"api/app/study-report/get-study-report?id={reportId}");
        Assert.Equal(PacsHost.AdminId, report.GetProperty("reportVerifier").GetGuid());
        Assert.Equal(PacsHost.AdminId, report.GetProperty("reportReVerifier").GetGuid());
        // Verifying and then re-verifying leave two versions, with statuses 1 and 2 in that order.
        Assert.Equal([1, 2], report.GetProperty("reportVersions").EnumerateArray().Select(v => v.GetProperty("reportStatus").GetInt32()));

        var docx = await _client.GetByteArrayAsync($"api/app/study-report/get-report-docx?{Ids(prior)}");
        // The DOCX export holds the template's text and nothing of the master template's.
        Assert.Equal("CT chest: no acute abnormality.", DocxText(docx));
        var (pages, text) = Pdf(await _client.GetByteArrayAsync($"api/app/study-report/get-report-pdf?{Ids(prior)}"));
        // The styled one-paragraph report renders to exactly one PDF page.
        Assert.Equal(1, pages);
        Assert.Contains("CT chest: no acute abnormality.", text);

        // Only the reports found go into the ZIP.
        var zip = new ZipArchive(new MemoryStream(await _client.GetByteArrayAsync(
            $"api/app/study-report/get-report-docx-list?studyIdentifiers={prior.GetProperty("dicomStudyId")}&studyIdentifiers=none&patientIdentifiers={prior.GetProperty("dicomPatientId")}&patientIdentifiers=none")));
        // The pairs of identifiers set to "none" match no report and are skipped, so the archive
        // holds one entry named after the prior's accession.
        Assert.Equal(prior.GetProperty("accessionNumber").GetString() + ".docx", zip.Entries.Single().Name);

        // The newer study's report starts from the prior's verified report, under a banner.
        var current = fixture.Current;
        // The newer study's report is created only after the prior's report has been verified.
        await _client.PostJsonAsync($"api/app/study-report/create-report?{Ids(current)}");
        var currentReport = await _client.GetJsonAsync($"api/app/study-report/get-study-report-by-study-identifier-and-patient-identifier?{Ids(current)}");
        await _client.PostJsonAsync($"api/app/study-report/verify-report?reportId={currentReport.GetProperty("id")}");
        // The banner paragraph comes first, then the prior's verified text, joined by DocxText's
        // newline.
        Assert.Equal("Copied from the prior study's verified report: review before signing.\nCT chest: no acute abnormality.",
            DocxText(await _client.GetByteArrayAsync($"api/app/study-report/get-report-docx?{Ids(current)}")));
    }

    [Fact]
    public async Task The_PDF_export_puts_the_front_and_last_pages_named_by_the_settings_around_the_report()
    {
        // A fresh study id that exists only on the peer, so this host's PDF is built from the
        // peer's DOCX.
        var study = "LH-" + Guid.NewGuid().ToString("N")[..8];
        await PutOnPeerAsync(study, "P1", Docx("Letterhead test report."));
        // This first PDF, made before any front or last page is set, becomes the last-page file.
        // The final PDF therefore carries the report text twice.
        var reportPdf = await _client.GetByteArrayAsync($"api/app/study-report/get-report-pdf?studyIdentifier={study}&patientIdentifier=P1");
        // A blank 60×80 image with no text serves as the front page.
        using var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(60, 80);
        var png = new MemoryStream();
        await SixLabors.ImageSharp.ImageExtensions.SaveAsPngAsync(image, png);
        // Writing to the container's configuration changes the settings the host reads on its next
        // request. No restart is involved.
        var configuration = fixture.Host.Services.GetRequiredService<IConfiguration>();
        // Each tuple gives the setting key, a unique upload name, the content type and the bytes.
        foreach (var (setting, name, type, content) in new[] { ("Pacs.FrontPageFile", $"{study}.png", "image/png", png.ToArray()), ("Pacs.LastPageFile", $"{study}.pdf", "application/pdf", reportPdf) })
        {
            // The upload endpoint reads its file from the "streamContent" field, with the content
            // type set on that part.
            var form = new MultipartFormDataContent { { new ByteArrayContent(content) { Headers = { ContentType = new MediaTypeHeaderValue(type) } }, "streamContent", name } };
            Assert.True((await _client.PostAsync("api/app/files/upload", form)).IsSuccessStatusCode);
            // The file is looked up by its original name, which the study suffix makes unique. Its
            // id is then stored in the setting.
            configuration[$"Settings:{setting}"] = (await _client.GetJsonAsync($"api/app/files/get-list?OriginalName={name}")).Items().Single().GetProperty("id").GetString();
        }
        try
        {
            var (pages, text) = Pdf(await _client.GetByteArrayAsync($"api/app/study-report/get-report-pdf?studyIdentifier={study}&patientIdentifier=P1"));
            // Three pages: the image front page, the report's page, and the single page of the
            // last-page PDF.
            Assert.Equal(3, pages);
            // Split returns one piece more than there are matches. Two occurrences give three
            // pieces, and subtracting 1 leaves 2.
            Assert.Equal(2, text.Split("Letterhead test report.").Length - 1);
        }
        finally
        {
            // Resetting both settings to empty keeps the other tests on the shared host from
            // getting front or last pages.
            configuration["Settings:Pacs.FrontPageFile"] = configuration["Settings:Pacs.LastPageFile"] = "";
        }
    }

    [Fact]
    public async Task A_report_this_site_lacks_comes_from_the_peer_site_only_when_one_is_configured()
    {
        var study = "PS-" + Guid.NewGuid().ToString("N")[..8];
        await PutOnPeerAsync(study, "P2", Docx("Reported at the source site."));
        // The report exists only on the peer, yet the host returns it.
        Assert.Equal("Reported at the source site.", DocxText(await _client.GetByteArrayAsync($"api/app/study-report/get-report-docx?studyIdentifier={study}&patientIdentifier=P2")));
        // The peer lookup is keyed by study and patient together, so another patient id for the
        // same study finds nothing. The host answers 204 for both DOCX and PDF.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync($"api/app/study-report/get-report-docx?studyIdentifier={study}&patientIdentifier=other")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync($"api/app/study-report/get-report-pdf?studyIdentifier={study}&patientIdentifier=other")).StatusCode);

        // A second host with no peer site configured. It is disposed at the end of the method.
        await using var alone = new PacsHost();
        Assert.Equal(HttpStatusCode.NoContent, (await alone.Client().GetAsync($"api/app/study-report/get-report-docx?studyIdentifier={study}&patientIdentifier=P2")).StatusCode);
    }

    [Fact]
    public async Task Templates_are_kept_in_the_user_and_tenant_folders_and_no_path_outside_them_is_reached()
    {
        // A fresh user id, so the user's template folder starts empty.
        var user = Guid.NewGuid();
        var client = fixture.Host.Client(user);
        var userBase = await client.GetStringAsync("api/app/templates/get-user-templates-base-path");
        // For a client without a tenant, the user's folder path has the segment "host" and then
        // the user id.
        Assert.EndsWith($"/User/host/{user}/", userBase);

        // Three files uploaded in one request under the shared "files" field.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Docx("a")), "files", "a.docx" }, { new ByteArrayContent(Docx("b")), "files", "b.docx" }, { new ByteArrayContent(Docx("c")), "files", "c.docx" } };
        Assert.True((await client.PostAsync("api/app/templates/upload-user-template", form)).IsSuccessStatusCode);
        // The list comes back sorted by name.
        Assert.Equal(["a.docx", "b.docx", "c.docx"], (await client.GetJsonAsync("api/app/templates/get-list")).EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        // Renaming takes paths built on the user's base path.
        await client.PostJsonAsync($"api/app/templates/rename-template-file-or-dir?oldNamePath={userBase}a.docx&newNamePath={userBase}renamed.docx");
        // The delete endpoints are given normalized full paths of the files.
        await client.SendJsonAsync(HttpMethod.Delete, $"api/app/templates/delete-template-file-or-dir?itemPath={Path.GetFullPath(userBase + "b.docx")}");
        // The rename keeps sorting by name, so "c.docx" now comes before "renamed.docx".
        Assert.Equal(["c.docx", "renamed.docx"], (await client.GetJsonAsync("api/app/templates/get-list")).EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        await client.SendJsonAsync(HttpMethod.Delete, $"api/app/templates/delete-template-file-or-dir-many?itemPaths={Path.GetFullPath(userBase + "c.docx")}&itemPaths={Path.GetFullPath(userBase + "renamed.docx")}");
        Assert.Empty((await client.GetJsonAsync("api/app/templates/get-list")).EnumerateArray());

        // Nothing outside the template folders is read, renamed or deleted.
        foreach (var refused in new[]
                 {
                     client.GetAsync("api/app/templates/get-template-content?templateName=/etc/hostname"),
                     client.PostAsync($"api/app/templates/rename-template-file-or-dir?oldNamePath={userBase}../../../../appsettings.json&newNamePath={userBase}x.json", null),
                     client.DeleteAsync($"api/app/templates/delete-template-file-or-dir?itemPath={Path.GetFullPath("appsettings.json")}")
                 })
        {
            // All three requests are started before any is awaited, and each must be Forbidden.
            // They are an absolute system path, a rename that climbs out of the folder with "../",
            // and the application's own settings file.
            Assert.Equal(HttpStatusCode.Forbidden, (await refused).StatusCode);
        }
        // The settings file in the working directory still exists, so neither the rename nor the
        // delete reached it.
        Assert.True(File.Exists("appsettings.json"));

        // The signature is a file of the user's Signature folder, which the template list leaves out.
        var signature = Docx("Dr. Rita Roe");
        form = new MultipartFormDataContent { { new ByteArrayContent(signature), "files", "sig.docx" } };
        // folderPath places the upload in the user's Signature subfolder instead of the template
        // folder itself.
        Assert.True((await client.PostAsync($"api/app/templates/upload-user-template?folderPath={userBase}Signature/", form)).IsSuccessStatusCode);
        // The signature comes back as the Base64 of exactly the uploaded bytes.
        Assert.Equal(Convert.ToBase64String(signature), await client.GetStringAsync("api/app/templates/get-user-signature"));
        Assert.Equal("true", await (await client.PostAsync("api/app/templates/is-signature-file-exists?fileName=sig.docx", null)).Content.ReadAsStringAsync());
        // A file name that climbs out with "../" is reported as absent, not looked up.
        Assert.Equal("false", await (await client.PostAsync("api/app/templates/is-signature-file-exists?fileName=../../sig.docx", null)).Content.ReadAsStringAsync());
        // The template list leaves out the Signature folder, so it is still empty.
        Assert.Empty((await client.GetJsonAsync("api/app/templates/get-list")).EnumerateArray());

        // The tenant's templates are shared by its users, and copied into a user's folder on request.
        var tenant = Guid.Parse("8d4f3a5e-1c2b-4e6f-9a7b-0c1d2e3f4a5b");
        // The same user id as before, now inside a tenant, which gives a different base path from
        // the one checked above.
        var tenantClient = fixture.Host.Client(user, tenantId: tenant);
        form = new MultipartFormDataContent { { new ByteArrayContent(Docx("t")), "files", "tenant.docx" } };
        Assert.True((await tenantClient.PostAsync("api/app/templates/upload-tenant-templates", form)).IsSuccessStatusCode);
        // A different user of the same tenant sees the uploaded tenant template.
        Assert.Equal("tenant.docx", (await fixture.Host.Client(Guid.NewGuid(), tenantId: tenant).GetJsonAsync("api/app/templates/get-tenant-templates-list")).EnumerateArray().Single().GetProperty("name").GetString());
        // Copies the tenant's templates into the calling user's own folder.
        await tenantClient.PostJsonAsync("api/app/templates/use-instituation-templates");
        var copied = (await tenantClient.GetJsonAsync("api/app/templates/get-list")).EnumerateArray().Single();
        Assert.Equal("Instituation Templates", copied.GetProperty("name").GetString());
        // The copy is one folder entry. Listing that entry's path shows the tenant template inside
        // it.
        Assert.Equal("tenant.docx", (await tenantClient.GetJsonAsync($"api/app/templates/get-list?path={Uri.EscapeDataString(copied.GetProperty("path").GetString()!)}")).EnumerateArray().Single().GetProperty("name").GetString());
    }

    [Fact]
    public async Task The_header_fixer_fills_the_placeholders_of_the_header_template_and_gives_every_section_the_copied_header()
    {
        // The fixer is resolved from a scope, like the host's other scoped services, and the scope
        // is disposed with the test.
        using var scope = fixture.Host.Services.CreateScope();
        var fixer = scope.ServiceProvider.GetRequiredService<IReportHeaderFixer>();
        var header = await fixer.GetHeaderTemaplateStreamAsync();
        // Fills the header template's placeholders from the study. The patient name contains '<'
        // and '>', which must come back as literal characters in the text.
        await fixer.SearchAndReplaceAsync(header, new StudyDto { PatientName = "ROE^RITA <R>", DicomPatientId = "P-7", AccessionNumber = "ACC-7", Modality = "CT" });

        using (var document = WordprocessingDocument.Open(header, false))
        {
            var text = string.Join("\n", document.MainDocumentPart!.HeaderParts.Single().Header!.Elements<Paragraph>().Select(p => p.InnerText));
            // Both header paragraphs show the study's values in place of the placeholders.
            Assert.Equal("Patient: ROE^RITA <R>   ID: P-7\nAccession: ACC-7   Modality: CT", text);
        }

        // A report of two sections, the first one's properties in its last paragraph, both with the report's old header.
        using var report = new MemoryStream();
        // Two paragraphs that become two sections through the section properties added below.
        report.Write(Docx("First section.", "Second section."));
        using (var document = WordprocessingDocument.Open(report, true))
        {
            var main = document.MainDocumentPart!;
            // Adds an empty header part and takes its relationship id, which both sections will
            // reference.
            var old = main.GetIdOfPart(main.AddNewPart<HeaderPart>());
            main.HeaderParts.Single().Header = new Header(new Paragraph(new Run(new Text("Old header"))));
            main.Document!.Body!.GetFirstChild<Paragraph>()!.PrependChild(new ParagraphProperties(new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = old })));
            main.Document.Body.AppendChild(new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = old }));
        }
        // Copies the filled header into the report in place of its old header.
        await fixer.AddHeaderFromToAsync(header, report);
        using var fixedReport = WordprocessingDocument.Open(report, false);
        var copied = fixedReport.MainDocumentPart!.GetIdOfPart(fixedReport.MainDocumentPart.HeaderParts.Single());
        // After the copy the report has exactly one header part, and both sections reference it.
        Assert.Equal([copied, copied], fixedReport.MainDocumentPart.Document!.Body!.Descendants<HeaderReference>().Select(r => r.Id!.Value));
    }

    [Fact]
    public async Task A_report_signed_with_a_text_or_a_signature_file_comes_back_rewound_and_signed_once()
    {
        using var scope = fixture.Host.Services.CreateScope();
        var signer = scope.ServiceProvider.GetRequiredService<Reporting.IReportSignatureFixer>();
        // The same checks run for a signature given as text and for one taken from a signature
        // document.
        foreach (var sign in new Func<Stream, Task<Stream>>[]
                 {
                     doc => Task.FromResult(signer.InsertUserSignatureFromText(doc, "Dr. Rita Roe")),
                     doc => signer.InsertUserSignatureFromFileAsync(doc, new MemoryStream(Docx("Dr. Rita Roe")))
                 })
        {
            // A new report for each signing path, so the first path's signature cannot affect the
            // second.
            var report = new MemoryStream();
            report.Write(Docx("Impression: normal."));
            // Signed twice: the second time finds the user's signature and adds nothing.
            for (var i = 0; i < 2; i++)
            {
                // The second pass hands in the same report stream, so finding the signature then
                // depends on the first pass having written it into that stream.
                var signed = await sign(report);
                // CopyToAsync reads from the current position. A signed stream left at its end
                // would copy nothing.
                Assert.Equal(0, signed.Position);
                var read = new MemoryStream();
                await signed.CopyToAsync(read);
                var text = DocxText(read.ToArray());
                // The signature follows an empty paragraph after the report text.
                Assert.StartsWith("Impression: normal.\n\nDr. Rita Roe", text);
                // Skip(1) leaves one piece per occurrence of the name, so Single means it was
                // inserted exactly once after two signings.
                Assert.Single(text.Split("Dr. Rita Roe").Skip(1));
            }
        }
    }
}
