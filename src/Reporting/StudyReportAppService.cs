/*
 * Application service that keeps one report record per study and patient pair and records who
 * created, verified and re-verified it and when. It maps reports to DTOs and can fill in creator
 * names. It turns DOCX reports into a PDF or a zip download. Private helpers check uploaded Word
 * packages by throwing UserFriendlyException at Warning level instead of returning false, and
 * another writes a custom document property into a DOCX stream in place. Entity changes below are
 * made on tracked entities, with no explicit update call.
 */
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using Melteria.Pacs.Reporting.Wopi;
using Melteria.Pacs.Reporting.WopiAbstractions;
using OpenXmlValidator = DocumentFormat.OpenXml.Validation.OpenXmlValidator;

namespace Melteria.Pacs.Reporting;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using SixLabors.ImageSharp;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Security.Claims;
using CustomProperties = DocumentFormat.OpenXml.CustomProperties;

public partial class StudyReportAppService : PacsAppService, IStudyReportAppService
{
    private readonly IRepository<StudyReport, Guid> Repository;
    private readonly IRepository<LocalUser, Guid> UsersRepository;
    private readonly IRepository<Study, Guid> StudyRepository;
    private readonly IRepository<Branch,Guid> BranchRepository;
    public StudyReportAppService(IRepository<StudyReport, Guid> repository,IRepository<LocalUser,Guid> usersRepository,IRepository<Study,Guid> studyRepository, IRepository<Branch, Guid> branchRepository)
    {
        Repository = repository;
        UsersRepository = usersRepository;
        StudyRepository = studyRepository;
        BranchRepository = branchRepository;
    }

    /// <summary>
    /// A report is inserted only when the AnyAsync check finds none for the exact study and patient
    /// pair; otherwise the call returns without changes.
    /// </summary>
    public async Task CreateAsync(string studyIdentifier, string patientIdentifier)
    {
        if (await Repository.AnyAsync(x =>
            x.StudyIdentifier == studyIdentifier && x.PatientIdentifier == patientIdentifier)
            .ConfigureAwait(false))
        {
            return;
        }

        await Repository.InsertAsync(StudyReport.Create(GuidGenerator.Create(), studyIdentifier, patientIdentifier))
            .ConfigureAwait(false);
    }

    public async Task<StudyReportDto> GetStudyReportAsync(Guid id)
    {
        // The second argument asks the repository to load details, so ReportVersions are available
        // to the mapper; an unknown id makes GetAsync throw rather than return null.
        var entity = await Repository.GetAsync(x => x.Id == id, true).ConfigureAwait(false);

        return entity.MapToDto();
    }

    public async Task<StudyReportDto> GetStudyReportByStudyIdentifierAndPatientIdentifierAsync(
        string studyIdentifier, string patientIdentifier)
    {
        var report = await Repository
            .GetAsync(x => x.StudyIdentifier == studyIdentifier && x.PatientIdentifier == patientIdentifier, true)
            .ConfigureAwait(false);

        // The query is filtered to the distinct creator ids of the report's versions and is passed
        // on unevaluated; the mapper's lookups enumerate it.
        var users = (await UsersRepository.GetQueryableAsync().ConfigureAwait(false))
            .Where(x => report.ReportVersions.Select(m => m.CreatorId).Distinct().Contains(x.Id));

        return report.MapToDtoWithUserName(users);
    }

    public async Task CreateReportAsync(string studyIdentifier, string patientIdentifier)
    {
        var report = await Repository
            .GetAsync(x => x.StudyIdentifier == studyIdentifier && x.PatientIdentifier == patientIdentifier, true)
            .ConfigureAwait(false);

        // Only the first call records the creator and time; later calls leave them unchanged.
        // CurrentUser.Id.Value throws for a caller with no user id.
        if (report.ReportCreated)
        {
            return;
        }
        report.MarkAsCreated(CurrentUser.Id.Value, DateTime.UtcNow);
    }

    /// <summary>
    /// Every path returns the same view model; only the first verification stores the verifier and
    /// UTC time, and repeat calls keep the original values.
    /// </summary>
    public async Task<FileViewModel> VerifyReportAsync(Guid reportId)
    {
        var returnVal = new FileViewModel
        {
            SupportsEdit = true,
            SupportsView = true,
            IconUri = new Uri("file.ico", UriKind.Relative)
        };

        var report = await Repository.GetAsync(x => x.Id == reportId, true).ConfigureAwait(false);

        if (report.ReportVerifier.HasValue)
        {
            return returnVal;
        }
        report.SetReportVerifier(CurrentUser.Id.Value, DateTime.UtcNow);
        return returnVal;
    }

