/*
 * Defines how studies travel through the PACS. StudyDto is the full read model with patient,
 * report, assignment, payment, portal and AI fields, while CreateStudyDto is the inbound shape
 * with mostly optional values. Reads go through Mediator queries and writes through commands, each
 * with its own FluentResults response. IStudyAppService gathers the operations that clients call
 * and returns ResultDto or paged results. Statistics take a separate query of optional filters and
 * return a whole list rather than a page.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Ai;
using Melteria.Pacs.AiValidation;
using Melteria.Pacs.Application;
using Melteria.Shared.Common;
using Melteria.UserManagement.Domain.Enums;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Pacs
{
    /// <summary>
    /// FullAuditedEntityDto supplies the Guid Id and the audit fields. DicomStudyId, StudyId,
    /// StudyUid and AccessionNumber are separate string identifiers kept beside it.
    /// </summary>
    public class StudyDto : FullAuditedEntityDto<Guid>
    {
        public Guid? TenantId { get; set; }
        public string DicomStudyId { get; set; }
        public string DicomPatientId { get; set; }
        public string? StudyUid { get; set; }
        /// <summary>
        /// Both collections default to empty, so a study without files or reports gives empty
        /// lists, not null.
        /// </summary>
        public IReadOnlyList<StudyFileDto> StudyFiles { get; set; } = [];
        public List<Reporting.StudyReportDto> StudyReports { get; set; } = [];
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string PatientSex { get; set; }
        public string SecondaryLanguagePatientName { get; set; }
        public string PatientMobile { get; set; }
        public string PatientIdentityNumber { get; set; }
        public string PatientEmail { get; set; }
        /// <summary>
        /// PatientAge is a string, not a number, here and in the other study DTOs.
        /// </summary>
        public string PatientAge { get; set; }
        public bool PatientHasHistory { get; set; }
        public string Code { get; set; }
        public string Institution { get; set; }
        public string Comment { get; set; }
        public string InsuranceCompanyName { get; set; }
        public string AccessionNumber { get; set; }
        public DateTime StudyDate { get; set; }
        public string StudyId { get; set; }
        public string ReferringPhysician { get; set; }
        public string Modality { get; set; }
        public string StudyDescription { get; set; }
        public long ImagesCount { get; set; }
        public string MachineAeTitle { get; set; }
        public string Branch { get; set; }
        public string BranchLocalIpDns { get; set; }
        public bool IsBranchRetrievalConfigured { get; set; }
        public StudyStatus StudyStatus { get; set; }
        public Guid? ReportReporterId { get; set; }
        public Guid? ReportVerifierId { get; set; }
        public Guid? ReportReVerifierId { get; set; }
        public DateTime? ReportReportedDateTime { get; set; }
        public DateTime? ReportVerifiedDateTime { get; set; }
        public DateTime? ReportReVerifiedDateTime { get; set; }
        public string ReportReporterName { get; set; }
        public string ReportVerifierName { get; set; }
        public string ReportReVerifierName { get; set; }
        public string? StudyNote { get; set; }
        public DateTime? LastReceived { get; set; }
        /// <summary>
        /// Three assignment slots, each an id with a separate name string, the same shape as the
        /// three slots of the auto-assign rule.
        /// </summary>
        public Guid? AssignedUserId { get; set; }
        public Guid? SecondAssignedUserId { get; set; }
        public Guid? ThirdAssignedUserId { get; set; }
        public string AssignedUserName { get; set; }
        public string SecondAssignedUserName { get; set; }
        public string ThirdAssignedUserName { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public bool ReadyForDelivery { get; set; }
        public bool IsWorkListItem { get; set; }
        public PriorityStatus Priority { get; set; }
        /// <summary>
        /// Suspended is a flag of its own beside the nullable SuspendedData; these types do not tie
        /// the two together.
        /// </summary>
        public SuspendedDataDto? SuspendedData { get; set; }
        public bool Suspended { get; set; }
        public bool SendToPortal { get; set; }
        public bool SendDicomToPortal { get; set; }
        public LateralityEnum Laterality { get; set; }
        public List<StudyDiagnosisDto> Diagnoses { get; set; } = [];
        public string? AIResult { get; set; }
        public string? AICriticalityReport { get; set; }
        public string? AIResultData { get; set; }
        public AiValidationStatusEnum AiValidationStatus { get; set; }
        public string? AiValidationReason { get; set; }
        public AiFindingsStatusEnum AiFindingsStatus { get; set; }
        public string? AiFindings { get; set; }
        public string? AiFindingsData { get; set; }
        public MultiRegionStatusEnum MultiRegionStatus { get; set; }
        public string? DetectedRegions { get; set; }
    }

    public class StudyFileDto
    {
        public string ContentType { get; set; }
        public string FilePath { get; set; }
        public string OriginalName { get; set; }
        public DateTime? UploadedAt { get; set; }
    }

    /// <summary>
    /// Positional record whose three booleans come first, so arguments must follow that order;
    /// swapping two of them still compiles.
    /// </summary>
    public record SuspendedDataDto(bool MissingScanImages, bool MissingOldScans, bool MissingPatientHistoryOrReport, string? Comment);

    public class StudyDiagnosisDto
    {
        public Guid DiagnosisId { get; set; }
        public string Title { get; set; }
        public string? Details { get; set; }
    }

    /// <summary>
    /// Positional record with ten values; equality compares all of them.
    /// </summary>
    public record StudyLogDto(Guid StudyId, Guid? CreatorId, string UserName, string FullName, StudyActionType Action, string ActionDescription,
        DateTime CreationTime, string BranchName, PriorityStatus StudyPriority, StudyStatus StudyStatus);

    public class PatientHistoryStudyDto : FullAuditedEntityDto<Guid>
    {
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string PatientSex { get; set; }
        public string PatientAge { get; set; }
        public string Code { get; set; }
        public DateTime StudyDate { get; set; }
        public string? StudyNote { get; set; }
        public string StudyId { get; set; }
        public string DicomPatientId { get; set; }
        public string DicomStudyId { get; set; }
        public string BranchLocalIpDns { get; set; }
        public string StudyDescription { get; set; }
        public string Modality { get; set; }
        public StudyStatus StudyStatus { get; set; }
        public bool Suspended { get; set; }
    }

    /// <summary>A study as another service sends it.</summary>
    public class CreateStudyDto
    {
        public DateTime StudyDate { get; set; }
        public string StudyId { get; set; }
        public string DicomPatientId { get; set; }
        public string DicomStudyId { get; set; }
        public string? MachineAeTitle { get; set; }
        /// <summary>
        /// Branch here is the branch's Guid, whereas StudyDto.Branch is a string.
        /// </summary>
        public Guid? Branch { get; set; }
        public string? Code { get; set; }
        public string? Institution { get; set; }
        public string? Comment { get; set; }
        public string? InsuranceCompanyName { get; set; }
        public string? AccessionNumber { get; set; }
        public string? Modality { get; set; }
        public string? StudyDescription { get; set; }
        public string? PatientId { get; set; }
        public string? PatientName { get; set; }
        public string? SecondaryLanguagePatientName { get; set; }
        public string? PatientSex { get; set; }
        public string? PatientMobile { get; set; }
        public string? PatientEmail { get; set; }
        public string? PatientAge { get; set; }
        public string? ReferringPhysician { get; set; }
        public long ImagesCount { get; set; }
        /// <summary>
        /// The nullable fields let a sender leave a value out, whereas StudyDto holds a plain
        /// PaymentStatus and plain bools.
        /// </summary>
        public PaymentStatus? PaymentStatus { get; set; }
        public bool? ReadyForDelivery { get; set; }
        public bool IsWorkListItem { get; set; }
        /// <summary>
        /// Priority and Laterality are not nullable, so an unset value is the enum's zero member;
        /// ExamDurationInMinutes likewise defaults to 0.
        /// </summary>
        public PriorityStatus Priority { get; set; }
        public bool? SendToPortal { get; set; }
        public bool? SendDicomToPortal { get; set; }
        public string? ExamRoom { get; set; }
        public decimal ExamDurationInMinutes { get; set; }
        public LateralityEnum Laterality { get; set; }
        public string? PatientTitle { get; set; }
        public string? OrderCode { get; set; }
        public string? StudyUid { get; set; }
        public string? PatientIdentityNumber { get; set; }
    }

    /// <summary>
    /// Reads by the Guid Id and is answered with a FluentResults Result.
    /// </summary>
    public class GetStudyQuery : IQuery<Result<StudyDto>>
    {
        public Guid StudyId { get; set; }
    }

    /// <summary>Finds a study by its DICOM engine id.</summary>
    public class GetStudyByDicomIdQuery : ICommand<Result<StudyDto>>
    {
        /// <summary>
        /// Named a query but typed as a Mediator ICommand, so its handler implements the command
        /// handler interface rather than the query one. StudyId here is a string.
        /// </summary>
        public string StudyId { get; set; }
    }

    public class GetStudyListQuery : PagedAndSortedResultRequestDto, IQuery<PagedResultDto<StudyDto>>
    {
        /// <summary>Searching one patient's studies (by PatientID) also leaves out the branch filter.</summary>
        public string? PatinetId { get; set; }
        /// <summary>
        /// Defaults of DateTime.MinValue and DateTime.MaxValue let a request set only one end of
        /// the range.
        /// </summary>
        public DateTime StudyDateFrom { get; set; } = DateTime.MinValue;
        public DateTime StudyDateTo { get; set; } = DateTime.MaxValue;
        public bool MatchCancelledStudies { get; set; }
        /// <summary>
        /// LoggedInBranchId is a plain Guid, so an unset value is Guid.Empty; BranchId is a
        /// nullable array that can hold several branches.
        /// </summary>
        public Guid LoggedInBranchId { get; set; }
        public Guid? LoggedInUserId { get; set; }
        public EUserBranchView? ViewType { get; set; }
        public Guid[]? BranchId { get; set; }
    }

    public class GetStudyLogQuery : PagedAndSortedResultRequestDto, IQuery<PagedResultDto<StudyLogDto>>
    {
        public Guid StudyId { get; set; }
    }

    /// <summary>
    /// Takes no parameters. The answer is a bare list of modality strings, not a Result.
    /// </summary>
    public class GetModalityListQuery : IQuery<List<string>>
    {
    }

    /// <summary>
    /// Three optional search inputs on top of ABP paging and sorting.
    /// </summary>
    public class GetPatientHistoryListQuery : PagedAndSortedResultRequestDto, IQuery<PagedResultDto<PatientHistoryStudyDto>>
    {
        public string? SearchInput { get; set; }
        public string? PatientId { get; set; }
        public string? AccessionNumber { get; set; }
    }

    /// <summary>A patient's studies, newest first, a page at a time.</summary>
    public class PriorStudyRequestDto : IQuery<PagedResultDto<StudyDto>>
    {
        /// <summary>The patient's DICOM id.</summary>
        public string PatientId { get; set; }
        /// <summary>
        /// Paging uses Page and PageSize rather than ABP's SkipCount and MaxResultCount, with
        /// defaults of page 1 and size 10.
        /// </summary>
        public int PageSize { get; set; } = 10;
        public int Page { get; set; } = 1;
    }

    /// <summary>Counts the study's images again, by one or, seeking the truth, from the DICOM engine.</summary>
    public class ChangeImagesCount : ICommand<Result>
    {
        public Guid StudyId { get; set; }
        public bool SeekTruth { get; set; }
    }

    /// <summary>
    /// Carries only the study's Guid; the time to record is not part of the command.
    /// </summary>
    public class SetLastReceived : ICommand<Result>
    {
        public Guid StudyId { get; set; }
    }

    /// <summary>A series of a study is complete, so that a study unit of its order can be signed.</summary>
    public class CreateSignedStudyUnitCommand : ICommand<Result>
    {
        public Guid StudyId { get; set; }
    }

    public class MedicalAttachedFileDto
    {
        /// <summary>
        /// Holds only the file's Guid; the event that carries these lists holds no other data about
        /// the file.
        /// </summary>
        public Guid FileId { get; set; }
    }

    public interface IStudyAppService : IApplicationService
    {
        Task<PagedResultDto<StudyDto>> GetListAsync(GetStudyListQuery input);
        Task<ResultDto<StudyDto>> GetAsync(Guid id);
        /// <summary>
        /// There are two ways to read a study by id. GetAsync wraps the study in a ResultDto, while
        /// GetStudyByIdAsync returns a nullable StudyDto, so a caller of the latter checks for
        /// null.
        /// </summary>
        Task<StudyDto?> GetStudyByIdAsync(Guid id);
        /// <summary>
        /// Takes the engine's string id, as DeleteDicomAsync does, unlike the Guid-keyed GetAsync
        /// and DeleteAsync.
        /// </summary>
        Task<ResultDto<StudyDto>> GetByDicomIdAsync(string dicomStudyId);
        Task<PagedResultDto<StudyLogDto>> GetStudyLogAsync(GetStudyLogQuery input);
        Task<List<string>> GetModalityListAsync();
        Task<PagedResultDto<PatientHistoryStudyDto>> GetPatientHistoryListAsync(GetPatientHistoryListQuery input);
        Task<PagedResultDto<StudyDto>> GetPriorStudiesAsync(PriorStudyRequestDto input);
        Task<ResultDto> MarkMultiRegionReviewedAsync(Guid studyId);
        Task<ResultDto<StudyDto>> UpdateAsync(UpdateStudyDto input);
        Task<ResultDto> ChangeStatusAsync(ChangeStudyStatusCommand input);
        Task<ResultDto> RollbackReportStatusAsync(Guid studyId);
        Task<ResultDto> AssignToUserAsync(AssignToUserCommand input);
        Task<ResultDto> ChangeListOfStudiesPriorityAsync(ChangeListOfStudiesPriorityCommand input);
        Task<ResultDto<bool>> ChangeBranchAsync(ChangeBranchCommand input);
        Task<ResultDto> SuspendAsync(SuspendStudyCommand input);
        /// <summary>
        /// UnSuspendAsync needs only the id, while SuspendAsync takes a command.
        /// </summary>
        Task<ResultDto> UnSuspendAsync(Guid studyId);
        Task<ResultDto> SetStudyNoteAsync(SetStudyNoteCommand input);
        Task<ResultDto<bool>> DeleteAsync(Guid id);
        Task<ResultDto> DeleteDicomAsync(string dicomStudyId);
        Task<ResultDto> AddDiagnosisAsync(AddStudyDiagnosisCommand input);
        Task<PagedResultDto<StudyDiagnosisDto>> GetStudyDiagnosisAsync(Guid studyId);
        /// <summary>
        /// UpdateDiagnosisAsync answers with a DiagnosisDto, whereas reading a study's diagnoses
        /// gives pages of StudyDiagnosisDto.
        /// </summary>
        Task<ResultDto<DiagnosisDto>> UpdateDiagnosisAsync(UpdateDiagnosisDto input);
        Task<ResultDto<bool>> AttachFileAsync(AttachFileToStudyCommand input);
        Task<ResultDto<bool>> AttachFilesToStudiesAsync(AttachFilesToStudiesCommand input);
        Task<ResultDto> DeleteFileAsync(DeleteFileFromStudyCommand input);
        /// <summary>
        /// Merge and split each come as a pair: a validation or plan call that returns a DTO, and
        /// the action itself.
        /// </summary>
        Task<ResultDto<MergeStudiesValidationDto>> ValidateMergeStudiesAsync(ValidateMergeStudiesQuery input);
        Task<ResultDto> MergeStudiesAsync(MergeStudiesCommand input);
        Task<ResultDto<SplitStudyPlanDto>> GetSplitPlanAsync(Guid studyId);
        Task<ResultDto> SplitStudyAsync(SplitStudyCommand input);
    }
}

namespace Melteria.Pacs.Studies.Shared
{
    public class GetStudyStatisticsQuery : IQuery<ListResultDto<StudyDto>>
    {
        /// <summary>
        /// Every filter is optional. The lists take several ids, and the report dates come in Start
        /// and End pairs, one pair per report stage.
        /// </summary>
        public List<Guid>? DoctorIds { get; set; }
        public List<Guid>? AssignedId { get; set; }
        public List<Guid>? BranchIds { get; set; }
        /// <summary>
        /// StudyStatus is a string here, not the StudyStatus enum used on StudyDto; Modality and
        /// Urgency are strings as well.
        /// </summary>
        public string? StudyStatus { get; set; }
        public string? Modality { get; set; }
        public string? Urgency { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? StartReportCreateDate { get; set; }
        public DateTime? EndReportCreateDate { get; set; }
        public DateTime? StartReportReVerifyDate { get; set; }
        public DateTime? EndReportReVerifyDate { get; set; }
        public DateTime? StartReportVerifyDate { get; set; }
        public DateTime? EndReportVerifyDate { get; set; }
        public DateTime? StartReportReportDate { get; set; }
        public DateTime? EndReportReportDate { get; set; }
    }
}

namespace Melteria.Pacs.Statistics
{
    public interface IStudyStatisticsAppService : IApplicationService
    {
        /// <summary>
        /// The parameter type is written as Studies.Shared.GetStudyStatisticsQuery, which resolves
        /// because Melteria.Pacs encloses this namespace. ListResultDto returns the whole list
        /// without paging.
        /// </summary>
        Task<ListResultDto<StudyDto>> GetStudyStatisticsAsync(Studies.Shared.GetStudyStatisticsQuery input);
    }
}
