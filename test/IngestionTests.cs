/*
 * Tests how studies reach the worklist from Orthanc and what the study queries return, plus pure
 * checks of the age and body-region rules. The static Orthanc helper creates DICOM instances in
 * the central engine through its REST API. IngestionFixture uses that helper once per class to
 * create three studies for two patients. IngestionTests waits until the worklist has taken them
 * all in before it asserts fields, filters and permissions. OrthancEventTests runs its own host
 * with a configured tenant and the poller stopped, so studies arrive only through published
 * events.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melteria.Pacs.Tests;

/// <summary>Puts studies into Orthanc as a modality would and creates them there for the tests.</summary>
public static class Orthanc
{
    /// <summary>
    /// Addresses the same central engine as the Central client of the download tests.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8042/") };

    /// <summary>An instance with the tags, in a new study, or in the parent study or series; returns (instance, series, study) ids.</summary>
    public static async Task<(string Instance, string Series, string Study)> CreateAsync(object tags, string? parent = null)
    {
        // The type argument object lets the two anonymous shapes share one conditional. The fresh
        // JsonSerializerOptions has no naming policy, so Tags, Parent and the DICOM tag names go
        // out with their exact casing instead of the camelCase that PostAsJsonAsync uses by
        // default.
        var response = await Http.PostAsJsonAsync<object>("tools/create-dicom", parent == null ? new { Tags = tags } : new { Tags = tags, Parent = parent }, new JsonSerializerOptions());
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        // The body is the assertion message, so a refusal from the engine shows its reason.
        Assert.True(response.IsSuccessStatusCode, body.ToString());
        var instance = body.GetProperty("ID").GetString()!;
        // The create call returns only the instance id, so the series and the study are found by
        // following ParentSeries and then ParentStudy.
        var info = await Http.GetFromJsonAsync<JsonElement>($"instances/{instance}");
        var series = info.GetProperty("ParentSeries").GetString()!;
        var study = (await Http.GetFromJsonAsync<JsonElement>($"series/{series}")).GetProperty("ParentStudy").GetString()!;
        return (instance, series, study);
    }

    /// <summary>A series of the study with the instances.</summary>
    public static async Task<string> AddSeriesAsync(string study, object tags, int instances)
    {
        // The first instance, parented to the study, creates the series with the given tags, and
        // the rest go into that series with no tags of their own. The series thus ends with the
        // requested number of instances, and any count below 2 gives one.
        var (_, series, _) = await CreateAsync(tags, study);
        for (var i = 1; i < instances; i++) await CreateAsync(new { }, series);
        return series;
    }

    /// <summary>
    /// Any answer other than OK, including not found, counts as absent.
    /// </summary>
    public static async Task<bool> ExistsAsync(string study) => (await Http.GetAsync($"studies/{study}")).StatusCode == HttpStatusCode.OK;
}

/// <summary>Three studies put into Orthanc once for the class: two of one patient (a chest CR, a CT of two regions), one of another (MR).</summary>
public class IngestionFixture : IAsyncLifetime
{
    public PacsHost Host { get; } = new();
    /// <summary>
    /// The first eight hex characters of a new Guid. They go into patient ids and accession numbers
    /// so that this run's studies can be told apart from others in the engine.
    /// </summary>
    public string Run { get; } = Guid.NewGuid().ToString("N")[..8];
    public string PatientA => "PA-" + Run;
    public string PatientB => "PB-" + Run;
    /// <summary>
    /// Engine ids of the created studies; they stay empty until InitializeAsync has run.
    /// </summary>
    public string ChestStudy { get; private set; } = "";
    public string CtStudy { get; private set; } = "";
    public string MrStudy { get; private set; } = "";

    public async Task InitializeAsync()
    {
        Host.CreateClient();
        (_, _, ChestStudy) = await Orthanc.CreateAsync(new
        {
            PatientID = PatientA, PatientName = "DOE^JANE", PatientSex = "F", PatientAge = "046Y", StudyDate = "20261201", StudyTime = "093000",
            AccessionNumber = "A1-" + Run, StudyDescription = "Chest PA", Modality = "CR", BodyPartExamined = "CHEST", StudyID = "S1", InstitutionName = "Melteria Clinic"
        });
        // The CT has a birth date and no age tag. With the two series added below, three instances
        // each, it holds 1 + 3 + 3 = 7 instances spread over chest and abdomen series.
        var (_, _, ct) = await Orthanc.CreateAsync(new
        {
            PatientID = PatientA, PatientName = "DOE^JANE", PatientSex = "F", PatientBirthDate = "19800115", StudyDate = "20261205", StudyTime = "110000",
            AccessionNumber = "A2-" + Run, StudyDescription = "CT chest abdomen", Modality = "CT", BodyPartExamined = "CHEST", StudyID = "S2"
        });
        CtStudy = ct;
        await Orthanc.AddSeriesAsync(CtStudy, new { Modality = "CT", BodyPartExamined = "CHEST" }, 3);
        await Orthanc.AddSeriesAsync(CtStudy, new { Modality = "CT", BodyPartExamined = "ABDOMEN" }, 3);
        (_, _, MrStudy) = await Orthanc.CreateAsync(new
        {
            PatientID = PatientB, PatientName = "ROE^RICHARD", PatientSex = "M", PatientAge = "061Y", StudyDate = "20261208",
            AccessionNumber = "B1-" + Run, StudyDescription = "MR brain", Modality = "MR", BodyPartExamined = "BRAIN", StudyID = "S3"
        });
    }

    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

public class IngestionTests(IngestionFixture fixture) : IClassFixture<IngestionFixture>
{
    private readonly HttpClient _client = fixture.Host.Client();

    /// <summary>
    /// Waits until the patient's list has exactly the expected count and every study has
    /// lastReceived set, so assertions never see a half-ingested list.
    /// </summary>
    private Task<JsonElement> StableAsync(string patient, int studies) =>
        _client.EventuallyAsync($"api/app/study/get-list?PatinetId={patient}&MaxResultCount=50",
            l => l.Items().Count() == studies && l.Items().All(s => s.GetProperty("lastReceived").ValueKind != JsonValueKind.Null), 60);

    /// <summary>
    /// Checks the worklist entries for the fixture's studies: order, patient fields, accession,
    /// branch, history flag, details, multi-region handling, AI status and the answer for an
    /// unknown id.
    /// </summary>
    [Fact]
    public async Task Studies_put_into_Orthanc_come_into_the_worklist_once_with_their_DICOM_fields()
    {
        var patientA = await StableAsync(fixture.PatientA, 2);
        await StableAsync(fixture.PatientB, 1);
        // The CT, later both in study date and in creation, is listed before the chest CR.
        Assert.Equal([fixture.CtStudy, fixture.ChestStudy], patientA.Items().Select(s => s.GetProperty("dicomStudyId").GetString()));

        var ct = patientA.Items().First();
        Assert.Equal("DOE^JANE", ct.GetProperty("patientName").GetString());
        // The CT has no age tag: its age comes from the birth date.
        Assert.Equal("046Y", ct.GetProperty("patientAge").GetString());
        Assert.Equal("A2-" + fixture.Run, ct.GetProperty("accessionNumber").GetString());
        Assert.Equal("Main", ct.GetProperty("branch").GetString());
        Assert.True(ct.GetProperty("patientHasHistory").GetBoolean());
        // The chest CR's own age tag 046Y comes out normalized as 46Y, while the age derived for
        // the CT keeps its zero-padded form.
        Assert.Equal("46Y", patientA.Items().Last().GetProperty("patientAge").GetString());

        var id = ct.GetProperty("id").GetGuid();
        var study = (await _client.GetJsonAsync($"api/app/study/get?id={id}")).GetProperty("value");
        // Seven images: the CT's first instance plus two series of three.
        Assert.Equal(7, study.GetProperty("imagesCount").GetInt64());
        Assert.Equal("CT", study.GetProperty("modality").GetString());
        // The study date and study time tags are combined into one value.
        Assert.Equal(new DateTime(2026, 12, 5, 11, 0, 0), study.GetProperty("studyDate").GetDateTime());
        Assert.Equal(id, (await _client.GetJsonAsync($"api/app/study/get-by-dicom-id?dicomStudyId={fixture.CtStudy}")).GetProperty("value").GetProperty("id").GetGuid());

        // The CT shows two body regions: flagged, logged, and the review clears the flag.
        Assert.Equal("CHEST,ABDOMEN", study.GetProperty("detectedRegions").GetString());
        var log = await _client.GetJsonAsync($"api/app/study/get-study-log?StudyId={id}");
        Assert.Contains(log.Items(), l => l.GetProperty("actionDescription").GetString() == "Detected multiple body regions: CHEST,ABDOMEN");
        await _client.PostJsonAsync($"api/app/study/mark-multi-region-reviewed?studyId={id}");
        // Marking the study reviewed moves multiRegionStatus to 2.
        Assert.Equal(2, (await _client.GetJsonAsync($"api/app/study/get?id={id}")).GetProperty("value").GetProperty("multiRegionStatus").GetInt32());

        // Only the chest CR waits for the chest X-ray AI.
        Assert.Equal([0, 1], patientA.Items().Select(s => s.GetProperty("aiFindingsStatus").GetInt32()));

        // A random id matches no study; the answer is an unsuccessful envelope with an error text.
        var unknown = await _client.GetJsonAsync($"api/app/study/get?id={Guid.NewGuid()}");
        Assert.False(unknown.GetProperty("isSuccess").GetBoolean());
        Assert.Equal("Study is not exists", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task The_worklist_narrows_by_patient_and_dates_and_by_the_users_branches()
    {
        await StableAsync(fixture.PatientA, 2);
        // The date bounds keep the CT, whose study date falls inside them, and drop the earlier
        // chest CR.
        var between = await _client.GetJsonAsync($"api/app/study/get-list?PatinetId={fixture.PatientA}&StudyDateFrom=2026-12-04&StudyDateTo=2026-12-31");
        Assert.Equal([fixture.CtStudy], between.Items().Select(s => s.GetProperty("dicomStudyId").GetString()));
        // A user who works for no branch sees nothing of all branches.
        Assert.Empty((await _client.GetJsonAsync("api/app/study/get-list?ViewType=0")).Items());
    }

    /// <summary>
    /// Compares an unrestricted user with a new user limited by modality groups to CR and CT. The
    /// comparison covers the modality list, patient history, worklist, prior studies and
    /// statistics.
    /// </summary>
    [Fact]
    public async Task Modalities_history_prior_studies_and_statistics_answer_from_the_studies_the_user_may_see()
    {
        var patientA = await StableAsync(fixture.PatientA, 2);
        await StableAsync(fixture.PatientB, 1);
        // Without modality groups the user is not limited; restricted to CR and CT, sees those only. The restricted user is
        // a new one, as the event reaches the other test classes' hosts too.
        Assert.Contains("MR", await _client.GetFromJsonAsync<List<string>>("api/app/study/get-modality-list") ?? []);
        Assert.Single((await _client.GetJsonAsync($"api/app/study/get-patient-history-list?PatientId={fixture.PatientB}")).Items());
        var user = Guid.NewGuid();
        // The user is made known through the user-created event and then restricted through the
        // performing-physician event. Both are handled asynchronously, hence the wait on the
        // modality list.
        await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Created", new { Entity = new { Id = user, EntityVersion = 1, UserName = "ct-" + fixture.Run, Name = "Ct", IsActive = true } });
        await EventQueue.PublishAsync("Melteria.UserManagement.PerformingPhysician.PerformingPhysicianModalityRestrictionEto",
            new { UserId = user, PerformingPhysicianId = Guid.NewGuid(), ModalityGroupNames = new[] { "CR", "CT" } });
        var restricted = fixture.Host.Client(user);
        var modalities = await restricted.EventuallyAsync("api/app/study/get-modality-list", m => m.EnumerateArray().All(x => x.GetString() != "MR"));
        Assert.Contains("CT", modalities.EnumerateArray().Select(m => m.GetString()));

        var history = await restricted.GetJsonAsync($"api/app/study/get-patient-history-list?PatientId={fixture.PatientA}");
        // Patient A's two studies are CR and CT, both allowed, while patient B has only an MR, so
        // that history and worklist come back empty.
        Assert.Equal(2, history.GetProperty("totalCount").GetInt64());
        Assert.Empty((await restricted.GetJsonAsync($"api/app/study/get-patient-history-list?PatientId={fixture.PatientB}")).Items());
        var worklist = await restricted.GetJsonAsync($"api/app/study/get-list?PatinetId={fixture.PatientB}");
        Assert.Equal(0, worklist.GetProperty("totalCount").GetInt64());
        Assert.Empty(worklist.Items());

        var dicomPatient = patientA.Items().First().GetProperty("dicomPatientId").GetString();
        // With one study per page, page 2 holds the second of the patient's two studies, the chest
        // CR, while totalCount still counts both. The patient is given by dicomPatientId.
        var prior = await _client.GetJsonAsync($"api/app/study/get-prior-studies?PatientId={dicomPatient}&PageSize=1&Page=2");
        Assert.Equal(2, prior.GetProperty("totalCount").GetInt64());
        Assert.Equal([fixture.ChestStudy], prior.Items().Select(s => s.GetProperty("dicomStudyId").GetString()));

        // A range around the CT's study date with Modality=CT must include the CT and nothing of
        // another modality.
        var statistics = await _client.GetJsonAsync("api/app/study-statistics/get-study-statistics?Modality=CT&StartDate=2026-12-05&EndDate=2026-12-06");
        Assert.Contains(statistics.Items(), s => s.GetProperty("dicomStudyId").GetString() == fixture.CtStudy);
        Assert.DoesNotContain(statistics.Items(), s => s.GetProperty("modality").GetString() != "CT");
        // Filtered by assigned users, the unassigned CT is not among theirs.
        statistics = await _client.GetJsonAsync($"api/app/study-statistics/get-study-statistics?Modality=CT&StartDate=2026-12-05&EndDate=2026-12-06&AssignedId={Guid.NewGuid()}");
        Assert.DoesNotContain(statistics.Items(), s => s.GetProperty("dicomStudyId").GetString() == fixture.CtStudy);
    }
}

/// <summary>
/// Uses its own host with one configured tenant, to check that engine events land in that tenant
/// and not in the default one.
/// </summary>
public class OrthancEventTests
{
    /// <summary>
    /// Publishes the same NewStudy event twice and requires exactly one study, held in the
    /// configured tenant and unseen by a client without a tenant. A change for an unknown study
    /// must return without throwing.
    /// </summary>
    [Fact]
    public async Task An_OrthancEvent_from_the_DICOM_engine_creates_the_study_in_its_configured_tenant_once()
    {
        var tenant = Guid.NewGuid();
        // The tenant's name is the same as the source given in the events below.
        await using var host = new PacsHost(new() { ["Tenants:0:Id"] = tenant.ToString(), ["Tenants:0:Name"] = "engine" });
        var client = host.Client(tenantId: tenant);
        // Only the engine's events bring studies into this program here: its own poller is stopped.
        await host.Services.GetRequiredService<Volo.Abp.BackgroundWorkers.BackgroundWorkerManager>().StopAllAsync();
        // The configured tenant was seeded at start: no tenant.created event comes first.
        Assert.Equal(1, (await client.GetJsonAsync("api/app/branch/get-list")).GetProperty("totalCount").GetInt64());

        // A fresh patient id keeps this study apart from others in the shared engine.
        var patient = "PE-" + Guid.NewGuid().ToString("N")[..8];
        var (_, _, study) = await Orthanc.CreateAsync(new { PatientID = patient, PatientName = "POE^EDGAR", AccessionNumber = "E-" + patient, Modality = "DX", StudyDate = "20261211" });
        // Sending the change twice checks that the study is created once however often its change
        // arrives.
        for (var i = 0; i < 2; i++)
        {
            await EventQueue.PublishAsync("Melteria.Pacs.OrthancEvent", new { data = new { change_type = "NewStudy", resource_id = study }, source = "engine" });
        }

        await client.EventuallyAsync($"api/app/study/get-list?PatinetId={patient}", l => l.Items().Any());
        // Once the first study appears, a further second gives the duplicate time to be handled
        // before Single checks that there is still one.
        await Task.Delay(1000);
        var studies = await client.GetJsonAsync($"api/app/study/get-list?PatinetId={patient}");
        Assert.Equal(tenant, studies.Items().Single().GetProperty("tenantId").GetGuid());
        Assert.Empty((await host.Client().GetJsonAsync($"api/app/study/get-list?PatinetId={patient}")).Items());

        // A change for a study that Orthanc does not have is logged and the handler returns, so the poller moves on.
        using var scope = host.Services.CreateScope();
        // Called directly with a resource id the engine does not have; the test fails if the
        // handler throws.
        await scope.ServiceProvider.GetRequiredService<EventHandlers.OrthancEventHandler>()
            .HandleEventAsync(new OrthancEvent { data = new EventData { change_type = Enums.ChangeType.NewStudy, resource_id = "no-such-study" }, source = "engine" });
    }
}

[CollectionDefinition("seq.txt", DisableParallelization = true)]
public class SequenceFileCollection;

/// <summary>Alone, after the other classes: every host's poller reads and writes the one seq.txt of the working folder.</summary>
[Collection("seq.txt")]
public class FirstStartTests
{
    [Fact]
    public async Task Without_seq_txt_or_with_an_empty_one_the_program_starts_and_polls_from_the_first_change()
    {
        // The current content is saved, and the file must exist at the start or this read throws.
        var saved = await File.ReadAllTextAsync("seq.txt");
        try
        {
            // Missing at the first start, empty when a save was cut short.
            foreach (var missing in new[] { true, false })
            {
                // The first pass deletes the file, and the second writes it empty.
                if (missing) File.Delete("seq.txt");
                else await File.WriteAllTextAsync("seq.txt", "");
                // A new host per pass, disposed at the end of the pass, so each start meets the
                // prepared file.
                await using var host = new PacsHost();
                // An OK answer shows that the host started with the file missing or empty.
                Assert.Equal(HttpStatusCode.OK, (await host.Client().GetAsync("api/app/study/get-modality-list")).StatusCode);
            }
        }
        finally
        {
            // Restores the saved content for the hosts that start later.
            await File.WriteAllTextAsync("seq.txt", saved);
        }
    }
}

/// <summary>
/// Pure checks of the age and body-region rules, with no host.
/// </summary>
public class StudyRulesTests
{
    /// <summary>
    /// Ages lose surrounding spaces and leading zeros, keep at least one digit and get an
    /// upper-case Y, so 000Y gives 0Y. A value not in digits-plus-Y form, and the empty string,
    /// come back unchanged.
    /// </summary>
    [Theory]
    [InlineData("007y", "7Y")]
    [InlineData(" 00007Y ", "7Y")]
    [InlineData("000Y", "0Y")]
    [InlineData("7 years", "7 years")]
    [InlineData("", "")]
    public void DicomAgeHelper_normalizes_ages(string age, string expected) => Assert.Equal(expected, DicomAgeHelper.NormalizeAge(age));

    /// <summary>
    /// The age counts whole years from birth to study date, one fewer when that year's birthday has
    /// not yet come, and is padded to three digits with Y. A birth after the study date, or an
    /// unparsable one, gives the empty string.
    /// </summary>
    [Fact]
    public void DicomAgeHelper_derives_the_age_from_the_birth_date_at_the_study_date()
    {
        Assert.Equal("046Y", DicomAgeHelper.AgeFromBirthDate("19800115", new DateTime(2026, 12, 5)));
        Assert.Equal("045Y", DicomAgeHelper.AgeFromBirthDate("19801215", new DateTime(2026, 12, 5)));
        Assert.Equal("", DicomAgeHelper.AgeFromBirthDate("20300101", new DateTime(2026, 12, 5)));
        Assert.Equal("", DicomAgeHelper.AgeFromBirthDate("not-a-date", new DateTime(2026, 12, 5)));
    }

    /// <summary>
    /// Each tuple gives a body part, a description and a count. A region comes from the description
    /// when the body part is empty, as abdomen pelvis gives ABDOMEN, and duplicates merge
    /// regardless of case. The ABDOMEN series with description scout and 2 is dropped, and a --
    /// body part gives no region.
    /// </summary>
    [Fact]
    public void BodyRegionResolver_keeps_distinct_regions_of_long_enough_series()
    {
        Assert.Equal(["CHEST", "ABDOMEN"], BodyRegionResolver.CanonicalRegions([("CHEST", "", 10), ("", "abdomen pelvis", 5), ("Chest", "", 4)]));
        Assert.Equal(["CHEST"], BodyRegionResolver.CanonicalRegions([("CHEST", "", 10), ("ABDOMEN", "scout", 2)]));
        Assert.Empty(BodyRegionResolver.CanonicalRegions([("--", null!, 10)]));
    }
}
