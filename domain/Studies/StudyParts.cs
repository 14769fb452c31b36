/*
 * Holds the value types, log entity, event records and permission helper that Study uses.
 * StudyFile and StudyDiagnosis are records built through TryCreate, so equality is by value, which
 * is what lets Study.AttachFile skip a duplicate. StudyLog.Create snapshots the acting user and
 * the study's branch, priority and status into a new entry. The event records carry ids and, where
 * there is one, the changed value for handlers of Study's events.
 */
using FluentResults;
using Melteria.Pacs.Application;
using Volo.Abp.Domain.Entities;

namespace Melteria.Pacs;

/// <summary>Who reported and verified the study, and when.</summary>
public class StudyReadOnlyMetaData
{
    /// <summary>The study's id in its DICOM engine (Orthanc).</summary>
    public string? StudyId { get; set; }
    public string? OrthancClusterKey { get; set; }
    public string? OrthancEdgeKey { get; set; }
    /// <summary>
    /// The report user and time fields are nullable and start null, since Study creates this object
    /// with only StudyId set.
    /// </summary>
    public Guid? ReportReporter { get; set; }
    public Guid? ReportCreator { get; set; }
    public Guid? ReportVerifier { get; set; }
    public Guid? ReportReVerifier { get; set; }
    public Guid? ReportReportedBy { get; set; }
    public DateTime? ReportReportedDateTime { get; set; }
    public DateTime? ReportVerifiedDateTime { get; set; }
    public DateTime? ReportReVerifiedDateTime { get; set; }
    public DateTime? ReportCreationDateTime { get; set; }
    public DateTime? ReportReportDateTime { get; set; }
    public DateTime? ReportVerificationDateTime { get; set; }
    public DateTime? ReportReVerifyDateTime { get; set; }
    public string? ReportUrgency { get; set; }
}

/// <summary>Why a study is suspended.</summary>
public class SuspendedData
{
    public bool MissingOldScans { get; set; }
    public bool MissingPatientHistoryOrReport { get; set; }
    public bool MissingScanImages { get; set; }
    public string? Comment { get; set; }
}

/// <summary>A file attached to a study; two with the same path, name and type are one.</summary>
public record StudyFile
{
    /// <summary>
    /// Init-only properties make a StudyFile unchangeable after TryCreate, so a file held in a
    /// study's list cannot change under its equality check.
    /// </summary>
    public string FilePath { get; init; }
    public string OriginalName { get; init; }
    public string ContentType { get; init; }

    /// <summary>
    /// Only the path is required. A null name or content type becomes empty, so files that differ
    /// only by a null versus an empty name compare equal.
    /// </summary>
    public static Result<StudyFile> TryCreate(string filePath, string originalName, string contentType)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Result.Fail("The file's path is required.");
        }

        return new StudyFile { FilePath = filePath, OriginalName = originalName ?? string.Empty, ContentType = contentType ?? string.Empty };
    }
}

/// <summary>A diagnosis given to a study.</summary>
public record StudyDiagnosis
{
    public Guid DiagnosisId { get; init; }
    public string Title { get; init; }
    public string? Details { get; init; }

    public static Result<StudyDiagnosis> TryCreate(Guid diagnosisId, string title, string? details)
    {
        // A blank title fails; Details may stay null.
        if (string.IsNullOrWhiteSpace(title))
        {
            return Result.Fail("The diagnosis title is required.");
        }

        return new StudyDiagnosis { DiagnosisId = diagnosisId, Title = title, Details = details };
    }
}

/// <summary>An entry of a study's log: who did what, when, and the study's branch, priority and status then.</summary>
public class StudyLog : Entity<Guid>
{
    public Guid StudyId { get; protected set; }
    public Guid? CreatorId { get; protected set; }
    public string UserName { get; protected set; }
    public string FullName { get; protected set; }
    public StudyActionType Action { get; protected set; }
    public string ActionDescription { get; protected set; }
    public DateTime CreationTime { get; protected set; }
    public string BranchName { get; protected set; }
    /// <summary>
    /// Priority and status hold the values passed to Create, so a log keeps what the study had when
    /// the action happened.
    /// </summary>
    public PriorityStatus StudyPriority { get; protected set; }
    public StudyStatus StudyStatus { get; protected set; }

    protected StudyLog()
    {
    }

    /// <summary>
    /// The id parameter is the study's id, while the log itself gets a new Guid on each call;
    /// contactName is stored as BranchName.
    /// </summary>
    public static StudyLog Create(Guid id, Guid? userId, string userName, string fullName, StudyActionType actionType, string action,
        DateTime actionTime, string contactName, PriorityStatus priority, StudyStatus studyStatus) => new()
    {
        Id = Guid.NewGuid(),
        StudyId = id,
        CreatorId = userId,
        UserName = userName,
        FullName = fullName,
        Action = actionType,
        ActionDescription = action,
        CreationTime = actionTime,
        BranchName = contactName,
        StudyPriority = priority,
        StudyStatus = studyStatus
    };
}

/// <summary>
/// Each event record holds the study's id and tenant, plus the changed value where there is one,
/// such as the note, the image count or the new status.
/// </summary>
public record StudyCreatedEvent(Guid StudyId, Guid? TenantId);

public record StudyImageCountChanged(Guid StudyId, long ImagesCount, Guid? TenantId);

public record StudyNoteChanged(Guid Id, Guid? TenantId, string? Note);

public record PaymentStatusChanged(Guid StudyId, Guid? TenantId);

public record StudyAssignedToUser(Guid Id, Guid? TenantId, Guid? FirstAssignedUserId, Guid? SecondAssignedUserId, Guid? ThirdAssignedUserId);

public record StudyFileAdded(Guid StudyId, Guid? TenantId, string FileName);

public record StudyStatusChanged(Guid StudyId, Guid? TenantId, StudyStatus StudyStatus);

public record StudyStatusRolledBack(Guid StudyId, Guid? TenantId, StudyStatus StudyStatus);

public record StudySuspendedChanged(Guid StudyId, Guid? TenantId, bool Suspended);

public record PriorityStatusChanged(Guid StudyId, Guid? TenantId);

public record StudyFileRemoved(Guid StudyId, Guid? TenantId, string FileName);

public record StudyBranchChanged(Guid StudyId, Guid BranchId, Guid? TenantId);

public record StudyDeletedEvent(Guid StudyId, Guid? TenantId);

public record StudyUpdatedEvent(Guid Id, Guid? TenantId);

/// <summary>
/// DiagnosisUpdated takes a non-nullable TenantId, unlike the other events.
/// </summary>
public record DiagnosisUpdated(Guid Id, Guid TenantId);

/// <summary>What assigning a study to a user means: reading it, or holding it to edit its report.</summary>
public enum StudyAssigneePermissions
{
    Read = 0,
    Edit = 1
}

/// <summary>The permission needed to assign a study of a status to a user.</summary>
public static class StudyStatusPermissionMapper
{
    /// <summary>
    /// Builds the name from the status alone, so Reported gives "Pacs.study.Assign.Reported".
    /// </summary>
    public static string GetStudyStatusRelatedPermission(Guid userId, StudyStatus status) => $"Pacs.study.Assign.{status}";
}
