using System.Text.Json.Serialization;
using Melteria.Pacs.Domain.Shared.Workflow;

namespace Melteria.Pacs.Domain.Shared
{
    /// <summary>Where a study stands in the transfer of its images between RIS, the modality and the PACS.</summary>
    public class StudyTransferStatus : IEquatable<StudyTransferStatus>
    {
        public static readonly StudyTransferStatus Scheduled = new(1, nameof(Scheduled));
        public static readonly StudyTransferStatus ReadyToExport = new(2, nameof(ReadyToExport));
        public static readonly StudyTransferStatus Cancelled = new(3, nameof(Cancelled));

        private static readonly StudyTransferStatus[] All = [Scheduled, ReadyToExport, Cancelled];

        [JsonConstructor]
        public StudyTransferStatus(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }

        public static StudyTransferStatus FromId(int id) =>
            All.FirstOrDefault(s => s.Id == id) ?? throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown study transfer status.");

        public bool Equals(StudyTransferStatus? other) => other is not null && other.Id == Id;
        public override bool Equals(object? obj) => Equals(obj as StudyTransferStatus);
        public override int GetHashCode() => Id;
    }

    /// <summary>The study's current state in its transfer workflow.</summary>
    public record StudyWorkflow(StudyTransferStatus State, DateTime ChangedAt);

    /// <summary>Raised when a study's transfer status changes.</summary>
    public record StudyTransferStatusUpdatedDomainEvent(Guid StudyId, StudyTransferStatus Status);

    /// <summary>A change made to a study, with the operations it still leaves to apply.</summary>
    public record StudyChangeOperationDto(Guid StudyId, string AccessionNumber)
    {
        public List<StudyChangeOperation> PendingChangeOperations { get; init; } = [];
    }
}

namespace Melteria.Pacs.Domain.Shared.Workflow
{
    /// <summary>A user named by RIS in a change operation.</summary>
    public class WorkflowUserDto
    {
        public Guid? UserId { get; set; }
        public string UserFullName { get; set; } = string.Empty;
    }

    /// <summary>A change RIS asks for on a study; its JSON names its kind in <c>$type</c>.</summary>
    [JsonPolymorphic]
    [JsonDerivedType(typeof(AssignStudyToPerformerChangeOperation), nameof(AssignStudyToPerformerChangeOperation))]
    [JsonDerivedType(typeof(AssignStudyToTranscribeChangeOperation), nameof(AssignStudyToTranscribeChangeOperation))]
    [JsonDerivedType(typeof(AssignStudyToCodeAssignerChangeOperation), nameof(AssignStudyToCodeAssignerChangeOperation))]
    [JsonDerivedType(typeof(TransferStudyStatusChangeOperation), nameof(TransferStudyStatusChangeOperation))]
    public abstract class StudyChangeOperation
    {
    }

    public class AssignStudyToPerformerChangeOperation : StudyChangeOperation
    {
        public WorkflowUserDto PerformingPhysician { get; set; } = new();
    }

    public class AssignStudyToTranscribeChangeOperation : StudyChangeOperation
    {
        public WorkflowUserDto TranscribeUser { get; set; } = new();
    }

    public class AssignStudyToCodeAssignerChangeOperation : StudyChangeOperation
    {
        public WorkflowUserDto CodeAssignerUser { get; set; } = new();
    }

    public class TransferStudyStatusChangeOperation : StudyChangeOperation
    {
        public int TransferStatusId { get; set; }
    }
}

namespace Melteria.Pacs.Features.Study.AssignUsers.v1
{
    public enum UserRole
    {
        None
    }

    /// <summary>A user to put in a study's reading slot (0 the first, 1 the second, 2 the third).</summary>
    public record UserEditDto(int Slot, UserRole Role, string FullName, Guid? UserId);
}
