using Volo.Abp.Application.Services;

namespace Melteria.Pacs.Ai
{
    public class PendingAiStudyDto
    {
        /// <summary>The study's id.</summary>
        public Guid StudyUid { get; set; }

        public Guid? TenantId { get; set; }

        /// <summary>When the study was queued for the AI, in Unix seconds.</summary>
        public long QueuedAt { get; set; }
    }

    public class ClaimAiStudyDto
    {
        public Guid StudyUid { get; set; }
    }

    public class ClaimAiStudyResultDto
    {
        public bool Claimed { get; set; }
    }

    public class PostAiResultDto
    {
        public Guid StudyUid { get; set; }

        /// <summary>"Failed" when the classifier could not read the image.</summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>The classifier's answer as it gave it.</summary>
        public string RawJson { get; set; } = string.Empty;

        /// <summary>"normal" or "abnormal".</summary>
        public string Assessment { get; set; } = string.Empty;

        public List<object> Findings { get; set; } = [];
    }

    /// <summary>The calls of the chest X-ray AI worker: the studies waiting for it, claiming one, its image and the result.</summary>
    public interface IChestXrayAiAppService : IApplicationService
    {
        Task<List<PendingAiStudyDto>> GetPendingStudiesAsync();
        Task<ClaimAiStudyResultDto> ClaimAsync(ClaimAiStudyDto input);
        Task<byte[]> GetStudyImageAsync(Guid studyUid);
        Task PostResultAsync(PostAiResultDto input);
    }
}

namespace Melteria.Pacs.AiValidation
{
    public class AiFindingsAdvisory
    {
        /// <summary>Whether the report disagrees with the AI's findings on the images.</summary>
        public bool? Discrepancy { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    /// <summary>The AI report validator's verdict.</summary>
    public class AiValidationResult
    {
        public bool IsValid { get; set; }
        public string Reason { get; set; } = string.Empty;
        public AiFindingsAdvisory? AiFindingsAdvisory { get; set; }
    }
}
