/*
 * Converts between the Study entity and its DTOs and commands. Outbound, a study becomes a
 * StudyDto whose study date is shifted by a configurable hour offset, optionally with user names
 * resolved from a supplied user list. Inbound, a CreateStudyDto becomes a CreateStudyCommand,
 * which then either builds a new Study through Study.TryCreate and its setters or overwrites an
 * existing one field by field. Nested items such as files, diagnoses, suspension data and logs map
 * through their own small converters.
 */
using System.Linq;
using Melteria.UserManagement.Users;
using FluentResults;
using Volo.Abp.Settings;
using Melteria.Pacs.Data;
using Melteria.Pacs.Data.Entities;

namespace Melteria.Pacs;

public static class StudyMapper
{
    /// <summary>
    /// Reads the hour offset from settings and delegates to the synchronous overload. A missing or
    /// non-numeric setting falls back to 2 hours, the same default that overload uses.
    /// </summary>
    public static async Task<StudyDto> ToStudyDto(this Study input, Branch branch, ISettingProvider settingProvider)
    {
        var timeOffsetStringValue = await settingProvider.GetOrNullAsync("Pacs.TimeOffsetInHours").ConfigureAwait(false);

        var timeOffsetInHours = int.TryParse(timeOffsetStringValue, out var parsedOffset) ? parsedOffset : 2;

        return input.ToStudyDto(branch, timeOffsetInHours);
    }

    /// <summary>
    /// The stored StudyDate is read as a local time at the given offset and converted to UTC. For
    /// example, 10:00 with an offset of 2 becomes 08:00 UTC in the DTO.
    /// </summary>
    public static StudyDto ToStudyDto(this Study input, Branch branch, int timeOffsetInHours = 2)
    {
        // Clearing the Kind is required, because the DateTimeOffset constructor throws when a
        // Utc-kind value is paired with a non-zero offset, or a Local-kind value with an offset
        // other than the machine's.
        var serverDefaultRetrievedStudyDate = DateTime.SpecifyKind(input.StudyDate, DateTimeKind.Unspecified);

        var retrievedStudyDateWithOffset = new DateTimeOffset(serverDefaultRetrievedStudyDate, TimeSpan.FromHours(timeOffsetInHours));

        // IsBranchRetrievalConfigured is true only when the branch yields a DICOM engine base URL.
        // The report reporter, verifier and re-verifier ids and their times come from
        // StudyReadOnlyMetaData, so that object must not be null here.
        var studyDto = new StudyDto
        {
            Id = input.Id,
            DicomStudyId = input.DicomStudyId,
            DicomPatientId = input.DicomPatientId,
            StudyUid = input.StudyUid,
            StudyFiles = input.StudyFiles.Select(x => x.ToStudyFilesDto()).ToList().AsReadOnly(),
            TenantId = input.TenantId,
            PatientId = input.PatientId,
            PatientName = input.PatientName,
            PatientSex = input.PatientSex,
            SecondaryLanguagePatientName = input.SecondaryLanguagePatientName,
            PatientMobile = input.PatientMobile,
            PatientIdentityNumber = input.PatientIdentityNumber,
            PatientEmail = input.PatientEmail,
            PatientAge = input.PatientAge,
            Code = input.Code,
            Institution = input.Institution,
            Comment = input.Comment,
            InsuranceCompanyName = input.InsuranceCompanyName,
            AccessionNumber = input.AccessionNumber,
            StudyDate = retrievedStudyDateWithOffset.UtcDateTime,
            StudyId = input.StudyId,
            ReferringPhysician = input.ReferringPhysician,
            Modality = input.Modality,
            StudyDescription = input.StudyDescription,
            ImagesCount = input.ImagesCount,
            MachineAeTitle = input.MachineAeTitle,
            Branch = branch.Name,
            BranchLocalIpDns = branch.BranchLocalIpDns,
            IsBranchRetrievalConfigured = branch.GetDicomEngineBaseUrlOrNull() != null,
            StudyStatus = input.StudyStatus,

            ReportReporterId = input.StudyReadOnlyMetaData.ReportReporter,
            ReportVerifierId = input.StudyReadOnlyMetaData.ReportVerifier,
            ReportReVerifierId = input.StudyReadOnlyMetaData.ReportReVerifier,
            ReportReportedDateTime = input.StudyReadOnlyMetaData.ReportReportedDateTime,
            ReportVerifiedDateTime = input.StudyReadOnlyMetaData.ReportVerifiedDateTime,
            ReportReVerifiedDateTime = input.StudyReadOnlyMetaData.ReportReVerifiedDateTime,
            CreationTime = input.CreationTime,
            CreatorId = input.CreatorId,
            DeleterId = input.DeleterId,
            DeletionTime = input.DeletionTime,
            IsDeleted = input.IsDeleted,
            LastModificationTime = input.LastModificationTime,
            LastModifierId = input.LastModifierId,
            StudyNote = input.StudyNote,
            LastReceived = input.LastReceived,
            AssignedUserId = input.AssignedUserId,
            SecondAssignedUserId = input.SecondAssignedUserId,
            ThirdAssignedUserId = input.ThirdAssignedUserId,
            PaymentStatus = input.PaymentStatus,
            ReadyForDelivery = input.ReadyForDelivery,
            IsWorkListItem = input.IsWorkListItem,
            Priority = input.Priority,
            SuspendedData = input.SuspendedData.ToSuspendedDataDto(),
            Suspended = input.Suspended,
            SendToPortal = input.SendToPortal,
            SendDicomToPortal = input.SendDicomToPortal,
            Laterality = input.Laterality,
            Diagnoses = input.Diagnoses.Select(d => d.ToStudyDiagnosisDto()).ToList(),
            AIResult = input.AIResult,
            AICriticalityReport = input.AICriticalityReport,
            AIResultData = input.AIResultData,
            AiValidationStatus = input.AiValidationStatus,
            AiValidationReason = input.AiValidationReason,
            AiFindingsStatus = input.AiFindingsStatus,
            AiFindings = input.AiFindings,
            AiFindingsData = input.AiFindingsData,
            MultiRegionStatus = input.MultiRegionStatus,
            DetectedRegions = input.DetectedRegions,
        };
        return studyDto;
    }

