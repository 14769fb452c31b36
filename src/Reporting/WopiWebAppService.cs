/*
 * Produces WOPI client URLs for stored report files and rewrites a report's content from a Word
 * template. GetReportAsync resolves the stored file and builds a host URL for the current tenant
 * pointing at the files endpoint. It then asks discovery for the action URL and the application
 * icon. OpenWithTemplate rewrites the report file on disk first and only then calls
 * GetReportAsync. Both private helpers open the template read-only and the report for editing with
 * the Open XML SDK, and they rewind both streams before and after their work.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Melteria.Pacs.Reporting.WopiAbstractions;
using Melteria.Pacs.Reporting.WopiCore.Models.SecurityToken;
using Melteria.Pacs.Reporting.WopiCore.Security;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.MultiTenancy;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using System;
using Microsoft.Extensions.DependencyInjection;
using WopiHost.Discovery;
using WopiHost.Discovery.Enumerations;
using WopiHost.Url;
using System.Globalization;

namespace Melteria.Pacs.Reporting;

public class WopiWebAppService : ApplicationService, IWopiWebAppService
{
    private readonly IDiscoverer Discoverer;
    private readonly IWopiStorageProvider StorageProvider;
    private readonly WopiOptions WopiOptions;
    /// <summary>
    /// A new builder is created on every access, always with an en-US UI language and bound to the
    /// injected discoverer.
    /// </summary>
    public WopiUrlBuilder UrlGenerator => new WopiUrlBuilder(Discoverer, new WopiUrlSettings() { UiLlcc = new CultureInfo("en-US") });
    private readonly IReportHeaderFixer ReportHeaderFixer;
    private IStudyAppService StudyAppService;


    public WopiWebAppService(IDiscoverer discoverer, IWopiStorageProvider storageProvider, WopiOptions wopiOptions, IReportHeaderFixer reportHeaderFixer, IStudyAppService studyAppService)
    {
        Discoverer = discoverer;
        StorageProvider = storageProvider;
        WopiOptions = wopiOptions;
        ReportHeaderFixer = reportHeaderFixer;
        StudyAppService = studyAppService;
    }

    public async Task<WopiWebGetFileResultDto> GetReportAsync(WopiWebGetFileDto wopiWebGetFileDto)
    {
        // The match is case-sensitive, and an action string that names no enum member throws
        // before any storage access.
        var wopiActionEnum = Enum.Parse<WopiActionEnum>(wopiWebGetFileDto.WopiAction);

        var wopiFile = StorageProvider.GetWopiFile(wopiWebGetFileDto.Id);
        // Discovery lookups take the bare extension, so ".docx" becomes "docx".
        var fileExtension = wopiFile.Extension.TrimStart('.');

        var tenantStore = LazyServiceProvider.GetRequiredService<ITenantStore>();
        // If no tenant is found, the name is empty and the configured host URL is used unchanged.
        var tenantName = (await tenantStore.FindAsync((CurrentTenant.Id ?? Guid.Empty)).ConfigureAwait(false))?.Name ?? string.Empty;
        var tenantHostUri = WopiOptions.HostUrl;
        if (!string.IsNullOrEmpty(tenantName))
        {
            // For a tenant named t1 and a host on non-default port 8443, the result is the same
            // scheme with host "t1.<host>:8443". On a default port, no port is written.
            var portForUri = this.WopiOptions.HostUrl.IsDefaultPort ? string.Empty : ":" + this.WopiOptions.HostUrl.Port;
            var hostWithTenant = tenantName + '.' + this.WopiOptions.HostUrl.Host + portForUri;
            // Only the scheme, host and port survive, so any path in HostUrl is not carried into
            // the tenant URL.
            tenantHostUri = new Uri(tenantHostUri.Scheme + "://" + hostWithTenant);
        }

        // The absolute path "/wopi/files/{id}" replaces any path on the base URI.
        var fileUrl = await UrlGenerator
            .GetFileUrlAsync(fileExtension, new Uri(tenantHostUri, $"/wopi/files/{wopiWebGetFileDto.Id}"), wopiActionEnum)
            .ConfigureAwait(false);
        var iconUrl = await Discoverer.GetApplicationFavIconAsync(fileExtension).ConfigureAwait(false);

        return new WopiWebGetFileResultDto(fileUrl, iconUrl);
    }

    public async Task<WopiWebGetFileResultDto> OpenWithTemplate(string templateName, WopiWebGetFileDto wopiWebGetFileDto)
    {
        // The template stays open for the whole method because its bytes are copied again at the
        // end.
        using var templateStream = new FileStream(templateName, FileMode.Open, FileAccess.Read, FileShare.Read);

        // The report is opened for asynchronous read-write so that the Open XML package can be
        // edited in place.
        var wopiFile = StorageProvider.GetWopiFile(wopiWebGetFileDto.Id);
        using Stream reportStream = new FileStream(wopiFile.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, true);

        await ReplaceReportContent(templateStream, reportStream).ConfigureAwait(false);
        // Disposing here flushes the saved package and releases the file handle before
        // GetReportAsync runs and before the file is written again below.
        await reportStream.DisposeAsync().ConfigureAwait(false);

        var wopiActionEnum = Enum.Parse<WopiActionEnum>(wopiWebGetFileDto.WopiAction);
        var reportResultDto = await this.GetReportAsync(wopiWebGetFileDto);


        using var memoryStream = new NonTimeoutMemoryStream();
        // ReplaceReportContent leaves the template rewound to position 0, so this copies the whole
        // template file.
        await templateStream.CopyToAsync(memoryStream);

        var memoryBytes = memoryStream.ToArray();
        // The report path ends up holding exactly these template bytes.
        File.WriteAllBytes(wopiFile.Path, memoryBytes);

        return new WopiWebGetFileResultDto(reportResultDto?.Url, reportResultDto.WopiHostIconUrl);
    }

    /// <summary>
    /// Appends a page-break paragraph to the report body, followed by clones of every template body
    /// element, including the template's SectionProperties. The original report content is kept in
    /// place.
    /// </summary>
    private async Task InsertTemplateAfterContent(Stream template, Stream reportStream)
    {
        template.Position = 0;
        reportStream.Position = 0;

        using var sourceDoc = WordprocessingDocument.Open(template, false);
        using var destDoc = WordprocessingDocument.Open(reportStream, true);
        // Each child is cloned again before appending, because the Open XML SDK refuses to append
        // an element that already has a parent.
        var newParContent = sourceDoc.MainDocumentPart.Document.Body.CloneNode(true) as Body;
        var destBody = destDoc.MainDocumentPart.Document.Body;

        destBody.AppendChild(new Paragraph(new Run(new Break() { Type = BreakValues.Page })));

        foreach (var child in newParContent.Elements())
        {
            var newChild = child.CloneNode(true);
            destBody.AppendChild(newChild);
        }

        destDoc.MainDocumentPart.Document.Save();

        template.Position = 0;
        reportStream.Position = 0;

        // All of the work is synchronous, and the method only awaits a completed task.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the report body with the template's body while keeping the report's own page
    /// layout.
    /// </summary>
    private async Task ReplaceReportContent(Stream template, Stream reportStream)
    {
        template.Position = 0;
        reportStream.Position = 0;

        using var sourceDoc = WordprocessingDocument.Open(template, false);
        using var destDoc = WordprocessingDocument.Open(reportStream, true);
        var newParContent = sourceDoc.MainDocumentPart.Document.Body.CloneNode(true) as Body;
        var destBody = destDoc.MainDocumentPart.Document.Body;

        // The report's last SectionProperties is cloned before the body is cleared, because
        // removing the children would otherwise lose it.
        var existingSectionProps = destBody.Elements<SectionProperties>().LastOrDefault()?.CloneNode(true) as SectionProperties;

        // Remove all existing content
        destBody.RemoveAllChildren();

        // Add new content from template body (excluding SectionProperties)
        foreach (var child in newParContent.Elements())
        {
            // The template's section properties are dropped only when the report had its own.
            // Otherwise they are copied like any other element.
            if (existingSectionProps != null && child is SectionProperties)
                continue;
            destBody.AppendChild(child.CloneNode(true));
        }

        // Append SectionProperties at the end if it existed
        if (existingSectionProps != null)
            destBody.AppendChild(existingSectionProps);

        // Saving writes the edited main part back into the report stream.
        destDoc.MainDocumentPart.Document.Save();

        // Both streams are rewound so that callers can read them again from the start.
        template.Position = 0;
        reportStream.Position = 0;

        await Task.CompletedTask.ConfigureAwait(false);
    }
}
