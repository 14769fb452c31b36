/*
 * Models a received study as an aggregate: TryCreate builds it from its DICOM identity, then the
 * Set methods fill patient, branch, modality and study data in separate calls. Changes that others
 * must hear of raise ABP local events, and most of those methods return early when the value is
 * unchanged, so a repeat raises no event. Files, diagnoses and logs are lists owned by the study,
 * and files can only be added through AttachFile, which skips duplicates. The AI and multi-region
 * fields hold the study's state in those checks, moved on by the Flag and Mark methods.
 */
using FluentResults;
using Melteria.Pacs.Ai;
using Melteria.Pacs.AiValidation;
using Melteria.Pacs.Application;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs.Entities;

/// <summary>A study received from the DICOM engine, with its worklist data, reporting status, files and log.</summary>
public partial class Study : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    // DICOM identity
    public string DicomStudyId { get; set; }
    public string DicomPatientId { get; protected set; }
    public string StudyId { get; set; }
    public string? StudyUid { get; protected set; }
    public string AccessionNumber { get; protected set; }
    public Guid BranchId { get; protected set; }
    public string? OrderCode { get; protected set; }
    public decimal ExamDurationInMinutes { get; protected set; }

    // Dates
    public DateTime StudyDate { get; set; }
    /// <summary>
    /// StudyDateTime just mirrors StudyDate, so it changes whenever StudyDate is set.
    /// </summary>
    public DateTime StudyDateTime => StudyDate;
    /// <summary>
    /// TryCreate sets this to the creation date; later changes to StudyDate leave it as it is.
    /// </summary>
    public DateTime? StudyDateTimeAtOrigin { get; set; }
    public DateTime? LastReceived { get; protected set; }

    // Patient
    public string PatientId { get; protected set; }
    public string PatientName { get; protected set; }
    public string? PatientFirstName { get; protected set; }
    public string? PatientLastName { get; protected set; }
    /// <summary>
    /// PatientUid returns PatientId, so it is null until SetPatientInfo runs.
    /// </summary>
    public string? PatientUid => PatientId;
    public string SecondaryLanguagePatientName { get; protected set; }
    public string PatientSex { get; set; }
    public string PatientMobile { get; protected set; }
    public string PatientAge { get; set; }
    public string PatientEmail { get; protected set; }
    public string PatientIdentityNumber { get; protected set; }
    public string? PatientTitle { get; protected set; }

    // Study
    public string Code { get; protected set; }
    public string Institution { get; protected set; }
    public string Comment { get; protected set; }
    public string InsuranceCompanyName { get; set; }
    public string ReferringPhysician { get; set; }
    public string StudyDescription { get; set; }
    public string Modality { get; protected set; }
    public string MachineAeTitle { get; protected set; }
    public string? ExamRoom { get; protected set; }
    public string? StudyNote { get; protected set; }
    public long ImagesCount { get; protected set; }
    public LateralityEnum Laterality { get; protected set; }

    // Workflow
    public StudyStatus StudyStatus { get; protected set; }
    /// <summary>
    /// A new study starts Arrived here, while StudyStatus starts at its zero value, New.
    /// </summary>
    public EStudyStatus Status { get; protected set; } = EStudyStatus.Arrived;
    public PriorityStatus Priority { get; set; }
    /// <summary>
    /// Urgency is the priority's number: Normal 0, High 1, Urgent 2; StudySort orders by the study
    /// date's ticks.
    /// </summary>
    public int Urgency => (int)Priority;
    public long StudySort => StudyDate.Ticks;
    public PaymentStatus PaymentStatus { get; protected set; }
    public bool ReadyForDelivery { get; set; }
    public bool NotificationAllowed { get; set; }
    public bool IsWorkListItem { get; set; }
    public bool SendToPortal { get; set; }
    public bool SendDicomToPortal { get; set; }
    public bool ReportSentToPortal { get; set; }
    public bool DicomSentToPortal { get; set; }
    public bool Suspended { get; protected set; }

    // Assignment
    public Guid? AssignedUserId { get; protected set; }
    public Guid? SecondAssignedUserId { get; protected set; }
    public Guid? ThirdAssignedUserId { get; protected set; }

    public StudyReadOnlyMetaData StudyReadOnlyMetaData { get; protected set; } = new();
    public SuspendedData SuspendedData { get; protected set; } = new();

    // AI
    public string? AIResult { get; set; }
    public string? AICriticalityReport { get; set; }
    public string? AIResultData { get; set; }
    public AiValidationStatusEnum AiValidationStatus { get; protected set; }
    public string? AiValidationReason { get; protected set; }
    public AiFindingsStatusEnum AiFindingsStatus { get; protected set; }
    public string? AiFindings { get; protected set; }
    public string? AiFindingsData { get; protected set; }
    public DateTime? AiFindingsPendingAt { get; protected set; }
    public MultiRegionStatusEnum MultiRegionStatus { get; protected set; }
    public string? DetectedRegions { get; protected set; }

    /// <summary>
    /// The backing lists are private, so outside code sees only IEnumerable views and must add
    /// files through AttachFile.
    /// </summary>
    private readonly List<StudyFile> _studyFiles = new();
    public IEnumerable<StudyFile> StudyFiles => _studyFiles;
    private readonly List<StudyDiagnosis> _diagnoses = new();
    public IEnumerable<StudyDiagnosis> Diagnoses => _diagnoses;
    public ICollection<StudyLog> Logs { get; protected set; } = new List<StudyLog>();

    protected Study()
    {
    }

    /// <summary>
    /// Only the two DICOM ids are required, and a blank one fails the Result. A null studyId
    /// becomes empty, and the DICOM study id is also copied into StudyReadOnlyMetaData.StudyId.
    /// </summary>
    public static Result<Study> TryCreate(Guid id, string dicomStudyId, string dicomPatientId, string studyId, DateTime studyDate, string? studyUid,
        decimal examDurationInMinutes, long imagesCount, LateralityEnum laterality, string? orderCode)
    {
        if (string.IsNullOrWhiteSpace(dicomStudyId))
        {
            return Result.Fail("The study's DICOM id is required.");
        }

        if (string.IsNullOrWhiteSpace(dicomPatientId))
        {
            return Result.Fail("The study's DICOM patient id is required.");
        }

        return new Study
        {
            Id = id,
            DicomStudyId = dicomStudyId,
            DicomPatientId = dicomPatientId,
            StudyId = studyId ?? string.Empty,
            StudyDate = studyDate,
            StudyDateTimeAtOrigin = studyDate,
            StudyUid = studyUid,
            ExamDurationInMinutes = examDurationInMinutes,
            ImagesCount = imagesCount,
            Laterality = laterality,
            OrderCode = orderCode,
            StudyReadOnlyMetaData = new StudyReadOnlyMetaData { StudyId = dicomStudyId }
        };
    }

    public void SetPatientInfo(string patientId, string patientName, string secondaryLanguagePatientName, string patientSex, string patientMobile,
        string patientAge, string patientEmail, string patientIdentityNumber, string? patientTitle)
    {
        PatientId = patientId;
        PatientName = patientName;
        // DICOM person names are "Last^First^Middle".
        var parts = (patientName ?? string.Empty).Split('^');
        // Splitting an empty string yields one empty part, so parts[0] always exists: "DOE^JOHN"
        // gives last name DOE and first name JOHN, "DOE" gives an empty first name, a null name
        // gives both empty, and any parts after the second are dropped.
        PatientLastName = parts[0].Trim();
        PatientFirstName = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        SecondaryLanguagePatientName = secondaryLanguagePatientName;
        PatientSex = patientSex;
        PatientMobile = patientMobile;
        PatientAge = patientAge;
        PatientEmail = patientEmail;
        PatientIdentityNumber = patientIdentityNumber;
        PatientTitle = patientTitle;
    }

    public void SetBranch(Guid branchId) => BranchId = branchId;

    public void SetModalityInfo(string modality, string machineAeTitle, string? examRoom)
    {
        Modality = modality;
        MachineAeTitle = machineAeTitle;
        ExamRoom = examRoom;
    }

    public void SetStudyMeta(string code, string institution, string comment, string accessionNumber, string referringPhysician, string studyDescription,
        string insuranceCompanyName)
    {
        Code = code;
        Institution = institution;
        Comment = comment;
        AccessionNumber = accessionNumber;
        ReferringPhysician = referringPhysician;
        StudyDescription = studyDescription;
        InsuranceCompanyName = insuranceCompanyName;
    }

    public void SetPaymentStatus(PaymentStatus status, Guid? userId)
    {
        // Returns before the change and the event when the status is the same, so repeating a
        // status never raises PaymentStatusChanged.
        if (PaymentStatus == status)
        {
            return;
        }

        PaymentStatus = status;
        AddLocalEvent(new PaymentStatusChanged(Id, TenantId));
    }

    public void SetStudyNote(string? note)
    {
        // Uses the same guard as payment status: an equal note, including null to null, raises no
        // StudyNoteChanged.
        if (StudyNote == note)
        {
            return;
        }

        StudyNote = note;
        AddLocalEvent(new StudyNoteChanged(Id, TenantId, note));
    }

    public void SetImageCount(long count)
    {
        // Unlike the other setters this has no equality check, so StudyImageCountChanged fires
        // even when the count is unchanged.
        ImagesCount = count;
        AddLocalEvent(new StudyImageCountChanged(Id, count, TenantId));
    }

    public void SetLastReceived(DateTime receivedAt) => LastReceived = receivedAt;

    /// <summary>Sets the three reading slots; a change raises <see cref="StudyAssignedToUser"/>.</summary>
    public void AssignToUser(Guid? first, Guid? second, Guid? third, Guid? actingUserId = null)
    {
        // All three slots are compared together. If any differs, all three are overwritten and one
        // event carries the new set, so passing nulls clears an assignment.
        if (AssignedUserId == first && SecondAssignedUserId == second && ThirdAssignedUserId == third)
        {
            return;
        }

        AssignedUserId = first;
        SecondAssignedUserId = second;
        ThirdAssignedUserId = third;
        AddLocalEvent(new StudyAssignedToUser(Id, TenantId, first, second, third));
    }

    /// <summary>
    /// Returns the same list that StudyFiles exposes, not a copy.
    /// </summary>
    public IEnumerable<StudyFile> GetStudyFiles() => _studyFiles;

    public void AttachFile(StudyFile file)
    {
        // StudyFile is a record, so Contains compares path, name and content type by value; a file
        // equal to one already attached is ignored without an event.
        if (_studyFiles.Contains(file))
        {
            return;
        }

        _studyFiles.Add(file);
        AddLocalEvent(new StudyFileAdded(Id, TenantId, file.OriginalName));
    }

    public void AddLog(StudyLog log) => Logs.Add(log);

    /// <summary>Flags a study whose series show two or more body regions; only a study not flagged yet.</summary>
    public void FlagMultiRegion(IReadOnlyList<string> regions, DateTime now)
    {
        // Only a study still at None is flagged. Once it is Detected, Reviewed or Split, later
        // calls change neither the status nor DetectedRegions.
        if (MultiRegionStatus != MultiRegionStatusEnum.None)
        {
            return;
        }

        MultiRegionStatus = MultiRegionStatusEnum.Detected;
        // Regions are stored comma-joined, so CHEST and ABDOMEN become "CHEST,ABDOMEN".
        DetectedRegions = string.Join(",", regions);
    }

    /// <summary>
    /// Reviewed and Split are set whatever the current status is, with no check that the study was
    /// flagged.
    /// </summary>
    public void MarkMultiRegionReviewed() => MultiRegionStatus = MultiRegionStatusEnum.Reviewed;

    public void MarkMultiRegionSplit() => MultiRegionStatus = MultiRegionStatusEnum.Split;

    public void MarkAiFindingsPending(DateTime now)
    {
        // Records when the findings became pending alongside the status; a second call resets the
        // time.
        AiFindingsStatus = AiFindingsStatusEnum.Pending;
        AiFindingsPendingAt = now;
    }
}