    /// <summary>
    /// Builds the DTO through the settings-aware overload, then fills each user name field by
    /// matching its id against usersList. Every field performs two linear searches, one for the
    /// name and one for the surname.
    /// </summary>
    public static async Task<StudyDto> ToStudyDtoWithUserNames(this Study input, Branch branch,
        IReadOnlyCollection<LocalUser> usersList, ISettingProvider settingProvider)
    {
        var study = await input.ToStudyDto(branch, settingProvider).ConfigureAwait(false);

        // When no user matches, or the id is null, both parts are null. string.Join treats them as
        // empty, so the name becomes a single space rather than null or an empty string.
        study.ReportVerifierName = string.Join(" ",
            usersList.FirstOrDefault(x => x.Id == study.ReportVerifierId)?.Name!,
            usersList.FirstOrDefault(x => x.Id == study.ReportVerifierId)?.Surname!);

        study.ReportReVerifierName = string.Join(" ",
            usersList.FirstOrDefault(x => x.Id == study.ReportReVerifierId)?.Name!,
            usersList.FirstOrDefault(x => x.Id == study.ReportReVerifierId)?.Surname!);

        study.ReportReporterName = string.Join(" ",
            usersList.FirstOrDefault(x => x.Id == study.ReportReporterId)?.Name!,
            usersList.FirstOrDefault(x => x.Id == study.ReportReporterId)?.Surname!);

        study.AssignedUserName = string.Join(" ",
            usersList.FirstOrDefault(x => x.Id == study.AssignedUserId)?.Name!,
            usersList.FirstOrDefault(x => x.Id == study.AssignedUserId)?.Surname!);

        study.SecondAssignedUserName = string.Join(" ",
            usersList.FirstOrDefault(x => x.Id == study.SecondAssignedUserId)?.Name!,
            usersList.FirstOrDefault(x => x.Id == study.SecondAssignedUserId)?.Surname!);

        study.ThirdAssignedUserName = string.Join(" ",
            usersList.FirstOrDefault(x => x.Id == study.ThirdAssignedUserId)?.Name!,
            usersList.FirstOrDefault(x => x.Id == study.ThirdAssignedUserId)?.Surname!);

        return study;
    }

