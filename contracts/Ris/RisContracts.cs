/*
 * Describes the messages exchanged with the RIS and the commands the PACS runs on them.
 * Distributed events carry worklist studies and order services, cancellations, and payment,
 * performer, visit and attachment changes, each with the tenant and usually the acting user. The
 * transfer-status namespace holds Mediator commands that create or update studies by accession
 * number, apply pending change operations, change transfer status and keep order services. It also
 * holds a notification for newly scheduled accessions. The Internal namespace describes replaying
 * a change captured on another site.
 */
using FluentResults;
using Mediator;
using Melteria.Pacs.Domain.Shared;
using Melteria.Pacs.Domain.Shared.Workflow;
using Melteria.Pacs.Features.Study.ChangeTransferStatus.v1;

namespace Melteria.Pacs.DistributedEventArgs
{
    /// <summary>A study of a RIS worklist item.</summary>
    public class WorkListStudyEto
    {
        /// <summary>
        /// The defaults make a bare study a Scheduled one, with an empty accession number rather
        /// than null.
        /// </summary>
        public string AccessionNumber { get; set; } = string.Empty;
        public StudyTransferStatus OrthancTransferStatus { get; set; } = StudyTransferStatus.Scheduled;

        /// <summary>The DICOM engine's studies of this accession that were deleted.</summary>
        public List<OrthancStudyDeletedDto>? DeletedOrthancStudies { get; set; }

        public DateTime? OrderDateTime { get; set; }
        public Guid? OrderId { get; set; }
        public DateTime? ScheduleDateTime { get; set; }
        public DateTime? StudyDate { get; set; }
        /// <summary>
        /// StudyTime is kept as a string, separate from the nullable StudyDate.
        /// </summary>
        public string? StudyTime { get; set; }
        public string? StudyModality { get; set; }
        public string? StudyDescription { get; set; }
    }

    /// <summary>A service (exam) of a RIS order.</summary>
    public class WorkListOrderServiceEto
    {
        public Guid OrderItemId { get; set; }
        public Guid? OrderId { get; set; }
        public string AccessionNumber { get; set; } = string.Empty;
        public string? ServiceName { get; set; }
        public Guid? PerformingPhysicianUserId { get; set; }
    }

    public class WorkListItemAddedDistributedEventEto
    {
        public Guid? TenantId { get; set; }
        /// <summary>
        /// Initialised with new(), so CurrentUser is not null unless set to null. Studies and
        /// OrderServices have no default and can be null.
        /// </summary>
        public CurrentUserEto CurrentUser { get; set; } = new();
        public List<WorkListStudyEto>? Studies { get; set; }
        public List<WorkListOrderServiceEto>? OrderServices { get; set; }
    }

    public class OrderServiceWorklistCancelledDistributedEventEto
    {
        public Guid? TenantId { get; set; }
        public CurrentUserEto CurrentUser { get; set; } = new();
        public string AccessionNumber { get; set; } = string.Empty;
    }

    public class SendWorklistToPatientPortalDistributedEventEto
    {
        public Guid? TenantId { get; set; }
        public Guid StudyId { get; set; }
    }

    public class OrderPaymentStatusUpdatedDistributedEventEto
    {
        public Guid? TenantId { get; set; }
        public CurrentUserEto CurrentUser { get; set; } = new();
        public List<string> AccessionNumbers { get; set; } = [];
        /// <summary>
        /// Both payment values are nullable, so an event may carry either, both or neither.
        /// </summary>
        public bool? IsPaymentVerified { get; set; }
        public PaymentStatus? PaymentStatus { get; set; }
    }

    public class OrderServicePerformerAssignedDistributedEventEto
    {
        public Guid? TenantId { get; set; }
        public CurrentUserEto CurrentUser { get; set; } = new();
        public Guid? PerformingPhysicianUserId { get; set; }
        public List<string>? AccessionNumbers { get; set; }
        public Guid OrderServiceId { get; set; }
    }

    public class OrderVisitInfoUpdatedDistributedEventEto
    {
        public Guid? TenantId { get; set; }
        public CurrentUserEto CurrentUser { get; set; } = new();
        public List<string> AccessionNumbers { get; set; } = [];
        public List<StudyChangeOperation>? PendingChangeOperations { get; set; }
    }

    public class OrderMedicalAttachmentsUpdatedDistributedEventEto
    {
        /// <summary>
        /// TenantId here is a non-nullable Guid, unlike the nullable TenantId of the other events,
        /// so a null host tenant cannot be expressed.
        /// </summary>
        public Guid TenantId { get; set; }
        public Guid StudyId { get; set; }
        public string? StudyUid { get; set; }
        public Guid? SourceUserId { get; set; }
        public Guid? SourceTenantId { get; set; }
        public string? SourceUsername { get; set; }
        public List<MedicalAttachedFileDto> AddedFiles { get; set; } = [];
        public List<MedicalAttachedFileDto> RemovedFiles { get; set; } = [];
        public bool ApplyDeletions { get; set; }
    }
}

