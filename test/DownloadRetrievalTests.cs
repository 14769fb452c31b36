/*
 * Covers the ways studies leave the system: a zipped download prepared on the server, tokened
 * links for download, view and upload, pulling a study back from a branch engine, and sweeping
 * anonymized copies. Each test first pushes a fresh study into the central Orthanc through
 * IngestAsync and waits until the worklist has received it. Patient ids are built from
 * fixture.Run, so each test works on its own patient. The application is called through the
 * fixture host's client, while the static clients talk straight to the central engine, the branch
 * engine and the token service to check what the application did there. Answers are read as JSON
 * envelopes whose value or error property carries the outcome.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dignite.Abp.Notifications;
using Melteria.Pacs.JobArgs;
using Melteria.Pacs.Workers;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.Pacs.Tests;

/// <summary>
/// One WorkflowFixture host is shared by the four tests, and they change shared state such as
/// settings, branches and engine contents. Anything a test changes must therefore be put back, or
/// must belong to its own study.
/// </summary>
public class DownloadRetrievalTests(WorkflowFixture fixture) : IClassFixture<WorkflowFixture>
{
    /// <summary>
    /// Client of the application under test; the static clients below bypass it to inspect the
    /// engines and the issued tokens directly.
    /// </summary>
    private readonly HttpClient _client = fixture.Host.Client();
    /// <summary>
    /// Reads issued tokens back under tokens/ by their value, so the link test can check which
    /// request each token was issued for.
    /// </summary>
    private static readonly HttpClient StandIn = new() { BaseAddress = new Uri("http://127.0.0.1:5081/") };
    /// <summary>
    /// The central engine, the one IngestAsync writes to through the Orthanc helper, and the source
    /// of the instances copied to the branch engine.
    /// </summary>
    private static readonly HttpClient Central = new() { BaseAddress = new Uri("http://127.0.0.1:8042/") };
    /// <summary>
    /// The second engine, reached by the branch that the retrieval test creates through its
    /// pacsRouterRealIP.
    /// </summary>
    private static readonly HttpClient BranchEngine = new() { BaseAddress = new Uri("http://127.0.0.1:8043/") };

    /// <summary>
    /// Creates a one-instance study for the patient and waits, with a limit of 60, for the worklist
    /// to show it with lastReceived set. Single then fails the test if the patient id matched more
    /// than one study, which is why callers build ids from fixture.Run.
    /// </summary>
    private async Task<JsonElement> IngestAsync(string patient)
    {
        await Orthanc.CreateAsync(new { PatientID = patient, PatientName = "FETCH^ME", AccessionNumber = "F-" + patient, Modality = "CR", StudyDate = "20261212" });
        return (await _client.EventuallyAsync($"api/app/study/get-list?PatinetId={patient}",
            l => l.Items().Any(s => s.GetProperty("lastReceived").ValueKind != JsonValueKind.Null), 60)).Items().Single();
    }

    /// <summary>
    /// Walks a download request through its states. The first request returns a requestId, and a
    /// second one made while it runs reports alreadyInProgress instead of starting again. The
    /// status must end at 3, the request must be listed among the user's downloads, and the fetched
    /// zip must hold one non-empty DICOM file. An unknown study id yields an error message in the
    /// envelope.
    /// </summary>
    [Fact]
    public async Task A_study_is_prepared_as_a_zip_on_the_server_and_fetched()
    {
        var study = await IngestAsync("Z-" + fixture.Run);
        var id = study.GetProperty("id").GetGuid();

        var requested = (await _client.PostJsonAsync("api/app/study-download/request-download", new { studyId = id, type = 0 })).GetProperty("value");
        var requestId = requested.GetProperty("requestId").GetGuid();
        Assert.True((await _client.PostJsonAsync("api/app/study-download/request-download", new { studyId = id, type = 0 })).GetProperty("value").GetProperty("alreadyInProgress").GetBoolean());

        // Both 3 and 5 stop the wait, so a request that ends at 5 fails at once on the next
        // assertion instead of running out the limit.
        var status = await _client.EventuallyAsync($"api/app/study-download/get-download-status?requestId={requestId}",
            s => s.GetProperty("value").GetProperty("status").GetInt32() is 3 or 5, 60);
        Assert.Equal(3, status.GetProperty("value").GetProperty("status").GetInt32());
        Assert.Contains((await _client.GetJsonAsync("api/app/study-download/get-my-downloads")).GetProperty("value").EnumerateArray(),
            d => d.GetProperty("requestId").GetGuid() == requestId);

        var zip = await _client.PostAsync($"api/app/study-download/fetch?requestId={requestId}", null);
        Assert.Equal("application/zip", zip.Content.Headers.ContentType?.MediaType);
        using var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync());
        // Counting only entries with a non-zero length ignores empty entries such as folders, and
        // requires exactly one file for the one-instance study.
        var entry = Assert.Single(archive.Entries, e => e.Length > 0);
        using var dicom = new BinaryReader(entry.Open());
        // A DICOM part 10 file starts with a 128-byte preamble followed by the four characters
        // DICM. Skipping the preamble and reading four characters therefore checks that the entry
        // is such a file.
        dicom.ReadBytes(128);
        Assert.Equal("DICM", new string(dicom.ReadChars(4)));

        // Guid.NewGuid gives an id that no study has, so the service must answer with its
        // not-found error.
        Assert.Equal("The study was not found.", (await _client.PostJsonAsync("api/app/study-download/request-download", new { studyId = Guid.NewGuid(), type = 0 })).GetProperty("error").GetString());
    }

    /// <summary>
    /// Checks that each link carries a token the token service issued for exactly that request and
    /// for the calling user. It also checks that the permission guards the archive endpoint, and
    /// that all three endpoints refuse while the service password is missing from the settings.
    /// </summary>
    [Fact]
    public async Task Download_view_and_upload_links_come_from_DicomAuth_with_a_token_for_that_study()
    {
        var study = await IngestAsync("T-" + fixture.Run);
        var dicom = study.GetProperty("dicomStudyId").GetString();

        var download = await _client.GetJsonAsync($"api/app/download-token/get-archive-url?DicomEngineId={dicom}&Filename=study.zip");
        // The method's own [Authorize(permission)]: a role without grants is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await fixture.Host.Client(role: "nobody").GetAsync($"api/app/download-token/get-archive-url?DicomEngineId={dicom}&Filename=study.zip")).StatusCode);
        // The download URL ends with the token itself.
        Assert.EndsWith(download.GetProperty("token").GetString(), download.GetProperty("downloadUrl").GetString());
        // Looking the token up on the StandIn service shows what was asked for: the study's engine
        // id, the archive type and the admin as user.
        var issued = await StandIn.GetFromJsonAsync<JsonElement>($"tokens/{download.GetProperty("token").GetString()}");
        Assert.Equal(dicom, issued.GetProperty("request").GetProperty("orthanc-id").GetString());
        Assert.Equal("archive", issued.GetProperty("request").GetProperty("type").GetString());
        Assert.Equal(PacsHost.AdminId.ToString(), issued.GetProperty("user-id").GetString());

        // The view token carries a list of studies, and the first one's orthanc-id must be the
        // engine id passed as Studies[0].DicomEngineId.
        var view = await _client.GetJsonAsync($"api/app/view-token/get-view-token?Studies[0].DicomUid=1.2.3&Studies[0].DicomEngineId={dicom}");
        issued = await StandIn.GetFromJsonAsync<JsonElement>($"tokens/{view.GetProperty("token").GetString()}");
        Assert.Equal(dicom, issued.GetProperty("request").GetProperty("studies")[0].GetProperty("orthanc-id").GetString());

        // Upload tokens are keyed by the study instance uid passed in, not by an engine id.
        var upload = await _client.GetJsonAsync("api/app/upload-token/get-upload-url?StudyInstanceUid=1.2.3");
        issued = await StandIn.GetFromJsonAsync<JsonElement>($"tokens/{upload.GetProperty("token").GetString()}");
        Assert.Equal("1.2.3", issued.GetProperty("request").GetProperty("study-instance-uid").GetString());

        // Without the DicomAuth password in the settings, no link is asked for.
        var configuration = fixture.Host.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        // The current value is kept so the finally block can restore it; the host is shared by the
        // class, so leaving it cleared would break the other tests.
        var password = configuration["Settings:Pacs.DicomAuthPassword"];
        // Setting the key to null in the live IConfiguration makes the setting read as absent on
        // the following requests.
        configuration["Settings:Pacs.DicomAuthPassword"] = null;
        try
        {
            foreach (var url in new[] { $"api/app/download-token/get-archive-url?DicomEngineId={dicom}&Filename=study.zip", "api/app/view-token/get-view-token?Studies[0].DicomUid=1.2.3", "api/app/upload-token/get-upload-url?StudyInstanceUid=1.2.3" })
            {
                // The refusal is parsed from the raw body, and its text sits under error.message.
                var refused = JsonDocument.Parse(await (await _client.GetAsync(url)).Content.ReadAsStringAsync()).RootElement;
                Assert.Equal("DicomAuth Password is not configured in tenant settings", refused.GetProperty("error").GetProperty("message").GetString());
            }
        }
        finally
        {
            configuration["Settings:Pacs.DicomAuthPassword"] = password;
        }
    }

    /// <summary>
    /// Builds a study that exists only on a branch engine. Its instances are copied there, the
    /// study is moved to a new branch pointing at that engine, and it is deleted centrally. A
    /// retrieval request then starts at status 0 and must reach 2, with 3 also ending the wait. It
    /// must bring the study back with its one image and notify the admin.
    /// </summary>
    [Fact]
    public async Task A_study_kept_only_on_its_branch_engine_is_pulled_into_the_central_one()
    {
        var study = await IngestAsync("R-" + fixture.Run);
        var (id, dicom) = (study.GetProperty("id").GetGuid(), study.GetProperty("dicomStudyId").GetString()!);
        // Before the move the study is on its first branch, which has no engine to retrieve from,
        // so retrieval is refused with an error.
        Assert.Equal("The study's branch has no DICOM engine to retrieve from.", (await _client.PostJsonAsync($"api/app/study-retrieval/request-retrieval?studyId={id}")).GetProperty("error").GetString());

        // The branch keeps the images; the central engine has let them go.
        foreach (var instance in await Central.GetFromJsonAsync<List<JsonElement>>($"studies/{dicom}/instances") ?? [])
        {
            // Each instance's raw file is read from the central engine and posted unchanged to the
            // branch engine, so both hold the same study before the central copy is deleted.
            var file = await Central.GetByteArrayAsync($"instances/{instance.GetProperty("ID").GetString()}/file");
            (await BranchEngine.PostAsync("instances", new ByteArrayContent(file))).EnsureSuccessStatusCode();
        }
        // The new branch's pacsRouterRealIP is the branch engine's host and port, which is where
        // retrieval will pull from.
        var branch = (await _client.PostJsonAsync("api/app/branch/create", new { name = "Remote " + fixture.Run, sendingAETitle = "REMOTE", pacsRouterRealIP = "127.0.0.1:8043" })).GetProperty("value").GetProperty("id").GetGuid();
        await _client.PostJsonAsync("api/app/study/change-branch", new { studyId = id, branchId = branch });
        // delete-dicom removes the study from the central engine only; the study record stays,
        // since retrieval status and images count below still find it by id.
        await _client.SendJsonAsync(HttpMethod.Delete, $"api/app/study/delete-dicom?dicomStudyId={dicom}");
        Assert.False(await Orthanc.ExistsAsync(dicom));

        var requested = (await _client.PostJsonAsync($"api/app/study-retrieval/request-retrieval?studyId={id}")).GetProperty("value");
        Assert.Equal(0, requested.GetProperty("status").GetInt32());
        var status = await _client.EventuallyAsync($"api/app/study-retrieval/get-retrieval-status?studyId={id}",
            s => s.GetProperty("value").GetProperty("status").GetInt32() is 2 or 3, 30);
        // The status body is the assertion message, so a failed retrieval shows its details.
        Assert.True(status.GetProperty("value").GetProperty("status").GetInt32() == 2, status.ToString());
        Assert.True(await Orthanc.ExistsAsync(dicom));
        // imagesCount is waited for on its own, apart from the status; 1 matches the single
        // instance IngestAsync created.
        await _client.EventuallyAsync($"api/app/study/get?id={id}", s => s.GetProperty("value").GetProperty("imagesCount").GetInt64() == 1, 30);

        using var scope = fixture.Host.Services.CreateScope();
        // A new scope gives a repository that reads the admin's notifications straight from the
        // store.
        var notifications = await scope.ServiceProvider.GetRequiredService<IRepository<UserNotification, Guid>>().GetListAsync(n => n.UserId == PacsHost.AdminId);
        // The cast requires studyId in the notification data to be held as a Guid.
        Assert.Contains(notifications, n => n.NotificationName == "Pacs.Study.Retrieved" && (Guid)n.Data["studyId"]! == id);
    }

    /// <summary>
    /// An anonymized copy made by the central engine must never show up as a study in the worklist.
    /// The sweep job must delete that copy and leave the original alone.
    /// </summary>
    [Fact]
    public async Task An_anonymized_copy_is_no_study_and_its_sweep_deletes_it_alone()
    {
        var study = await IngestAsync("A-" + fixture.Run);
        var dicom = study.GetProperty("dicomStudyId").GetString()!;
        // The engine's anonymize call answers with the new study's ID in its body.
        var copy = (await (await Central.PostAsJsonAsync($"studies/{dicom}/anonymize", new { })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ID").GetString()!;
        // A fixed seven-second wait gives ingestion time to act on the copy, so the empty result
        // below means something.
        await Task.Delay(7000);
        Assert.Empty((await _client.GetJsonAsync("api/app/study/get-list?MaxResultCount=1000")).Items().Where(s => s.GetProperty("dicomStudyId").GetString() == copy));

        using var scope = fixture.Host.Services.CreateScope();
        var job = scope.ServiceProvider.GetRequiredService<DeleteAnonymizedCopyJob>();
        // Running the job on the original first shows that an ordinary study survives it; the copy
        // is then deleted.
        await job.ExecuteAsync(new DeleteAnonymizedCopyJobArgs { DicomStudyId = dicom });
        await job.ExecuteAsync(new DeleteAnonymizedCopyJobArgs { DicomStudyId = copy });
        Assert.True(await Orthanc.ExistsAsync(dicom));
        Assert.False(await Orthanc.ExistsAsync(copy));
    }
}
