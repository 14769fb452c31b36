using System.Text.Json.Serialization;
using Melteria.Pacs.Enums;
using Refit;

namespace Melteria.Pacs
{
    /// <summary>The DICOM engine's (Orthanc's) REST API, at the address of the setting Pacs.PacsEngineUrl.</summary>
    public interface IOrthancClient
    {
        [Get("/changes")]
        Task<OrthancChanges> GetOrthancChangesAsync([AliasAs("limit")] int limit, [AliasAs("since")] int since);

        [Get("/studies/{studyId}")]
        Task<GetStudyResponse> GetStudyAsync(string studyId);

        [Get("/series/{seriesId}/study")]
        Task<GetStudyResponse> GetStudyBySeriesAsync(string seriesId);

        [Get("/studies/{studyId}/series")]
        Task<List<GetChildSeriesResponse>> GetChildSeriesAsync(string studyId);

        [Get("/studies/{studyId}/instances")]
        Task<List<GetChildInstancesResponse>> GetChildInstancesAsync(string studyId);

        [Get("/instances/{instanceId}")]
        Task<GetInstanceResponse> GetInstanceAsync(string instanceId);

        [Get("/instances/{instanceId}/file")]
        Task<Stream> GetInstanceDicomStreamAsync(string instanceId);

        [Get("/instances/{instanceId}/study")]
        Task<GetStudyResponse> GetStudyByInstanceIdAsync(string instanceId);

        /// <summary>The AE title of the modality that sent the instance; 404 when it came another way.</summary>
        [Get("/instances/{instanceId}/metadata/RemoteAET")]
        Task<ApiResponse<string>> GetInstanceRemoteAetAsync(string instanceId);

        [Post("/studies/{studyId}/split")]
        Task<OrthancModifiedResponse> SplitStudyAsync(string studyId, [Body] OrthancSplitRequest request);

        [Post("/studies/{studyId}/merge")]
        Task<OrthancModifiedResponse> MergeStudiesAsync(string studyId, [Body] OrthancMergeRequest request);

        /// <summary>Stores a DICOM file.</summary>
        [Post("/instances")]
        Task UploadInstanceAsync([Body] Stream file);

        [Delete("/studies/{studyId}")]
        Task DeleteStudyAsync(string studyId);

        /// <summary>The instance's tags by name, each a string (or a sequence).</summary>
        [Get("/instances/{instanceId}/simplified-tags")]
        Task<Dictionary<string, System.Text.Json.JsonElement>> GetInstanceTagsAsync(string instanceId);

        /// <summary>The ids of the resources that match the query.</summary>
        [Post("/tools/find")]
        Task<List<string>> FindAsync([Body] OrthancFindRequest request);

        [Post("/tools/find")]
        Task<List<GetStudyResponse>> FindExpandedAsync([Body] OrthancFindRequest request);

        /// <summary>The first series of the study, with the study's accession number (Orthanc keeps it on the study only).</summary>
        async Task<GetSeriesResponse> GetFirstSeriesAsync(string studyId)
        {
            var series = (await GetChildSeriesAsync(studyId).ConfigureAwait(false)).First();
            series.MainDicomTags.AccessionNumber ??= (await GetStudyAsync(studyId).ConfigureAwait(false)).MainDicomTags.AccessionNumber;
            return series;
        }

        /// <summary>
        /// The studies that carry the accession number, their ids in <see cref="GetStudyResponse.PrimaryDicomTags"/>. An empty
        /// number would match every study in a query, so the studies without one are picked out instead.
        /// </summary>
        async Task<GetStudyResponse> GetStudyByAccessionNoAsync(string accessionNumber) => new()
        {
            PrimaryDicomTags = string.IsNullOrEmpty(accessionNumber)
                ? (await FindExpandedAsync(new OrthancFindRequest { Level = "Study", Expand = true }).ConfigureAwait(false))
                    .Where(s => string.IsNullOrEmpty(s.MainDicomTags.AccessionNumber)).Select(s => s.ID!).ToList()
                : await FindAsync(new OrthancFindRequest { Level = "Study", Query = new Dictionary<string, string> { ["AccessionNumber"] = accessionNumber } }).ConfigureAwait(false)
        };
    }

