using Melteria.Pacs.Domain.Shared;
using Melteria.Pacs.Domain.Shared.Workflow;
using Melteria.Pacs.Features.Study.AssignUsers.v1;

namespace Melteria.Pacs.Entities;

/// <summary>What RIS changes on a study: its worklist item, transfer workflow, payment, readers and order attachments.</summary>
public partial class Study
{
    public StudyWorkflow? CurrentWorkflow { get; protected set; }

    /// <summary>The order's attachments, as RIS last sent them.</summary>
    public HashSet<StudyFile> OrderMedicalAttachments { get; set; } = new(OrderMedicalAttachmentValueComparer.Instance);

    /// <summary>A study scheduled in RIS, known by its accession number until its images arrive.</summary>
    public static Study CreateWorklistItem(Guid id, string accessionNumber, Guid branchId, DateTime studyDate) =>
        new()
        {
            Id = id,
            DicomStudyId = string.Empty,
            DicomPatientId = string.Empty,
            StudyId = string.Empty,
            AccessionNumber = accessionNumber,
            BranchId = branchId,
            StudyDate = studyDate,
            StudyDateTimeAtOrigin = studyDate,
            IsWorkListItem = true,
            Status = EStudyStatus.Scheduled
        };

    /// <summary>Takes the worklist item's modality and description where the study has none, and its date for a worklist item.</summary>
    public void UpdateFromWorklist(string? modality, string? description, DateTime? studyDate)
    {
        Modality = string.IsNullOrWhiteSpace(Modality) ? modality ?? string.Empty : Modality;
        StudyDescription = string.IsNullOrWhiteSpace(StudyDescription) ? description ?? string.Empty : StudyDescription;
        StudyDate = IsWorkListItem && studyDate.HasValue ? studyDate.Value : StudyDate;
    }

    public StudyChangeOperationDto ApplyWorkflowStateTransition(StudyTransferStatus status, StudyTransferStatusUpdatedDomainEvent domainEvent)
    {
        CurrentWorkflow = new StudyWorkflow(status, DateTime.UtcNow);
        AddLocalEvent(domainEvent);
        return new StudyChangeOperationDto(Id, AccessionNumber);
    }

    /// <summary>Moves the study to the transfer status, raising <see cref="StudyTransferStatusUpdatedDomainEvent"/>.</summary>
    public StudyChangeOperationDto ApplyWorkflowStateTransition(StudyTransferStatus status) =>
        ApplyWorkflowStateTransition(status, new StudyTransferStatusUpdatedDomainEvent(Id, status));

    /// <summary>Puts each user in the reading slot it names; the other slots keep their users.</summary>
    public StudyChangeOperationDto PerformUserReassignment(IEnumerable<UserEditDto> users, string correlationId)
    {
        var slots = new[] { AssignedUserId, SecondAssignedUserId, ThirdAssignedUserId };
        foreach (var user in users.Where(u => u.Slot is >= 0 and < 3))
        {
            slots[user.Slot] = user.UserId;
        }

        AssignToUser(slots[0], slots[1], slots[2]);
        return new StudyChangeOperationDto(Id, AccessionNumber);
    }

    /// <summary>Applies a change operation of RIS: a user to the first reading slot, or a transfer status.</summary>
    public StudyChangeOperationDto ApplyChangeOperation(StudyChangeOperation operation, string correlationId) => operation switch
    {
        AssignStudyToPerformerChangeOperation o => PerformUserReassignment([new UserEditDto(0, UserRole.None, o.PerformingPhysician.UserFullName, o.PerformingPhysician.UserId)], correlationId),
        AssignStudyToTranscribeChangeOperation o => PerformUserReassignment([new UserEditDto(0, UserRole.None, o.TranscribeUser.UserFullName, o.TranscribeUser.UserId)], correlationId),
        AssignStudyToCodeAssignerChangeOperation o => PerformUserReassignment([new UserEditDto(0, UserRole.None, o.CodeAssignerUser.UserFullName, o.CodeAssignerUser.UserId)], correlationId),
        TransferStudyStatusChangeOperation o => ApplyWorkflowStateTransition(StudyTransferStatus.FromId(o.TransferStatusId)),
        _ => new StudyChangeOperationDto(Id, AccessionNumber)
    };

    public void VerifyPayment(string correlationId) => SetPaymentStatus(PaymentStatus.Paid, null);

    public void RevertPaymentVerification(string correlationId) => SetPaymentStatus(PaymentStatus.Due, null);
}

/// <summary>Two order attachments are the same file when their path, name and type are.</summary>
public class OrderMedicalAttachmentValueComparer : IEqualityComparer<StudyFile>
{
    public static readonly OrderMedicalAttachmentValueComparer Instance = new();

    public bool Equals(StudyFile? x, StudyFile? y) =>
        x?.FilePath == y?.FilePath && x?.OriginalName == y?.OriginalName && x?.ContentType == y?.ContentType;

    public int GetHashCode(StudyFile obj) => HashCode.Combine(obj.FilePath, obj.OriginalName, obj.ContentType);
}