namespace Melteria.Pacs.Features.Study.ChangeTransferStatus.v1
{
    using Melteria.Pacs.DistributedEventArgs;

    /// <summary>
    /// OrthancStudyId is the engine's string id; DateTime and Reason are both optional.
    /// </summary>
    public record OrthancStudyDeletedDto(string OrthancStudyId, DateTime? DateTime, string? Reason);

    /// <summary>An accession number and its transfer status, before and after.</summary>
    public record AccessionTransferStatusDto(string AccessionNumber, int FromStatusId, int ToStatusId);

    public class CreateOrUpdateStudyByAccessionNumberDto
    {
        public string Accession { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty list, unlike the nullable list on WorkListStudyEto, so it is not
        /// null.
        /// </summary>
        public List<OrthancStudyDeletedDto> DeletedOrthancStudies { get; set; } = [];
        public DateTime? OrderDateTime { get; set; }
        public Guid? OrderId { get; set; }
        public DateTime? ScheduleDateTime { get; set; }
        public DateTime? StudyDate { get; set; }
        public string? StudyTime { get; set; }
        public string? StudyModality { get; set; }
        public string? StudyDescription { get; set; }
        public StudyTransferStatus? UpdateStatusTo { get; set; }
    }

    public record StudyAccessionDto(Guid StudyId, string AccessionNumber);

    /// <summary>Creates the worklist's studies that do not exist yet and updates the others, by accession number.</summary>
    public record CreateOrUpdateStudyByAccessionNumberCommand(List<AccessionTransferStatusDto> TransferStatuses, string CorrelationId)
        : ICommand<Result<List<StudyAccessionDto>>>
    {
        /// <summary>
        /// Studies is an init property beside the positional parameters. Record equality compares
        /// these lists by reference, so two commands with equal contents held in separate lists are
        /// not equal.
        /// </summary>
        public List<CreateOrUpdateStudyByAccessionNumberDto> Studies { get; init; } = [];
    }

    /// <summary>Applies the change operations still pending on the studies.</summary>
    public record UpdateStudiesOperationCommand(List<StudyChangeOperationDto> Studies, string CorrelationId) : ICommand<Result>;

    /// <summary>
    /// The status is a plain int, so any value compiles, whereas the enum-typed fields elsewhere
    /// use StudyTransferStatus.
    /// </summary>
    public record ChangeStudyTransferStatusCommand(List<Guid> StudyIds, int TransferStatusId) : ICommand<Result>;

    public record OrderItemDto(Guid OrderItemId);

    /// <summary>Keeps a RIS order service.</summary>
    public class CreateOrUpdateOrderCommand : ICommand<Result<OrderItemDto>>
    {
        /// <summary>
        /// MiniOrder starts as a new WorkListOrderServiceEto, so it is not null by default.
        /// </summary>
        public WorkListOrderServiceEto MiniOrder { get; init; } = new();
        public Guid? TenantId { get; init; }
        public Guid? UserId { get; init; }
    }

    /// <summary>Studies of these accession numbers were scheduled in RIS.</summary>
    public class NewStudyEvent : INotification
    {
        /// <summary>
        /// A list despite the singular name. As a Mediator notification, it is published to every
        /// registered handler, and there may be none.
        /// </summary>
        public List<string> AccessionNumber { get; init; } = [];
    }
}

namespace Melteria.Pacs.JobArgs
{
    /// <summary>Puts the studies of these accession numbers on the patient portal (without report or images).</summary>
    public record UpsertSttExtFileArgs(bool IsWorklist, List<string> AccessionNumbers) : ICommand<Result>;
}

namespace Melteria.Pacs.Internal
{
    using Melteria.Pacs.Application;
    using Volo.Abp.Application.Services;

    public enum BackupChangeKind
    {
        /// <summary>
        /// The members have no explicit values, so Create is 0, Update 1 and Delete 2; inserting a
        /// member in the middle renumbers the ones after it.
        /// </summary>
        Create,
        Update,
        Delete
    }

    /// <summary>A change captured on the source site, whose side effects this site replays.</summary>
    public class ReplayPostActionsDto
    {
        public Guid StudyId { get; set; }
        public Guid? TenantId { get; set; }
        public Guid? CapturedByUserId { get; set; }
        public string? CapturedByUserName { get; set; }
        public StudyStatus NewStatus { get; set; }
        public string? ReportFilePath { get; set; }
        public BackupChangeKind ChangeKind { get; set; }
    }

    public interface IReplayPostActionsAppService : IApplicationService
    {
        /// <summary>
        /// Returns a plain Task with no result, so a failure can surface only as an exception.
        /// </summary>
        Task ApplyAsync(ReplayPostActionsDto dto);
    }
}
