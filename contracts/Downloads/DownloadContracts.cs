/*
 * Holds the contracts for preparing study downloads, retrieving studies from a branch, and getting
 * links and tokens from the DicomAuth service. A download or retrieval request is identified by a
 * RequestId that the status DTOs, the job arguments and the fetch call share, so a client can
 * request work, poll its status by that id and then fetch the result. Branch DICOM engines are
 * reached through a Refit interface that the factory builds per base URL. A small HttpClient
 * extension adds optional headers.
 */
using Melteria.Shared.Common;
using Refit;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.Pacs
{
    /// <summary>Where a prepared study download stands.</summary>
    public enum StudyDownloadStatus
    {
        /// <summary>
        /// Values are fixed explicitly, so reordering members does not renumber them; anything that
        /// stores or sends the status as a number relies on these numbers staying put.
        /// </summary>
        Queued = 0,
        Building = 1,
        Spooling = 2,
        Completed = 3,
        Cancelled = 4,
        Failed = 5
    }

    public class StudyDownloadRequestDto
    {
        public Guid StudyId { get; set; }
        public StudyDownloadType Type { get; set; }
        public string? FileName { get; set; }
    }

    public class StudyDownloadStatusDto
    {
        public Guid RequestId { get; set; }
        public Guid StudyId { get; set; }
        public StudyDownloadType Type { get; set; }
        public StudyDownloadStatus Status { get; set; }
        public int Progress { get; set; }
        public long SizeBytes { get; set; }
        public string FileName { get; set; }
        public string? FailureReason { get; set; }
        public DateTime? FetchedAt { get; set; }
        public bool AlreadyInProgress { get; set; }
    }

    public class StudyRetrievalStatusDto
    {
        public Guid RequestId { get; set; }
        public StudyRetrievalRequestStatus Status { get; set; }
        public int InstancesTotal { get; set; }
        public int InstancesDone { get; set; }
        public string? FailureReason { get; set; }
        public bool AlreadyInProgress { get; set; }
    }

    /// <summary>A branch's DICOM engine (an Orthanc of its own).</summary>
    public interface IBranchOrthancClient
    {
        /// <summary>
        /// Refit generates the implementation: {studyId} in the route is filled from the parameter
        /// of that name and URL-escaped, so the argument is the engine's string id, not a Guid.
        /// </summary>
        [Get("/studies/{studyId}")]
        Task<GetStudyResponse> GetStudyAsync(string studyId);

        /// <summary>
        /// [Body] serialises the request into the POST body, as JSON under Refit's default
        /// settings.
        /// </summary>
        [Post("/tools/find")]
        Task<List<GetStudyResponse>> FindStudiesAsync([Body] OrthancFindRequest request);

        [Get("/studies/{studyId}/instances")]
        Task<List<GetChildInstancesResponse>> GetStudyInstancesAsync(string studyId);

        /// <summary>
        /// Refit hands back the response content stream; the caller owns it and has to dispose it
        /// once the instance file is read.
        /// </summary>
        [Get("/instances/{instanceId}/file")]
        Task<Stream> GetInstanceFileAsync(string instanceId);
    }

    public interface IBranchOrthancClientFactory
    {
        /// <summary>
        /// Takes a base URL and returns a client bound to it, so each branch engine at a different
        /// address gets its own client.
        /// </summary>
        IBranchOrthancClient Create(string baseUrl);
    }

    public static class HttpClientHeaderExtensions
    {
        /// <summary>Adds the header unless the value is blank.</summary>
        public static void AddHeaderIfNotEmpty(this HttpClient httpClient, string name, string? value)
        {
            // Null, empty and whitespace values are all skipped; for example, a value of "  " adds
            // nothing.
            if (!string.IsNullOrWhiteSpace(value))
            {
                // These are the client's default headers, so the value goes on every later request
                // sent through this HttpClient. A second call with the same name adds another
                // value rather than replacing the first.
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
            }
        }
    }
}

namespace Melteria.Pacs.Pacs
{
    public interface IStudyDownloadAppService : IApplicationService
    {
        Task<ResultDto<StudyDownloadStatusDto>> RequestDownloadAsync(StudyDownloadRequestDto input);
        Task<ResultDto<StudyDownloadStatusDto>> GetDownloadStatusAsync(Guid requestId);
        Task<ResultDto<List<StudyDownloadStatusDto>>> GetMyDownloadsAsync();
        Task<IRemoteStreamContent> FetchAsync(Guid requestId);
    }

    public interface IStudyRetrievalAppService : IApplicationService
    {
        Task<ResultDto<StudyRetrievalStatusDto>> RequestRetrievalAsync(Guid studyId);
        Task<ResultDto<StudyRetrievalStatusDto>> GetRetrievalStatusAsync(Guid studyId);
    }
}

namespace Melteria.Pacs.JobArgs
{
    public class StudyDownloadJobArgs
    {
        /// <summary>
        /// Init-only, so the arguments are fixed once the job is queued. RequestId links the job to
        /// the request that the status DTOs report, and a null TenantId follows ABP's use of null
        /// for the host.
        /// </summary>
        public Guid RequestId { get; init; }
        public Guid? TenantId { get; init; }
    }

    public class StudyRetrievalJobArgs
    {
        public Guid RequestId { get; init; }
        public Guid? TenantId { get; init; }
    }
}

namespace Melteria.Pacs.Security
{
    public class GetDownloadUrlRequest
    {
        /// <summary>The study's id in the DICOM engine.</summary>
        public string DicomEngineId { get; set; } = string.Empty;
        public string? Filename { get; set; }
    }

    public class GetDownloadUrlResponse
    {
        public string Token { get; set; }
        public string DownloadUrl { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    public class ViewTokenStudy
    {
        public string? DicomUid { get; set; }
        public string? DicomEngineId { get; set; }
    }

    public class GetViewTokenRequest
    {
        /// <summary>
        /// Starts as an empty list, so Studies is not null unless a caller sets it that way. Each
        /// entry may carry a DICOM uid, an engine id or both, as both are nullable.
        /// </summary>
        public List<ViewTokenStudy> Studies { get; set; } = [];
    }

    public class GetViewTokenResponse
    {
        public string Token { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    public class GetUploadUrlRequest
    {
        public string? StudyInstanceUid { get; set; }
    }

    public class GetUploadUrlResponse
    {
        public string Token { get; set; }
        public string UploadUrl { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>Links to download a study's images, from the DicomAuth service.</summary>
    public interface IDownloadTokenService : IApplicationService
    {
        Task<GetDownloadUrlResponse> GetArchiveUrlAsync(GetDownloadUrlRequest request);
        Task<GetDownloadUrlResponse> GetMediaUrlAsync(GetDownloadUrlRequest request);
    }

    /// <summary>A token to view studies in the viewer, from the DicomAuth service.</summary>
    public interface IViewTokenService : IApplicationService
    {
        Task<GetViewTokenResponse> GetViewTokenAsync(GetViewTokenRequest request);
    }

    /// <summary>A link to upload images of a study, from the DicomAuth service.</summary>
    public interface IUploadTokenService : IApplicationService
    {
        Task<GetUploadUrlResponse> GetUploadUrlAsync(GetUploadUrlRequest request);
    }
}
