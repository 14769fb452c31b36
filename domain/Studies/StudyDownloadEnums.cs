namespace Melteria.Pacs;

/// <summary>What a prepared study download holds.</summary>
public enum StudyDownloadType : byte
{
    Archive = 0,
    /// <summary>The study as DICOM media, with its DICOMDIR.</summary>
    DicomDir = 1,
    MediaOverlay = DicomDir
}

/// <summary>The study events a user can follow.</summary>
public enum StudySubscriptionEvent
{
    StudyCompleted = 0,
    StudyAccepted = 1
}

/// <summary>The state of a DICOM engine archive job.</summary>
public class StudyArchiveJobState
{
    public string State { get; init; }
    public int Progress { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public string? ErrorDescription { get; init; }
    public bool IsSuccess => State == "Success";
    public bool IsFailure => State == "Failure";
}