    /// <summary>
    /// Same pattern as verification, but it reads and writes only the re-verifier fields.
    /// </summary>
    public async Task<FileViewModel> ReVerifyReportAsync(Guid reportId)
    {
        var returnVal = new FileViewModel
        {
            SupportsEdit = true,
            SupportsView = true,
            IconUri = new Uri("file.ico", UriKind.Relative)
        };

        var report = await Repository.GetAsync(x => x.Id == reportId, true).ConfigureAwait(false);

        if (report.ReportReVerifier.HasValue)
        {
            return returnVal;
        }
        report.SetReportReVerifier(CurrentUser.Id.Value, DateTime.UtcNow);
        return returnVal;
    }

    /// <summary>
    /// Opens the package read-only and runs the validator. The list of validation errors is not
    /// examined, so the method returns true whenever opening and validating raise no exception, and
    /// it never returns false. The stream position is not reset afterwards.
    /// </summary>
    private bool IsValidWordFile(Stream file)
    {
        try
        {
            using (var document = WordprocessingDocument.Open(file, false))
            {
                new OpenXmlValidator().Validate(document);
            }
        }
        catch (Exception ex)
        {
            throw new UserFriendlyException("Word file is corrupted! " + ex.Message, logLevel: LogLevel.Warning);
        }
        return true;
    }

