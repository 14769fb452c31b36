using FluentResults;
using Mediator;
using Melteria.Pacs.Application;

namespace Melteria.Pacs;

/// <summary>Merges the source studies into the destination study.</summary>
public class MergeStudiesCommand : ICommand<Result>
{
    public Guid DestinationStudyId { get; set; }
    public List<Guid> SourceStudyIds { get; set; } = [];
}

public class ValidateMergeStudiesQuery : IQuery<Result<MergeStudiesValidationDto>>
{
    public Guid DestinationStudyId { get; set; }
    public IEnumerable<Guid> SourceStudyIds { get; set; } = [];
}

/// <summary>The studies to merge and what speaks against merging them.</summary>
public class MergeStudiesValidationDto
{
    public StudyMergeInfoDto DestinationStudy { get; set; }
    public List<StudyMergeInfoDto> SourceStudies { get; set; } = [];
    public List<string> ValidationErrors { get; set; } = [];
}

public class StudyMergeInfoDto
{
    public Guid StudyId { get; set; }
    public string PatientName { get; set; }
    public string PatientCode { get; set; }
    public string PatientSex { get; set; }
    public string StudyDescription { get; set; }
    public string Modality { get; set; }
    public string ReferringPhysician { get; set; }
    public string PatientAge { get; set; }
    public long ImagesCount { get; set; }
    public StudyStatus StudyStatus { get; set; }
    public bool HasImages { get; set; }
    public bool IsWorkListItem { get; set; }
}

/// <summary>Moves series of a study into new studies, or onto existing worklist items.</summary>
public class SplitStudyCommand : ICommand<Result>
{
    public Guid SourceStudyId { get; set; }
    public List<SplitAssignmentDto> Assignments { get; set; } = [];
}

/// <summary>The series that go together, and the worklist item they go to (a new study when none).</summary>
public class SplitAssignmentDto
{
    public List<string> OrthancSeriesIds { get; set; } = [];
    public Guid? TargetWorkitemStudyId { get; set; }
    public string Region { get; set; } = string.Empty;
}

public class OrthancSplitRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("Series")]
    public List<string> Series { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("KeepSource")]
    public bool KeepSource { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("Replace")]
    public Dictionary<string, string> Replace { get; set; } = new();
}

public class OrthancMergeRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("Resources")]
    public List<string> Resources { get; set; } = [];

    [System.Text.Json.Serialization.JsonPropertyName("KeepSource")]
    public bool KeepSource { get; set; }
}

/// <summary>The outcome of an Orthanc split or merge: the study the instances went to.</summary>
public class OrthancModifiedResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("TargetStudy")]
    public string ID { get; set; }

    public int InstancesCount { get; set; }
    public int FailedInstancesCount { get; set; }
}