    /// <summary>
    /// Creates the study from the command's identity, date and count fields, then applies patient,
    /// branch, modality, metadata and payment details in that order through the entity's setters.
    /// </summary>
    public static Result<Study> ToStudy(this CreateStudyCommand input, Guid id)
    {
        var result = Study.TryCreate(id,
            input.DicomStudyId,
            input.DicomPatientId,
            input.StudyId,
            input.StudyDate,
            input.StudyUid,
            input.ExamDurationInMinutes,
            input.ImagesCount,
            input.Laterality,
            input.OrderCode);

        // A failed TryCreate is returned unchanged, so none of the setters run on an entity that
        // was never built.
        if (result.IsFailed)
        {
            return result;
        }

        // Null patient fields become empty strings. PatientTitle is passed through as it is, even
        // when null.
        result.Value.SetPatientInfo(input.PatientId ?? string.Empty,
        input.PatientName ?? string.Empty,
        input.SecondaryLanguagePatientName ?? string.Empty,
        input.PatientSex ?? string.Empty,
        input.PatientMobile ?? string.Empty,
        input.PatientAge ?? string.Empty,
        input.PatientEmail ?? string.Empty,
        input.PatientIdentityNumber ?? string.Empty,
        input.PatientTitle);

        // Branch must have a value. A null Branch makes .Value throw InvalidOperationException
        // instead of returning a failed Result.
        result.Value.SetBranch(input.Branch!.Value);

        result.Value.SetModalityInfo(input.Modality ?? string.Empty,
            input.MachineAeTitle ?? string.Empty,
            input.ExamRoom);

        result.Value.SetStudyMeta(input.Code,
            input.Institution,
            input.Comment,
            input.AccessionNumber,
            input.ReferringPhysician,
            input.StudyDescription,
            input.InsuranceCompanyName);

        // A missing payment status defaults to NotDelivered, and a missing NotificationAllowed
        // defaults to true on the next lines.
        result.Value.SetPaymentStatus(input.PaymentStatus ?? PaymentStatus.NotDelivered, null);

        result.Value.SetStudyNote(input.StudyNote);

        result.Value.ReadyForDelivery = input.ReadyForDelivery;
        result.Value.NotificationAllowed = input.NotificationAllowed ?? true;
        result.Value.IsWorkListItem = input.IsWorkListItem;
        result.Value.Priority = input.Priority;
        result.Value.SendToPortal = input.SendToPortal;
        result.Value.SendDicomToPortal = input.SendDicomToPortal;

        return result;
    }

