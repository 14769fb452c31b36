using Melteria.Pacs.Ai;
using Melteria.Pacs.AiValidation;
using Melteria.Pacs.Application;

namespace Melteria.Pacs.Entities;

public partial class Study
{
    /// <summary>The status before the last change, to which a rollback returns.</summary>
    public StudyStatus? PreviousStudyStatus { get; protected set; }

    /// <summary>The user holding the study for editing its report.</summary>
    public Guid? EditingUserId { get; protected set; }

    /// <summary>Moves the study to the status, stamping who reported or verified it and when.</summary>
    public void ChangeStatus(StudyStatus status, Guid userId)
    {
        var now = DateTime.Now;
        PreviousStudyStatus = StudyStatus;
        StudyStatus = status;
        switch (status)
        {
            case StudyStatus.ReportCreated:
                StudyReadOnlyMetaData.ReportCreator = userId;
                StudyReadOnlyMetaData.ReportCreationDateTime = now;
                break;
            case StudyStatus.Reported:
                StudyReadOnlyMetaData.ReportReporter = userId;
                StudyReadOnlyMetaData.ReportReportedBy = userId;
                StudyReadOnlyMetaData.ReportReportedDateTime = now;
                StudyReadOnlyMetaData.ReportReportDateTime = now;
                break;
            case StudyStatus.Verified:
                StudyReadOnlyMetaData.ReportVerifier = userId;
                StudyReadOnlyMetaData.ReportVerifiedDateTime = now;
                StudyReadOnlyMetaData.ReportVerificationDateTime = now;
                break;
            case StudyStatus.ReVerified:
                StudyReadOnlyMetaData.ReportReVerifier = userId;
                StudyReadOnlyMetaData.ReportReVerifiedDateTime = now;
                StudyReadOnlyMetaData.ReportReVerifyDateTime = now;
                break;
        }

        AddLocalEvent(new StudyStatusChanged(Id, TenantId, status));
    }

    /// <summary>Returns the report to the status it had before its last change.</summary>
    public void RollBackReportStatus(Guid userId)
    {
        StudyStatus = PreviousStudyStatus ?? StudyStatus.New;
        PreviousStudyStatus = null;
        AddLocalEvent(new StudyStatusRolledBack(Id, TenantId, StudyStatus));
    }

    /// <summary>Holds a verified report back from delivery until the AI has validated it.</summary>
    public void HoldForAiValidation()
    {
        AiValidationStatus = AiValidationStatusEnum.Held;
        ReadyForDelivery = false;
    }

    public void MarkAiValidationPending() => AiValidationStatus = AiValidationStatusEnum.Pending;

    /// <summary>The AI found the report invalid: it stays undelivered.</summary>
    public void MarkAiValidationInvalid(string reason, DateTime now)
    {
        AiValidationStatus = AiValidationStatusEnum.Invalid;
        AiValidationReason = reason;
    }

    /// <summary>The AI found the report valid (or could not grade it) while the study was not held.</summary>
    public void MarkAiValidationValid(DateTime now, string? reason)
    {
        AiValidationStatus = AiValidationStatusEnum.Valid;
        AiValidationReason = reason;
    }

    /// <summary>Releases a study held for AI validation: it may be delivered.</summary>
    public void ReleaseAfterAiValidation(DateTime now, string? reason)
    {
        MarkAiValidationValid(now, reason);
        ReadyForDelivery = true;
    }

    /// <summary>The time the AI worker claimed the study.</summary>
    public DateTime? AiFindingsClaimedAt { get; protected set; }

    /// <summary>Claims a pending study for the AI worker; a claim older than the stale time may be taken over.</summary>
    public bool TryClaimAiFindings(DateTime now, TimeSpan staleAfter)
    {
        if (AiFindingsStatus != AiFindingsStatusEnum.Pending
            && !(AiFindingsStatus == AiFindingsStatusEnum.Claimed && AiFindingsClaimedAt < now - staleAfter))
        {
            return false;
        }

        AiFindingsStatus = AiFindingsStatusEnum.Claimed;
        AiFindingsClaimedAt = now;
        return true;
    }

    public void SetAiFindings(string summary, string rawJson, DateTime now)
    {
        AiFindingsStatus = AiFindingsStatusEnum.Completed;
        AiFindings = summary;
        AiFindingsData = rawJson;
    }

    public void FailAiFindings(string rawJson, DateTime now)
    {
        AiFindingsStatus = AiFindingsStatusEnum.Failed;
        AiFindingsData = rawJson;
    }

    public void UpdatePriority(PriorityStatus priority)
    {
        if (Priority == priority)
        {
            return;
        }

        Priority = priority;
        AddLocalEvent(new PriorityStatusChanged(Id, TenantId));
    }

    public void UpdateSendToPortal(bool sendToPortal, bool sendDicomToPortal)
    {
        SendToPortal = sendToPortal;
        SendDicomToPortal = sendDicomToPortal;
    }

    /// <summary>Sets the first reading slot.</summary>
    public void AssignTo(Guid userId) => AssignToUser(userId, SecondAssignedUserId, ThirdAssignedUserId);

    /// <summary>Sets the first and second reading slots (an empty id clears the second).</summary>
    public void AssignToFirst(Guid first, Guid second) => AssignToUser(first, second == Guid.Empty ? null : second, ThirdAssignedUserId);

    /// <summary>Clears the chosen reading slots.</summary>
    public void RemoveAssignedUser(bool first, bool second, bool third, Guid userId) =>
        AssignToUser(first ? null : AssignedUserId, second ? null : SecondAssignedUserId, third ? null : ThirdAssignedUserId, userId);

    public void AssignToUserForEdit(Guid userId) => EditingUserId = userId;

    public void RemoveAssingedUserForEdit(Guid userId)
    {
        if (EditingUserId == userId)
        {
            EditingUserId = null;
        }
    }

    /// <summary>Suspends the study for the reasons given; it is not delivered while suspended.</summary>
    public void MarkAsSuspended(SuspendedData data, Guid userId = default)
    {
        Suspended = true;
        SuspendedData = data ?? new SuspendedData();
        AddLocalEvent(new StudySuspendedChanged(Id, TenantId, true));
    }

    public void MarkAsUnSuspended()
    {
        Suspended = false;
        AddLocalEvent(new StudySuspendedChanged(Id, TenantId, false));
    }

    /// <summary>Adds the diagnoses the study does not have yet.</summary>
    public void AddStudyDiagnoses(List<StudyDiagnosis> diagnoses)
    {
        foreach (var diagnosis in (diagnoses ?? []).Where(d => d != null && _diagnoses.All(x => x.DiagnosisId != d.DiagnosisId)))
        {
            _diagnoses.Add(diagnosis);
        }
    }

    public IEnumerable<StudyDiagnosis> GetStudyDiagnosis() => _diagnoses;

    public void AddStudyFile(StudyFile file) => AttachFile(file);

    public void RemoveStudyFile(StudyFile file)
    {
        if (_studyFiles.Remove(file))
        {
            AddLocalEvent(new StudyFileRemoved(Id, TenantId, file.OriginalName));
        }
    }
}
