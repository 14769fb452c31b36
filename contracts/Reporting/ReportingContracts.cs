using Volo.Abp.Application.Services;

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
        Task<bool> IsSignatureFileExistsAsync(string fileName);
        Task<Stream> GetUserSignatureStreamAsync();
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
