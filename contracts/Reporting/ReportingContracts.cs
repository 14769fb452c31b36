using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.Pacs
{
    /// <summary>A memory stream that a reader may take its time with (timeouts are not supported, as in MemoryStream).</summary>
    public class NonTimeoutMemoryStream : MemoryStream
    {
        public NonTimeoutMemoryStream()
        {
        }

        public NonTimeoutMemoryStream(byte[] buffer) : base(buffer)
        {
        }
    }

    /// <summary>Fills a report's header with a study's values and moves headers between documents.</summary>
    public interface IReportHeaderFixer : IApplicationService
    {
        Task SearchAndReplaceAsync(Stream document, StudyDto studyDto);
        Task AddHeaderFromToAsync(Stream srcStream, Stream dstStream);
        Task RemoveHeadersAsync(Stream stream);
        Task<NonTimeoutMemoryStream> GetHeaderTemaplateStreamAsync();
    }
}

namespace Melteria.Pacs.Reporting
{
    /// <summary>Signs a report with the current user's signature.</summary>
    public interface IReportSignatureFixer
    {
        Task<Stream?> GetUserSignatureStreamAsync();
        Task<Stream> InsertUserSignatureFromFileAsync(Stream docToBeSigned, Stream userSignature);
        Stream InsertUserSignatureFromText(Stream docToBeSigned, string userSignature);
    }

    /// <summary>The report templates of the user and the tenant, and the user's signature.</summary>
    public interface ITemplatesAppService : IApplicationService
    {
        Task<string?> GetUserSignatureAsync();
        Task<Stream> GetUserSignatureStreamAsync();
        Task<string> GetTemplateContentAsync(string templateName);
        Task<List<TemplateResult>> GetListAsync(string path);
        Task UseInstituationTemplatesAsync();
        Task DeleteTemplateFileOrDirAsync(string itemPath);
        Task DeleteTemplateFileOrDirManyAsync(List<string> itemPaths);
        Task<string> GetUserTemplatesBasePathAsync();
        Task<string> GetTenantTemplatesBasePathAsync();
        Task RenameTemplateFileOrDirAsync(string oldNamePath, string newNamePath);
        Task UploadUserTemplateAsync(string folderPath, List<RemoteStreamContent> files);
        Task<bool> IsSignatureFileExistsAsync(string fileName);
        Task<List<TemplateResult>> GetTenantTemplatesListAsync(string path);
        Task UploadTenantTemplatesAsync(string folderPath, List<RemoteStreamContent> files);
    }

    /// <summary>A folder or a file of the templates.</summary>
    public record TemplateResult(string Type, string Name, string Path);

    public record ReportVersionDto(string ReportFileName, ReportStatusEnum ReportStatus, Guid? CreatorId, string CreatorName, DateTime DateTime);

    public record StudyReportDto(Guid Id, string StudyIdentifier, string PatientIdentifier, bool ReportCreated, Guid? ReportCreator,
        DateTime? ReportCreationDateTime, Guid? ReportVerifier, DateTime? ReportVerifiedDateTime, Guid? ReportReVerifier,
        DateTime? ReportReVerifiedDateTime, ReportStatusEnum ReportStatus, List<ReportVersionDto> ReportVersions);

    /// <summary>The report of a study, by its DICOM study and patient ids: record, verification and its document as DOCX and PDF.</summary>
    public interface IStudyReportAppService : IApplicationService
    {
        Task CreateAsync(string studyIdentifier, string patientIdentifier);
        Task<StudyReportDto> GetStudyReportAsync(Guid id);
        Task<StudyReportDto> GetStudyReportByStudyIdentifierAndPatientIdentifierAsync(string studyIdentifier, string patientIdentifier);
        Task CreateReportAsync(string studyIdentifier, string patientIdentifier);
        Task<Wopi.FileViewModel> VerifyReportAsync(Guid reportId);
        Task<Wopi.FileViewModel> ReVerifyReportAsync(Guid reportId);
        Task<RemoteStreamContent> GetReportPdfAsync(string studyIdentifier, string patientIdentifier);
        Task<RemoteStreamContent> GetReportDocxListAsync(string[] studyIdentifiers, string[] patientIdentifiers);
        Task<RemoteStreamContent?> GetReportDocxAsync(string studyIdentifier, string patientIdentifier);
    }

    public class WopiWebGetFileDto
    {
        /// <summary>The document's id: its encoded name in WOPI storage.</summary>
        public string Id { get; set; }

        /// <summary>A WopiActionEnum name, such as Edit or View.</summary>
        public string WopiAction { get; set; }
    }

    public record WopiWebGetFileResultDto(string Url, Uri WopiHostIconUrl);

    /// <summary>The editor's address for a report document.</summary>
    public interface IWopiWebAppService : IApplicationService
    {
        Task<WopiWebGetFileResultDto> GetReportAsync(WopiWebGetFileDto wopiWebGetFileDto);
        Task<WopiWebGetFileResultDto> OpenWithTemplate(string templateName, WopiWebGetFileDto wopiWebGetFileDto);
    }
}

namespace Melteria.Pacs.Reporting.Wopi
{
    public class FileViewModel
    {
        public bool SupportsEdit { get; set; }
        public bool SupportsView { get; set; }
        public Uri IconUri { get; set; }
    }
}

namespace Melteria.Pacs.Reporting.WopiCore.Security
{
    public enum Permission
    {
        Create,
        Read,
        Write,
        Delete
    }

    public class WopiAuthorizationRequirement(Permission permission)
    {
        public Permission Permission { get; } = permission;
    }
}

namespace Melteria.Pacs.Reporting.WopiAbstractions
{
    /// <summary>Bound from Wopi:StorageProviderOptions: where the report documents are kept.</summary>
    public class WopiStorageProviderOptions
    {
        public string RootPath { get; set; } = "";
    }

    /// <summary>A document kept for the WOPI editor.</summary>
    public interface IWopiFile
    {
        string Path { get; }
        string Extension { get; }
        Task<bool> ExistsAsync();
        Task<Stream> GetFileStreamAsync();
        Stream GetReadStream();
    }

    /// <summary>The documents kept for the WOPI editor, by name (relative to the root) or by id (the encoded name).</summary>
    public interface IWopiStorageProvider
    {
        IWopiFile GetWopiFile(string id);
        Task<IWopiFile> GetWopiFileAsync(string name);
        Task<IWopiFile> CreateNewAsync(string name, Stream stream);
    }
}
