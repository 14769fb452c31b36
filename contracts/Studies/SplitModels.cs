/*
 * Data shapes for splitting a study that contains several body regions. A plan pairs the study's
 * identifiers with its region groups and with existing items from the same patient that could
 * receive a group.
 */
namespace Melteria.Pacs;

/// <summary>
/// One body-region bucket inside a mixed study, with the Orthanc series that belong to it.
/// </summary>
public class SplitRegionGroupDto
{
    public string Region { get; set; } = string.Empty;
    /// <summary>
    /// Orthanc series identifiers whose resolved region equals Region. Together they make up this
    /// group.
    /// </summary>
    public List<string> OrthancSeriesIds { get; set; } = new();
    /// <summary>
    /// Sum of the instance counts of the grouped series. A series that reports no instances adds
    /// zero.
    /// </summary>
    public long ImageCount { get; set; }
    /// <summary>
    /// Distinct, non-blank series descriptions of the group, joined with ", ".
    /// </summary>
    public string Descriptions { get; set; } = string.Empty;
}

/// <summary>
/// Existing WorkListItems from the same patient that a detected region could be moved to.
/// </summary>
public class SplitTargetDto
{
    public Guid StudyId { get; set; }
    public string AccessionNumber { get; set; } = string.Empty;
    public string Modality { get; set; } = string.Empty;
    public string StudyDescription { get; set; } = string.Empty;
}

/// <summary>
/// Full split plan as produced by the GetSplitPlan query.
/// </summary>
public class SplitStudyPlanDto
{
    public Guid StudyId { get; set; }
    public string DicomStudyId { get; set; } = string.Empty;
    public List<SplitRegionGroupDto> Regions { get; set; } = new();
    /// <summary>
    /// Studies of the same patient that are work-list items without images. The plan's own study is
    /// never included.
    /// </summary>
    public List<SplitTargetDto> CandidateWorkitems { get; set; } = new();
}