    public class OrthancChanges
    {
        public List<OrthancChange> Changes { get; set; } = [];
        public bool Done { get; set; }
        public int Last { get; set; }
    }

    public class OrthancChange
    {
        public string ChangeType { get; set; }
        public string ResourceType { get; set; }
        public string ID { get; set; }
        public int Seq { get; set; }
    }

    public class GetStudyResponse
    {
        public string? ID { get; set; }
        public string? ParentPatient { get; set; }
        public StudyMainDicomTags MainDicomTags { get; set; } = new();
        public PatientMainDicomTags PatientMainDicomTags { get; set; } = new();
        public List<string>? Series { get; set; }
        public string? AnonymizedFrom { get; set; }

        /// <summary>Filled by the accession-number search: the ids of the studies found.</summary>
        public IEnumerable<string> PrimaryDicomTags { get; set; } = [];
    }

    public class StudyMainDicomTags
    {
        public string? AccessionNumber { get; set; }
        public string? InstitutionName { get; set; }
        public string? ReferringPhysicianName { get; set; }
        public string? StudyDate { get; set; }
        public string? StudyTime { get; set; }
        public string? StudyDescription { get; set; }
        public string? StudyID { get; set; }
        public string? StudyInstanceUID { get; set; }
    }

    public class PatientMainDicomTags
    {
        public string? PatientID { get; set; }
        public string? PatientName { get; set; }
        public string? PatientSex { get; set; }
        public string? PatientBirthDate { get; set; }
    }

    public class GetSeriesResponse
    {
        public string? ID { get; set; }
        public SeriesMainDicomTags MainDicomTags { get; set; } = new();
    }

    public class SeriesMainDicomTags
    {
        public string? AccessionNumber { get; set; }
        public string? Modality { get; set; }
        public string? BodyPartExamined { get; set; }
        public string? SeriesDescription { get; set; }
        public string? StationName { get; set; }
    }

    public class GetChildSeriesResponse : GetSeriesResponse
    {
        public List<string>? Instances { get; set; }
    }

    public class GetChildInstancesResponse
    {
        public string ID { get; set; }
        public InstanceMainDicomTags MainDicomTags { get; set; } = new();
    }

    public class InstanceMainDicomTags
    {
        [JsonPropertyName("StudyInstanceUID")]
        public string? StudyInstanceUid { get; set; }
        public string? NumberOfFrames { get; set; }
        public string? InstanceNumber { get; set; }
        public string? Rows { get; set; }
        public string? Columns { get; set; }
    }

    public class GetInstanceResponse
    {
        public string ID { get; set; }
        public int? IndexInSeries { get; set; }

        /// <summary>The parent series as a resource; Orthanc itself gives only its id.</summary>
        [JsonIgnore]
        public GetSeriesResponse ParentSeries { get; set; }

        public bool IsFirst() => IndexInSeries is null or 1;
    }

    public class OrthancFindRequest
    {
        [JsonPropertyName("Level")]
        public string Level { get; set; }

        [JsonPropertyName("Query")]
        public Dictionary<string, string> Query { get; set; } = new();

        [JsonPropertyName("Expand")]
        public bool Expand { get; set; }
    }

    /// <summary>A change of the DICOM engine, as it publishes it to the other services.</summary>
    public class OrthancEvent
    {
        public EventData data { get; set; }

        /// <summary>The name of the tenant whose engine made the change.</summary>
        public string? source { get; set; }
    }

    public class EventData
    {
        public ChangeType change_type { get; set; }
        public string resource_id { get; set; }
    }
}

namespace Melteria.Pacs.Enums
{
    public enum ChangeType
    {
        NewStudy = 0,
        StableSeries = 1,
        StableStudy = 2
    }
}