    /// <summary>
    /// Overwrites the given study in place and returns it wrapped in a successful Result, so this
    /// path never reports failure. Null, empty or whitespace strings keep the current value, so a
    /// caller cannot clear a field through this method.
    /// </summary>
    public static Result<Study> ToUpdatedStudy(this CreateStudyCommand input, Study study)
    {
        var updatedStudy = Result.Ok(study);

        updatedStudy.Value.StudyId = !string.IsNullOrWhiteSpace(input.StudyId) ? input.StudyId : updatedStudy.Value.StudyId;
        // A default DateTime, meaning DateTime.MinValue, means the date was not supplied, and the
        // stored date is kept.
        updatedStudy.Value.StudyDate = input.StudyDate != default ? input.StudyDate : updatedStudy.Value.StudyDate;
        updatedStudy.Value.SetPatientInfo(string.IsNullOrWhiteSpace(input.PatientId) ? updatedStudy.Value.PatientId : input.PatientId!,
            string.IsNullOrWhiteSpace(input.PatientName) ? updatedStudy.Value.PatientName : input.PatientName!,
            string.IsNullOrWhiteSpace(input.SecondaryLanguagePatientName) ? updatedStudy.Value.SecondaryLanguagePatientName : input.SecondaryLanguagePatientName!,
            string.IsNullOrWhiteSpace(input.PatientSex) ? updatedStudy.Value.PatientSex : input.PatientSex!,
            string.IsNullOrWhiteSpace(input.PatientMobile) ? updatedStudy.Value.PatientMobile : input.PatientMobile!,
            string.IsNullOrWhiteSpace(input.PatientAge) ? updatedStudy.Value.PatientAge : input.PatientAge!,
            string.IsNullOrWhiteSpace(input.PatientEmail) ? updatedStudy.Value.PatientEmail : input.PatientEmail!,
            string.IsNullOrWhiteSpace(input.PatientIdentityNumber) ? updatedStudy.Value.PatientIdentityNumber : input.PatientIdentityNumber!,
            string.IsNullOrWhiteSpace(input.PatientTitle) ? updatedStudy.Value.PatientTitle : input.PatientTitle!
        );
        // Branch falls back to the current BranchId only when the command carries none.
        updatedStudy.Value.SetBranch(input.Branch.HasValue ? input.Branch.Value : updatedStudy.Value.BranchId);
        updatedStudy.Value.SetModalityInfo(string.IsNullOrWhiteSpace(input.Modality) ? updatedStudy.Value.Modality : input.Modality!,
            string.IsNullOrWhiteSpace(input.MachineAeTitle) ? updatedStudy.Value.MachineAeTitle : input.MachineAeTitle!,
            string.IsNullOrWhiteSpace(input.ExamRoom) ? updatedStudy.Value.ExamRoom : input.ExamRoom);
        updatedStudy.Value.SetStudyMeta(string.IsNullOrWhiteSpace(input.Code) ? updatedStudy.Value.Code : input.Code,
            string.IsNullOrWhiteSpace(input.Institution) ? updatedStudy.Value.Institution : input.Institution,
            string.IsNullOrWhiteSpace(input.Comment) ? updatedStudy.Value.Comment : input.Comment,
            string.IsNullOrWhiteSpace(input.AccessionNumber) ? updatedStudy.Value.AccessionNumber : input.AccessionNumber,
            string.IsNullOrWhiteSpace(input.ReferringPhysician) ? updatedStudy.Value.ReferringPhysician : input.ReferringPhysician,
            string.IsNullOrWhiteSpace(input.StudyDescription) ? updatedStudy.Value.StudyDescription : input.StudyDescription,
            string.IsNullOrWhiteSpace(input.InsuranceCompanyName) ? updatedStudy.Value.InsuranceCompanyName : input.InsuranceCompanyName);
        // PaymentStatus and NotificationAllowed keep their stored values when null. The flags and
        // Priority below are copied unconditionally, so an omitted value in the command overwrites
        // the stored one.
        updatedStudy.Value.SetPaymentStatus(input.PaymentStatus != null ? input.PaymentStatus.Value : updatedStudy.Value.PaymentStatus, null);
        updatedStudy.Value.ReadyForDelivery = input.ReadyForDelivery;
        updatedStudy.Value.NotificationAllowed = input.NotificationAllowed ?? updatedStudy.Value.NotificationAllowed;
        updatedStudy.Value.IsWorkListItem = input.IsWorkListItem;
        updatedStudy.Value.Priority = input.Priority;
        updatedStudy.Value.SendToPortal = input.SendToPortal;
        updatedStudy.Value.SendDicomToPortal = input.SendDicomToPortal;

        return updatedStudy;
    }

