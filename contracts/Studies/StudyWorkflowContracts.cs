/*
 * Declares the requests and results that the study workflow passes through the mediator. Each
 * command names its response type through ICommand, so its handler answers with a FluentResults
 * Result, some of them carrying a value. The requests cover a study's fields, status, priority,
 * branch, assignment, suspension, note, files, diagnoses and deletion. The file also holds the
 * file DTOs and the file service contract, and the event payloads sent to other services when a
 * study's status, suspension or assignment changes. It ends with the arguments of two background
 * jobs.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Application;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.Pacs
{
    /// <summary>A change of a study's fields; a null field keeps the stored value.</summary>
    public class UpdateStudyDto : ICommand<Result<StudyDto>>
    {
        public string DicomStudyId { get; set; }
        public DateTime? StudyDate { get; set; }
        /// <summary>
        /// This StudyId is an optional string field of the study, while the other commands use a
        /// Guid StudyId to pick the study.
        /// </summary>
        public string? StudyId { get; set; }
        public bool? IsWorkListItem { get; set; }
        public bool? ReadyForDelivery { get; set; }
        public Guid? Branch { get; set; }
        public long? ImagesCount { get; set; }
        public PaymentStatus? PaymentStatus { get; set; }
        public string? Modality { get; set; }
        public string? MachineAeTitle { get; set; }
        public string? PatientId { get; set; }
        public string? PatientName { get; set; }
        public string? SecondaryLanguagePatientName { get; set; }
        public string? PatientSex { get; set; }
        public string? PatientMobile { get; set; }
        public string? PatientAge { get; set; }
        public string? PatientEmail { get; set; }
        public string? PatientIdentityNumber { get; set; }
        public string? Code { get; set; }
        public string? Institution { get; set; }
        public string? Comment { get; set; }
        public string? AccessionNumber { get; set; }
        public string? ReferringPhysician { get; set; }
        public string? StudyDescription { get; set; }
        public string? InsuranceCompanyName { get; set; }
        public PriorityStatus? Priority { get; set; }
        public bool? SendToPortal { get; set; }
        public bool? SendDicomToPortal { get; set; }
        /// <summary>
        /// Unlike the fields above, this is a plain bool, so it has no keep-the-stored-value state:
        /// an omitted value and false are the same.
        /// </summary>
        public bool RemoveAssignedUser { get; set; }
    }

    /// <summary>
    /// The response carries only success or failure, with no value.
    /// </summary>
    public class ChangeStudyStatusCommand : ICommand<Result>
    {
        public Guid StudyId { get; set; }
        public StudyStatus Status { get; set; }
    }

    public class RollbackReportStatusCommand : ICommand<Result>
    {
        public Guid StudyId { get; set; }
    }

    /// <summary>
    /// The positional parameters are lower-case, so the record's properties are named studyIds,
    /// userId and assigneePermission. The one user and permission go with every listed study, and
    /// the type allows a null userId.
    /// </summary>
    public record AssignToUserCommand(List<Guid> studyIds, Guid? userId, StudyAssigneePermissions assigneePermission) : ICommand<Result>;

    public class ChangeListOfStudiesPriorityCommand : ICommand<Result>
    {
        /// <summary>
        /// Starts as an empty list, so a request that omits it holds no studies rather than null.
        /// </summary>
        public List<Guid> StudyIds { get; set; } = [];
        public PriorityStatus Priority { get; set; }
    }

    public record ChangeBranchCommand(Guid studyId, Guid branchId) : ICommand<Result<bool>>;

    /// <summary>
    /// The three reason flags are independent, so any mix of them, or none, can be sent with or
    /// without a Comment.
    /// </summary>
    public class SuspendStudyCommand : ICommand<Result>
    {
        public Guid StudyId { get; set; }
        public bool MissingOldScans { get; set; }
        public bool MissingPatientHistoryOrReport { get; set; }
        public bool MissingScanImages { get; set; }
        public string? Comment { get; set; }
    }

    public class UnSuspendStudyCommand : ICommand<Result>
    {
        public Guid StudyId { get; set; }
    }

    public class SetStudyNoteCommand : ICommand<Result>
    {
        public Guid StudyId { get; set; }
        public string? StudyNote { get; set; }
    }

    /// <summary>
    /// Names the study by its Guid, while DeleteDicomCommand below takes the DICOM engine's string
    /// id.
    /// </summary>
    public class DeleteStudyCommand : ICommand<Result<bool>>
    {
        public Guid StudyId { get; set; }
    }

    /// <summary>Deletes a study's images from the DICOM engine; StudyId is the engine's id of the study.</summary>
    public class DeleteDicomCommand : ICommand<Result>
    {
        public string StudyId { get; set; }
    }

    /// <summary>
    /// Any IEnumerable is accepted, and the type does not rule out duplicate ids or an empty
    /// sequence.
    /// </summary>
    public record AddStudyDiagnosisCommand(Guid StudyId, IEnumerable<Guid> diagnosisIds) : ICommand<Result>;

    /// <summary>
    /// The answer is a page, not a Result, so this query has no failure value of its own.
    /// </summary>
    public class GetStudyDiagnosisQuery : IQuery<PagedResultDto<StudyDiagnosisDto>>
    {
        public Guid StudyId { get; set; }
    }

    /// <summary>
    /// Has the same shape as the Diagnosis entity: Id, a Title and optional Details.
    /// </summary>
    public class DiagnosisDto : EntityDto<Guid>
    {
        public string Title { get; set; }
        public string? Details { get; set; }
    }

    /// <summary>A change of a master diagnosis; a null field keeps the stored value.</summary>
    public class UpdateDiagnosisDto : ICommand<ResultDto<DiagnosisDto>>
    {
        /// <summary>
        /// Id picks the diagnosis and is never null, unlike the fields it changes.
        /// </summary>
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public string? Details { get; set; }
    }

    public class FileUploadDto
    {
        public bool Result { get; set; }

        /// <summary>The file's path in the blob store.</summary>
        public string FileName { get; set; }
        /// <summary>
        /// Kept apart from FileName, which is the blob path, so the name the file was uploaded
        /// under is not lost.
        /// </summary>
        public string OriginalName { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>
    /// Takes the FileUploadDto that IFilesAppService.Upload returns, so the file is uploaded first
    /// and attached afterwards.
    /// </summary>
    public record AttachFileToStudyCommand(Guid studyId, FileUploadDto fileUploadDto) : ICommand<Result<bool>>;

    /// <summary>
    /// Attaches the same uploaded file to every listed study.
    /// </summary>
    public record AttachFilesToStudiesCommand(List<Guid> studyIds, FileUploadDto fileUploadDto) : ICommand<Result<bool>>;

    /// <summary>Removes the study's file whose path is FileId.</summary>
    public class DeleteFileFromStudyCommand : ICommand<Result>
    {
        public Guid StudyId { get; set; }
        /// <summary>
        /// A string path matching FileUploadDto.FileName, not a Guid.
        /// </summary>
        public string FileId { get; set; }
    }

    /// <summary>Sends the study's report (and images) to the patient portal.</summary>
    public record SendDicomToPatientPortalCommand(Guid Id, string PatientMobile, string PatientEmail) : ICommand<Result>
    {
        /// <summary>
        /// Gives the positional Id the StudyId name used by the other study commands.
        /// </summary>
        public Guid StudyId => Id;
        /// <summary>
        /// The init-only flags default to false when not set.
        /// </summary>
        public bool UpdateOldData { get; init; }
        public bool OverrideSent { get; init; }
        public bool OverrideDicomEligibility { get; init; }
        /// <summary>
        /// WithDicom and WithReport are nullable, so a handler can tell a value that was not given
        /// from an explicit false.
        /// </summary>
        public bool? WithDicom { get; init; }
        public bool? WithReport { get; init; }
    }

    public class FilesDto : EntityDto<Guid>
    {
        public string? Code { get; set; }
        public string? Description { get; set; }
        public string ContentType { get; set; }
        public string FilePath { get; set; }
        public string OriginalName { get; set; }
    }

    /// <summary>
    /// Adds an optional date range and text fields to the paging and sorting; each is nullable, so
    /// a request may give any subset of them.
    /// </summary>
    public class GetFilesListDto : PagedAndSortedResultRequestDto
    {
        public DateTime? DatetimeFrom { get; set; }
        public DateTime? DatetimeTo { get; set; }
        public string? Description { get; set; }
        public string? Code { get; set; }
        public string? OriginalName { get; set; }
        public string? FilePath { get; set; }
    }

    /// <summary>
    /// Has the fields of FilesDto without the Id, which the service assigns.
    /// </summary>
    public class CreateUpdateFilesDto
    {
        public string? Code { get; set; }
        public string? Description { get; set; }
        public string ContentType { get; set; }
        public string FilePath { get; set; }
        public string OriginalName { get; set; }
    }

    /// <summary>The files kept in the blob store named by the setting Pacs.StorageProvider.</summary>
    public interface IFilesAppService : ICrudAppService<FilesDto, Guid, GetFilesListDto, CreateUpdateFilesDto>
    {
        Task<FileUploadDto> Upload(IRemoteStreamContent streamContent);
        /// <summary>
        /// Returns a Tuple of the file and its bytes; DownloadFileAsync below reshapes it.
        /// </summary>
        Task<Tuple<FilesDto, byte[]>> DownloadFile(Guid id);

        /// <summary>The file and its content, as the report's PDF composer takes them.</summary>
        async Task<(FilesDto File, byte[] Content)> DownloadFileAsync(Guid id)
        {
            // The default interface method lets implementations provide only DownloadFile; it
            // deconstructs the Tuple into a named value tuple, and ConfigureAwait(false) keeps the
            // continuation off the caller's context.
            var (file, content) = await DownloadFile(id).ConfigureAwait(false);
            return (file, content);
        }
    }
}

namespace Melteria.Pacs.DistributedEventArgs
{
    /// <summary>
    /// Both members are nullable, so an event raised with no signed-in user can still be sent.
    /// </summary>
    public class CurrentUserEto
    {
        public Guid? Id { get; set; }
        public string? UserName { get; set; }
    }

    /// <summary>The fields that identify a study to the other services.</summary>
    public abstract class StudyDistributedEventEto
    {
        /// <summary>
        /// A null TenantId stands for the host side in ABP's multi-tenancy.
        /// </summary>
        public Guid? TenantId { get; set; }
        public CurrentUserEto CurrentUser { get; set; }
        public string DicomStudyId { get; set; }
        public string DicomPatientId { get; set; }
        public string StudyUid { get; set; }
        public string AccessionNumber { get; set; }
    }

    public class StudyStatusUpdatedDistributedEventEto : StudyDistributedEventEto
    {
        public StudyStatus StudyStatus { get; set; }
        public string? ReportFilePath { get; set; }
        public Guid? ReportReporterId { get; set; }
        public Guid? ReportVerifierId { get; set; }
        public Guid? ReportReVerifierId { get; set; }
    }

    public class StudySuspensionChangedDistributedEventEto : StudyDistributedEventEto
    {
        public bool IsSuspended { get; set; }
    }

    /// <summary>
    /// The three user ids match the three assigned slots of AutoAssignPerformingPhysician.
    /// </summary>
    public class StudyAssignmentChangedDistributedEventEto : StudyDistributedEventEto
    {
        public bool IsAssigned { get; set; }
        public Guid? FirstAssignedUserId { get; set; }
        public Guid? SecondAssignedUserId { get; set; }
        public Guid? ThirdAssignedUserId { get; set; }
    }
}

namespace Melteria.Pacs.JobArgs
{
    /// <summary>
    /// The command has no tenant field, so the tenant travels beside it in the job arguments.
    /// </summary>
    public class SendToPortalJobArgs
    {
        public Guid? TenantId { get; init; }
        public SendDicomToPatientPortalCommand SendToPatientPortalCommand { get; init; }
    }

    public class AiValidationJobArgs
    {
        /// <summary>
        /// Both ids are non-nullable; only the tenant may be absent.
        /// </summary>
        public Guid StudyId { get; init; }
        public Guid ActionMakerUserId { get; init; }
        public Guid? TenantId { get; init; }
    }
}
