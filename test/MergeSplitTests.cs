/*
 * Checks merging and splitting of studies end to end. Studies are created in Orthanc through the
 * Orthanc helper, and the program picks them up into its worklist. The tests then call the study
 * API and read Orthanc's REST API directly to check that both sides agree. All tests share one
 * WorkflowFixture: they call its host, and its Run value is appended to patient and accession ids
 * so each run works on studies of its own. Arrival is asynchronous, so every ingest polls the
 * worklist with a long timeout.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Melteria.Pacs.Tests;

public class MergeSplitTests : IClassFixture<WorkflowFixture>
{
    private readonly WorkflowFixture _fixture;
    private readonly HttpClient _client;
    /// <summary>
    /// Reads study details straight from Orthanc's REST API, bypassing the program.
    /// </summary>
    private static readonly HttpClient OrthancHttp = new() { BaseAddress = new Uri("http://127.0.0.1:8042/") };

    public MergeSplitTests(WorkflowFixture fixture)
    {
        _fixture = fixture;
        // One admin client without a tenant, used by every test in the class.
        _client = fixture.Host.Client();
    }

    /// <summary>
    /// Creates a CT study for the patient and accession in Orthanc, then waits up to 60 seconds
    /// until the worklist lists it under its Orthanc study id with a lastReceived time, and returns
    /// that worklist item.
    /// </summary>
    private async Task<JsonElement> IngestAsync(string patient, string accession, object? firstSeries = null)
    {
        var (_, _, dicom) = await Orthanc.CreateAsync(new { PatientID = patient, PatientName = "MERGE^ME", PatientSex = "F", AccessionNumber = accession, Modality = "CT", StudyDate = "20261210", BodyPartExamined = "CHEST" });
        // PatinetId is the query parameter name exactly as the API takes it.
        return (await _client.EventuallyAsync($"api/app/study/get-list?PatinetId={patient}&MaxResultCount=50",
            l => l.Items().Any(s => s.GetProperty("dicomStudyId").GetString() == dicom && s.GetProperty("lastReceived").ValueKind != JsonValueKind.Null), 60))
            .Items().First(s => s.GetProperty("dicomStudyId").GetString() == dicom);
    }

    [Fact]
    public async Task Two_studies_of_one_patient_merge_into_one_in_the_worklist_and_in_Orthanc()
    {
        var patient = "M-" + _fixture.Run;
        // Two studies of the same patient: the first becomes the merge destination and the second
        // its source.
        var destination = await IngestAsync(patient, "M1-" + _fixture.Run);
        var source = await IngestAsync(patient, "M2-" + _fixture.Run);
        var (destinationId, sourceId) = (destination.GetProperty("id").GetGuid(), source.GetProperty("id").GetGuid());
        // A study of another patient, used only to trigger the patient check.
        var other = await IngestAsync("N-" + _fixture.Run, "N1-" + _fixture.Run);

        // Validation reports problems in validationErrors instead of failing the call; here both
        // studies hold images.
        var bothWithImages = (await _client.PostJsonAsync("api/app/study/validate-merge-studies", new { destinationStudyId = destinationId, sourceStudyIds = new[] { sourceId } })).GetProperty("value");
        Assert.Equal(["Only one of the studies may have images."], bothWithImages.GetProperty("validationErrors").EnumerateArray().Select(e => e.GetString()));
        var otherPatient = (await _client.PostJsonAsync("api/app/study/validate-merge-studies", new { destinationStudyId = destinationId, sourceStudyIds = new[] { other.GetProperty("id").GetGuid() } })).GetProperty("value");
        Assert.Contains("The studies belong to different patients.", otherPatient.GetProperty("validationErrors").EnumerateArray().Select(e => e.GetString()));

        // The source is the order's worklist item, whose images arrived in Orthanc as a study of their own.
        await _client.SendJsonAsync(HttpMethod.Put, "api/app/study/update", new { dicomStudyId = source.GetProperty("dicomStudyId").GetString(), imagesCount = 0, isWorkListItem = true });
        // With the source marked as an imageless worklist item, the two studies pass validation.
        var valid = (await _client.PostJsonAsync("api/app/study/validate-merge-studies", new { destinationStudyId = destinationId, sourceStudyIds = new[] { sourceId } })).GetProperty("value");
        Assert.Empty(valid.GetProperty("validationErrors").EnumerateArray());

        // The merge removes the source from the worklist and from Orthanc, moves its series into
        // the destination's Orthanc study, and logs the change.
        Assert.True((await _client.PostJsonAsync("api/app/study/merge-studies", new { destinationStudyId = destinationId, sourceStudyIds = new[] { sourceId } })).GetProperty("isSuccess").GetBoolean());
        var studies = await _client.GetJsonAsync($"api/app/study/get-list?PatinetId={patient}");
        Assert.Equal([destinationId], studies.Items().Select(s => s.GetProperty("id").GetGuid()));
        Assert.False(await Orthanc.ExistsAsync(source.GetProperty("dicomStudyId").GetString()!));
        var series = await OrthancHttp.GetFromJsonAsync<JsonElement>($"studies/{destination.GetProperty("dicomStudyId").GetString()}");
        // The destination now holds its own series and the one from the source, two in all.
        Assert.Equal(2, series.GetProperty("Series").GetArrayLength());
        var log = await _client.GetJsonAsync($"api/app/study/get-study-log?StudyId={destinationId}&MaxResultCount=100");
        Assert.Contains(log.Items(), l => l.GetProperty("actionDescription").GetString()!.EndsWith("merged into this study."));
        // The destination among the sources is refused, and kept.
        Assert.Equal("Some of the studies to merge were not found.",
            (await _client.PostJsonAsync("api/app/study/merge-studies", new { destinationStudyId = destinationId, sourceStudyIds = new[] { destinationId } })).GetProperty("error").GetString());
        // The refused merge left the destination in place.
        Assert.True((await _client.GetJsonAsync($"api/app/study/get?id={destinationId}")).GetProperty("isSuccess").GetBoolean());
        Assert.Equal("The destination study was not found.",
            (await _client.PostJsonAsync("api/app/study/merge-studies", new { destinationStudyId = Guid.NewGuid(), sourceStudyIds = new[] { sourceId } })).GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_study_of_two_regions_is_planned_and_split_into_a_new_study()
    {
        var patient = "S-" + _fixture.Run;
        // The first series is a chest series; the next call adds three abdomen images to the same
        // Orthanc study, four images in all.
        var (_, _, dicom) = await Orthanc.CreateAsync(new { PatientID = patient, PatientName = "SPLIT^ME", AccessionNumber = "S1-" + _fixture.Run, Modality = "CT", StudyDate = "20261211", BodyPartExamined = "CHEST", SeriesDescription = "chest" });
        await Orthanc.AddSeriesAsync(dicom, new { Modality = "CT", BodyPartExamined = "ABDOMEN", SeriesDescription = "abdomen" }, 3);
        var study = (await _client.EventuallyAsync($"api/app/study/get-list?PatinetId={patient}",
            l => l.Items().Any(s => s.GetProperty("imagesCount").GetInt64() == 4), 60)).Items().Single();
        var id = study.GetProperty("id").GetGuid();

        // The plan groups the study's Orthanc series by body part, each with its image count and
        // series ids.
        var plan = (await _client.GetJsonAsync($"api/app/study/get-split-plan?studyId={id}")).GetProperty("value");
        var regions = plan.GetProperty("regions").EnumerateArray().ToDictionary(r => r.GetProperty("region").GetString()!, r => r);
        Assert.Equal(["ABDOMEN", "CHEST"], regions.Keys.Order());
        Assert.Equal(3, regions["ABDOMEN"].GetProperty("imageCount").GetInt64());

        var abdomen = regions["ABDOMEN"].GetProperty("orthancSeriesIds").EnumerateArray().Select(s => s.GetString()).ToList();
        // Only the abdomen series are assigned, so the chest series stays in the source study.
        var splitResult = await _client.PostJsonAsync("api/app/study/split-study", new { sourceStudyId = id, assignments = new[] { new { orthancSeriesIds = abdomen, region = "ABDOMEN" } } });
        Assert.True(splitResult.GetProperty("isSuccess").GetBoolean(), splitResult.ToString());

        // The split creates a second study for the patient, which is polled until it appears.
        var studies = (await _client.EventuallyAsync($"api/app/study/get-list?PatinetId={patient}", l => l.Items().Count() == 2)).Items().ToList();
        var split = studies.Single(s => s.GetProperty("id").GetGuid() != id);
        Assert.EndsWith("(ABDOMEN)", split.GetProperty("studyDescription").GetString());
        Assert.Equal(3, split.GetProperty("imagesCount").GetInt64());
        Assert.True(await Orthanc.ExistsAsync(split.GetProperty("dicomStudyId").GetString()!));
        var splitTags = (await OrthancHttp.GetFromJsonAsync<JsonElement>($"studies/{split.GetProperty("dicomStudyId").GetString()}")).GetProperty("MainDicomTags");
        // The new study has its own StudyInstanceUID in Orthanc, and the worklist stores the same
        // one.
        Assert.Equal(splitTags.GetProperty("StudyInstanceUID").GetString(), split.GetProperty("studyUid").GetString());
        var source = (await _client.GetJsonAsync($"api/app/study/get?id={id}")).GetProperty("value");
        // The source keeps the one chest image: 4 minus the 3 moved out.
        Assert.Equal(1, source.GetProperty("imagesCount").GetInt64());
        Assert.Equal(3, source.GetProperty("multiRegionStatus").GetInt32());

        // An empty assignment list is refused with an error.
        Assert.Equal("Choose the series to split out.",
            (await _client.PostJsonAsync("api/app/study/split-study", new { sourceStudyId = id, assignments = Array.Empty<object>() })).GetProperty("error").GetString());
    }
}