    /// <summary>
    /// Fills in defaults for the optional DTO flags: ReadyForDelivery defaults to true, and
    /// SendToPortal and SendDicomToPortal default to false. The other fields are copied as they
    /// are, with nulls left for ToStudy or ToUpdatedStudy to resolve.
    /// </summary>
    public static CreateStudyCommand ToCommand(this CreateStudyDto input)
    {
        return new CreateStudyCommand
        {
            StudyDate = input.StudyDate,
            StudyId = input.StudyId,
            DicomPatientId = input.DicomPatientId,
            DicomStudyId = input.DicomStudyId,
            MachineAeTitle = input.MachineAeTitle,
            Branch = input.Branch,
            Code = input.Code,
            Institution = input.Institution,
            Comment = input.Comment,
            InsuranceCompanyName = input.InsuranceCompanyName,
            AccessionNumber = input.AccessionNumber,
            Modality = input.Modality,
            StudyDescription = input.StudyDescription,

            PatientId = input.PatientId,
            PatientName = input.PatientName,
            SecondaryLanguagePatientName = input.SecondaryLanguagePatientName,
            PatientSex = input.PatientSex,
            PatientMobile = input.PatientMobile,
            PatientEmail = input.PatientEmail,
            PatientAge = input.PatientAge,

            ReferringPhysician = input.ReferringPhysician,
            ImagesCount = input.ImagesCount,
            PaymentStatus = input.PaymentStatus,
            ReadyForDelivery = input.ReadyForDelivery ?? true,
            IsWorkListItem = input.IsWorkListItem,
            Priority = input.Priority,
            SendToPortal = input.SendToPortal ?? false,
            SendDicomToPortal = input.SendDicomToPortal ?? false,
            ExamRoom = input.ExamRoom,
            ExamDurationInMinutes = input.ExamDurationInMinutes,
            Laterality = input.Laterality,
            PatientTitle = input.PatientTitle,
            OrderCode = input.OrderCode,
            StudyUid = input.StudyUid,
            PatientIdentityNumber = input.PatientIdentityNumber!
        };
    }

    public static StudyFileDto ToStudyFilesDto(this StudyFile input)
    {
        return new StudyFileDto
        {
            ContentType = input.ContentType,
            FilePath = input.FilePath,
            OriginalName = input.OriginalName
        };
    }

    /// <summary>
    /// Carries over the three missing-material flags and the comment, so the DTO mirrors the
    /// entity's suspension details.
    /// </summary>
    public static SuspendedDataDto? ToSuspendedDataDto(this SuspendedData input)
    {
        return new SuspendedDataDto(input.MissingScanImages,
            input.MissingOldScans,
            input.MissingPatientHistoryOrReport,
            input.Comment);
    }

    /// <summary>
    /// Copies the log entry's user, action, branch and study state at the time of the action, using
    /// the positional record constructor, so argument order must match StudyLogDto's parameter
    /// order.
    /// </summary>
    public static StudyLogDto? ToStudyLogDto(this StudyLog input)
    {
        return new StudyLogDto(input.StudyId,
            input.CreatorId,
            input.UserName,
            input.FullName,
            input.Action,
            input.ActionDescription,
            input.CreationTime,
            input.BranchName,
            input.StudyPriority,
            input.StudyStatus);
    }

    public static StudyDiagnosisDto ToStudyDiagnosisDto(this StudyDiagnosis input)
    {
        return new StudyDiagnosisDto
        {

            DiagnosisId = input.DiagnosisId,
            Title = input.Title,
            Details = input.Details
        };
    }


    /// <summary>
    /// Builds a lighter DTO for patient history listings. Unlike ToStudyDto, StudyDate is copied
    /// without the hour offset conversion, and no settings are read.
    /// </summary>
    public static PatientHistoryStudyDto ToPatientHistoryStudyDto(this Study input, Branch branch)
    {
        var studyDto = new PatientHistoryStudyDto
        {
            Id = input.Id,
            PatientId = input.PatientId,
            PatientName = input.PatientName,
            PatientSex = input.PatientSex,
            PatientAge = input.PatientAge,
            Code = input.Code,
            StudyDate = input.StudyDate,
            CreationTime = input.CreationTime,
            CreatorId = input.CreatorId,
            DeleterId = input.DeleterId,
            DeletionTime = input.DeletionTime,
            IsDeleted = input.IsDeleted,
            LastModificationTime = input.LastModificationTime,
            LastModifierId = input.LastModifierId,
            StudyNote = input.StudyNote,
            StudyId = input.StudyId,
            DicomPatientId = input.DicomPatientId,
            DicomStudyId = input.DicomStudyId,
            BranchLocalIpDns = branch.BranchLocalIpDns,
            StudyDescription = input.StudyDescription,
            Modality = input.Modality,
            StudyStatus = input.StudyStatus,
            Suspended = input.Suspended
        };
        return studyDto;
    }
}
