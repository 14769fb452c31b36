namespace Melteria.Pacs.JobArgs;

/// <summary>Deletes the DICOM engine's anonymized copy of a study.</summary>
public class DeleteAnonymizedCopyJobArgs
{
    public string DicomStudyId { get; init; }
    public Guid? TenantId { get; init; }
}
