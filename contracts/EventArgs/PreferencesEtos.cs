using Melteria.Pacs.Settings;

namespace Melteria.Pacs.EventArgs;

/// <summary>Published when a user saves the worklist grid layout; the settings owner stores it.</summary>
public class StudiesGridStateUpdatedEto
{
    public Guid UserId { get; set; }
    public string StudiesGridState { get; set; }
}

/// <summary>Published when a user saves the preferences; the settings owner stores them.</summary>
public class UserPreferencesUpdatedEto
{
    public Guid UserId { get; set; }
    public UserPreferencesDto Preferences { get; set; }
}

/// <summary>A study's report and images (as the flags say) for the patient portal.</summary>
public class SendPatientReportsEto
{
    public Guid StudyId { get; set; }
    public Guid? TenantId { get; set; }
    public string DicomStudyId { get; set; }
    public string DicomPatientId { get; set; }
    public string InternalStudyId { get; set; }
    public string PatientId { get; set; }
    public string PatientName { get; set; }
    public string SecondaryLanguagePatientName { get; set; }
    public string PatientEmail { get; set; }
    public string PatientMobile { get; set; }
    public string PatientSex { get; set; }
    public string PatientAge { get; set; }
    public string ReferringPhysician { get; set; }
    public DateTime StudyDate { get; set; }
    public string StudyDescription { get; set; }
    public string Modality { get; set; }
    public string Branch { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    public bool WithDicom { get; set; }
    public bool WithReport { get; set; }

    /// <summary>The report's document, as named in the report storage.</summary>
    public string ReportFilePath { get; set; }

    public Guid? CreationUserId { get; set; }
}