    /// <summary>
    /// Decodes every image with ImageSharp and throws on the first that fails. It returns false
    /// when all images load and never returns true.
    /// </summary>
    private bool HasCorruptImages(Stream file)
    {
        try
        {
            using (var document = WordprocessingDocument.Open(file, false))
            {
                var mainPart = document.MainDocumentPart;
                // ToList gives a mutable copy so header and footer images can be appended to the
                // main part's images.
                var imageParts = mainPart.ImageParts.ToList();
                imageParts.AddRange(mainPart.HeaderParts.SelectMany(p => p.ImageParts));
                imageParts.AddRange(mainPart.FooterParts.SelectMany(p => p.ImageParts));

                foreach (var imagePart in imageParts)
                {
                    try
                    {
                        using (var imageStream = imagePart.GetStream())
                        using (Image.Load(imageStream))
                        {
                        }
                    }
                    catch (Exception)
                    {
                        // This throw happens inside the outer try, so the outer catch wraps it
                        // again and the final message is the prefix followed by this same text.
                        throw new UserFriendlyException("Word file is corrupted!", logLevel: LogLevel.Warning);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            throw new UserFriendlyException("Word file is corrupted! " + ex.Message, logLevel: LogLevel.Warning);
        }
        return false;
    }

    private bool IsZipArchiveValid(Stream zipToOpen)
    {
        // Rewinding first lets a stream that was already read be checked from the start.
        zipToOpen.Position = 0;
        try
        {
            // leaveOpen is true so disposing the archive does not close the caller's stream.
            using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read, true))
            {
                // Enumerating and opening every entry makes a malformed archive throw here instead
                // of later.
                foreach (var entry in archive.Entries)
                {
                    using (entry.Open())
                    {
                    }
                }
            }
            // On success the stream is rewound again, so the next reader starts at the beginning.
            zipToOpen.Position = 0;
            return true;
        }
        catch (Exception ex)
        {
            throw new UserFriendlyException("Word file is corrupted! " + ex.Message, logLevel: LogLevel.Warning);
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The stream must be seekable and writable
    /// because the package is opened for editing and saved back into it.
    /// </summary>
    private Task AddCustomProperty(Stream stream, string propertyName, string propertyValue)
    {
        if (stream == null || string.IsNullOrWhiteSpace(propertyName) || propertyValue == null)
        {
            throw new ArgumentException("Invalid arguments.");
        }

        stream.Position = 0;
        using (var document = WordprocessingDocument.Open(stream, true))
        {
            // A document without a custom properties part gets one, and an empty part gets a
            // Properties root, so the lookup below always has a container.
            var customPropertiesPart = document.CustomFilePropertiesPart ?? document.AddCustomFilePropertiesPart();
            customPropertiesPart.Properties ??= new CustomProperties.Properties();
            var properties = customPropertiesPart.Properties;

            var existing = properties.Cast<CustomProperties.CustomDocumentProperty>()
                .FirstOrDefault(p => p.Name?.Value == propertyName);
            // Removing an existing property of the same name first means the value is replaced,
            // not duplicated.
            if (existing != null)
            {
                properties.RemoveChild(existing);
            }

            var newProperty = new CustomProperties.CustomDocumentProperty
            {
                VTLPWSTR = new VTLPWSTR(propertyValue),
                FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}",
                Name = propertyName,
                PropertyId = (properties.Any()
                    ? properties.OfType<CustomProperties.CustomDocumentProperty>().Max(p => p.PropertyId.Value)
                    : 1) + 1
            };

            properties.AppendChild(newProperty);
            properties.Save();
        }
        // Disposing the document above writes the package into the stream; rewinding then lets
        // callers read the edited file from the start.
        stream.Position = 0;
        return Task.CompletedTask;
    }

    public async Task<RemoteStreamContent> GetReportPdfAsync(string studyIdentifier, string patientIdentifier)
    {
        // The DOCX content is disposed when this method returns, after its stream has been handed
        // to the composer.
        using var docx = await GetReportDocxAsync(studyIdentifier, patientIdentifier).ConfigureAwait(false);
        if (docx == null)
        {
            // A missing report yields null rather than an exception.
            return null;
        }
        var pdf = await LazyServiceProvider.LazyGetRequiredService<StudyReportPdfComposer>()
            .ComposeAsync(docx.GetStream(), docx.FileName).ConfigureAwait(false);

        // The PDF keeps the DOCX base name, for example report.docx becomes report.pdf.
        return new RemoteStreamContent(new MemoryStream(pdf), Path.ChangeExtension(docx.FileName, ".pdf"),
            MediaTypeNames.Application.Pdf);
    }

    public async Task<RemoteStreamContent> GetReportDocxListAsync(string[] studyIdentifiers, string[] patientIdentifiers)
    {
        // The arrays are paired by index, so element i of each names one report.
        if (studyIdentifiers.Length != patientIdentifiers.Length)
        {
            throw new ArgumentException("The number of study identifiers must match the number of patient identifiers.");
        }

        var list = new List<RemoteStreamContent>();
        for (var i = 0; i < studyIdentifiers.Length; i++)
        {
            var content = await GetReportDocxAsync(studyIdentifiers[i], patientIdentifiers[i]).ConfigureAwait(false);
            // Pairs with no report are skipped. When none is found the result is an archive with
            // no entries.
            if (content != null)
            {
                list.Add(content);
            }
        }

        return CreateZipRemoteStreamContent(list);
    }

    /// <summary>
    /// Takes ownership of the contents: each one is disposed right after it is copied into its
    /// entry.
    /// </summary>
    private RemoteStreamContent CreateZipRemoteStreamContent(List<RemoteStreamContent> contents)
    {
        var memoryStream = new MemoryStream();
        using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
        {
            foreach (var content in contents)
            {
                // A null file name becomes "file". Equal names are not made unique, so the archive
                // can hold several entries with the same name.
                using (var entryStream = archive.CreateEntry(content.FileName ?? "file").Open())
                {
                    content.GetStream().CopyTo(entryStream);
                }
                content.Dispose();
            }
        }

        // The archive is disposed before this line, which completes it in the stream; leaveOpen
        // keeps the stream usable, and rewinding lets the response be read from the start.
        memoryStream.Position = 0;
        return new RemoteStreamContent(memoryStream, "archive.zip", MediaTypeNames.Application.Zip);
    }
}

/// <summary>
/// MapToDto always leaves each version's user name empty. MapToDtoWithUserName joins the creator's
/// Name and Surname with a space. A missing user or missing parts become empty strings, so an
/// unknown creator yields a single space.
/// </summary>
public static class StudyReportMapper
{
    public static StudyReportDto MapToDto(this StudyReport studyReport) =>
        new StudyReportDto(studyReport.Id,
            studyReport.StudyIdentifier,
            studyReport.PatientIdentifier,
            studyReport.ReportCreated,
            studyReport.ReportCreator,
            studyReport.ReportCreationDateTime,
            studyReport.ReportVerifier,
            studyReport.ReportVerifiedDateTime,
            studyReport.ReportReVerifier,
            studyReport.ReportReVerifiedDateTime,
            studyReport.ReportStatus,
            studyReport.ReportVersions.Select(x =>
                new ReportVersionDto(x.ReportFileName, x.ReportStatus, x.CreatorId, string.Empty, x.DateTime)).ToList());


    public static StudyReportDto MapToDtoWithUserName(this StudyReport studyReport, IEnumerable<LocalUser> users)
    {
        return new StudyReportDto(studyReport.Id,
            studyReport.StudyIdentifier,
            studyReport.PatientIdentifier,
            studyReport.ReportCreated,
            studyReport.ReportCreator,
            studyReport.ReportCreationDateTime,
            studyReport.ReportVerifier,
            studyReport.ReportVerifiedDateTime,
            studyReport.ReportReVerifier,
            studyReport.ReportReVerifiedDateTime,
            studyReport.ReportStatus,
            studyReport.ReportVersions.Select(x =>
                new ReportVersionDto(x.ReportFileName, x.ReportStatus, x.CreatorId,
                    string.Join(" ", users.FirstOrDefault(m => m.Id == x.CreatorId)?.Name ?? string.Empty,
                        users.FirstOrDefault(m => m.Id == x.CreatorId)?.Surname ?? string.Empty),
                    x.DateTime)).ToList());
    }
}
