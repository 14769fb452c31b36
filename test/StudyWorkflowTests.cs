/*
 * Drives the study workflow over HTTP against a PacsHost that is fed real studies from Orthanc.
 * WorkflowFixture creates the host once for the whole class, publishes two local-user events, then
 * uploads three studies and waits until each appears in the study list. The tests pick studies
 * from its Studies by index and change them, so state carries over between tests. Each test checks
 * the HTTP results and the study log. Where a test binds an EventQueue it also checks the
 * published events, and some tests read repositories straight from the host's service provider.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dignite.Abp.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.Pacs.Tests;

/// <summary>Three studies from Orthanc, and two users of user management, for the workflow tests.</summary>
public class WorkflowFixture : IAsyncLifetime
{
    /// <summary>
    /// The doctor role is granted Pacs.study.EditReport, which the assignment test relies on when a
    /// doctor takes a report for editing.
    /// </summary>
    public PacsHost Host { get; } = new(new() { ["PermissionGrants:doctor:0"] = "Pacs.study.EditReport" });
    /// <summary>
    /// Static, so tests can name it as a target user; it matches the Id of the second user event
    /// published in InitializeAsync.
    /// </summary>
    public static readonly Guid Reader = Guid.NewGuid();
    /// <summary>
    /// Eight hex characters of a fresh GUID, appended to patient IDs and accession numbers so that
    /// each run's studies are unique and a get-list filter finds exactly one of them.
    /// </summary>
    public string Run { get; } = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Index i holds the study uploaded as W{i}; tests reuse entries by index, so a change made in
    /// one test is visible to the others.
    /// </summary>
    public List<(Guid Id, string Dicom)> Studies { get; } = [];

    public async Task InitializeAsync()
    {
        // Called only for its side effect, before the user events are published and before
        // Client() is used.
        Host.CreateClient();
        await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Created", new { Entity = new { Id = PacsHost.AdminId, EntityVersion = 1, UserName = "admin", Name = "Ad", IsActive = true } });
        // The reader's UserName is the name the assignment log is later expected to show.
        await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Created", new { Entity = new { Id = Reader, EntityVersion = 1, UserName = "reader", Name = "Rea", IsActive = true } });
        var client = Host.Client();
        for (var i = 0; i < 3; i++)
        {
            var (_, _, dicom) = await Orthanc.CreateAsync(new { PatientID = $"W{i}-{Run}", PatientName = $"PAT^{i}", AccessionNumber = $"W{i}-{Run}", Modality = "MR", StudyDate = "20261209" });
            // Polls the list filtered on this run's patient ID until the study has a lastReceived
            // value, so that it is in the worklist before Single() takes its id.
            var list = await client.EventuallyAsync($"api/app/study/get-list?PatinetId=W{i}-{Run}", l => l.Items().Any(s => s.GetProperty("lastReceived").ValueKind != JsonValueKind.Null), 60);
            Studies.Add((list.Items().Single().GetProperty("id").GetGuid(), dicom));
        }
    }

    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

/// <summary>
/// IClassFixture gives every test here the same WorkflowFixture, so they share its host and its
/// studies.
/// </summary>
public class StudyWorkflowTests(WorkflowFixture fixture) : IClassFixture<WorkflowFixture>
{
    /// <summary>
    /// Client() without arguments acts as the admin: the settings test sees PacsHost.AdminId in the
    /// events it triggers.
    /// </summary>
    private readonly HttpClient _client = fixture.Host.Client();

    /// <summary>
    /// Returns only the descriptions of up to 100 log entries; tests that check action codes fetch
    /// the log again instead.
    /// </summary>
    private async Task<List<string>> LogAsync(Guid study) =>
        (await _client.GetJsonAsync($"api/app/study/get-study-log?StudyId={study}&MaxResultCount=100")).Items().Select(l => l.GetProperty("actionDescription").GetString()!).ToList();

    /// <summary>
    /// Unwraps the "value" property of the get response, where the study fields sit.
    /// </summary>
    private Task<JsonElement> StudyAsync(Guid id) => _client.GetJsonAsync($"api/app/study/get?id={id}").ContinueWith(t => t.Result.GetProperty("value"));

    [Fact]
    public async Task A_study_is_updated_moved_through_statuses_and_rolled_back()
    {
        var (id, dicom) = fixture.Studies[0];
        // Bound before any change, so that the status event is not missed.
        await using var events = await EventQueue.BindAsync("Melteria.Pacs.DistributedEventArgs.StudyStatusUpdatedDistributedEventEto");

        // The update addresses the study by its Orthanc ID rather than by id, and the response
        // wraps the changed study in "value".
        var updated = await _client.SendJsonAsync(HttpMethod.Put, "api/app/study/update", new { dicomStudyId = dicom, patientName = "ROE^ANN", studyDescription = "MR knee", paymentStatus = 3 });
        Assert.Equal("ROE^ANN", updated.GetProperty("value").GetProperty("patientName").GetString());
        Assert.Equal("MR knee", (await StudyAsync(id)).GetProperty("studyDescription").GetString());

        // The status is set to 4 and then to 5, in that order, and each call must report
        // isSuccess.
        foreach (var status in new[] { 4, 5 })
        {
            Assert.True((await _client.PostJsonAsync("api/app/study/change-status", new { studyId = id, status })).GetProperty("isSuccess").GetBoolean());
        }
        var study = await StudyAsync(id);
        Assert.Equal(5, study.GetProperty("studyStatus").GetInt32());
        // The caller, here the admin, is recorded as the report verifier.
        Assert.Equal(PacsHost.AdminId, study.GetProperty("reportVerifierId").GetGuid());
        // The filter skips events that belong to any other study.
        var (name, body) = await events.NextAsync(b => b.GetProperty("dicomStudyId").GetString() == dicom);
        Assert.Equal("Reported", body.GetProperty("studyStatus").GetString());
        Assert.Equal(dicom, body.GetProperty("dicomStudyId").GetString());

        // The rollback returns the status from 5 to 4.
        await _client.PostJsonAsync($"api/app/study/rollback-report-status?studyId={id}");
        Assert.Equal(4, (await StudyAsync(id)).GetProperty("studyStatus").GetInt32());

        // A delivered report cannot be rolled back.
        await _client.PostJsonAsync("api/app/study/change-status", new { studyId = id, status = 10 });
        // After the status is set to 10, the same rollback is refused with a message in the
        // response body.
        var refused = await _client.PostJsonAsync($"api/app/study/rollback-report-status?studyId={id}");
        Assert.Equal("A report that was viewed or delivered cannot be rolled back.", refused.GetProperty("error").GetString());
        // An unknown study id is also answered with an error message.
        Assert.Equal("study not found", (await _client.PostJsonAsync($"api/app/study/rollback-report-status?studyId={Guid.NewGuid()}")).GetProperty("error").GetString());

        var log = await LogAsync(id);
        // The log must hold the rollback and a "Paid" entry; the update above is the only payment
        // change made in this test.
        Assert.Contains("Rollback", log);
        Assert.Contains("Paid", log);
        Assert.Equal(4, (await _client.GetJsonAsync($"api/app/study/get-study-log?StudyId={id}&MaxResultCount=100")).Items().Count(l => l.GetProperty("action").GetInt32() == 3));
    }

    [Fact]
    public async Task Assignment_priority_branch_suspension_and_note_are_logged_notified_and_published()
    {
        // Studies[1] is the main study here, and Studies[2] is used only for the bulk priority
        // change.
        var (id, dicom) = fixture.Studies[1];
        var (other, _) = fixture.Studies[2];
        await using var events = await EventQueue.BindAsync("Melteria.Pacs.DistributedEventArgs.StudyAssignmentChangedDistributedEventEto",
            "Melteria.Pacs.DistributedEventArgs.StudySuspensionChangedDistributedEventEto");

        await _client.PostJsonAsync("api/app/study/assign-to-user", new { studyIds = new[] { id }, userId = WorkflowFixture.Reader, assigneePermission = 0 });
        Assert.Equal(WorkflowFixture.Reader, (await StudyAsync(id)).GetProperty("assignedUserId").GetGuid());
        // The first assignment of this study publishes an assignment event that carries isAssigned
        // and the first assignee.
        var (name, body) = await events.NextAsync(b => b.GetProperty("dicomStudyId").GetString() == dicom);
        Assert.True(body.GetProperty("isAssigned").GetBoolean());
        Assert.Equal(WorkflowFixture.Reader, body.GetProperty("firstAssignedUserId").GetGuid());
        // Notifications are read straight from the repository in a fresh DI scope, and
        // Data["studyId"] is cast to Guid for the comparison.
        using (var scope = fixture.Host.Services.CreateScope())
        {
            var notifications = await scope.ServiceProvider.GetRequiredService<IRepository<UserNotification, Guid>>().GetListAsync(n => n.UserId == WorkflowFixture.Reader);
            Assert.Contains(notifications, n => n.NotificationName == "Pacs.Study.Assigned" && (Guid)n.Data["studyId"]! == id);
        }
        // A list that holds an unknown id makes the call report isSuccess false.
        Assert.False((await _client.PostJsonAsync("api/app/study/assign-to-user", new { studyIds = new[] { id, Guid.NewGuid() }, userId = WorkflowFixture.Reader, assigneePermission = 0 })).GetProperty("isSuccess").GetBoolean());

        await _client.PostJsonAsync("api/app/study/change-list-of-studies-priority", new { studyIds = new[] { id, other }, priority = 2 });
        Assert.Equal([2, 2], new[] { await StudyAsync(id), await StudyAsync(other) }.Select(s => s.GetProperty("priority").GetInt32()));

        // A new branch is created so that its name can be checked on the study and in the log.
        var branch = (await _client.PostJsonAsync("api/app/branch/create", new { name = "East", sendingAETitle = "EAST" })).GetProperty("value").GetProperty("id").GetGuid();
        await _client.PostJsonAsync("api/app/study/change-branch", new { studyId = id, branchId = branch });
        Assert.Equal("East", (await StudyAsync(id)).GetProperty("branch").GetString());

        await _client.PostJsonAsync("api/app/study/suspend", new { studyId = id, missingOldScans = true, comment = "old scans" });
        Assert.True((await StudyAsync(id)).GetProperty("suspended").GetBoolean());
        (name, body) = await events.NextAsync(b => b.GetProperty("dicomStudyId").GetString() == dicom);
        Assert.Equal("Melteria.Pacs.DistributedEventArgs.StudySuspensionChangedDistributedEventEto", name);
        Assert.True(body.GetProperty("isSuspended").GetBoolean());
        await _client.PostJsonAsync($"api/app/study/un-suspend?studyId={id}");
        Assert.False((await StudyAsync(id)).GetProperty("suspended").GetBoolean());

        await _client.PostJsonAsync("api/app/study/set-study-note", new { studyId = id, studyNote = "call the patient" });
        Assert.Equal("call the patient", (await StudyAsync(id)).GetProperty("studyNote").GetString());

        var log = await LogAsync(id);
        Assert.Contains("First Assigned To: reader", log);
        Assert.Contains("Study Note Updated", log);
        // The log is fetched again because LogAsync keeps only descriptions; the branch change
        // must appear as action 18 with the branch name.
        var entries = (await _client.GetJsonAsync($"api/app/study/get-study-log?StudyId={id}&MaxResultCount=100")).Items().ToList();
        Assert.Contains(entries, l => l.GetProperty("action").GetInt32() == 18 && l.GetProperty("branchName").GetString() == "East");
        Assert.Equal(2, (await _client.GetJsonAsync($"api/app/study/get-study-log?StudyId={id}&MaxResultCount=100")).Items().Count(l => l.GetProperty("action").GetInt32() is 13 or 14));
    }

    [Fact]
    public async Task Assigning_needs_the_status_permission_and_editing_is_for_admins_or_oneself()
    {
        // No test moves Studies[2] through statuses, so it is still New in whatever order the
        // tests run.
        var (id, _) = fixture.Studies[2];
        // A client acting as the reader with the doctor role, which holds the edit permission
        // granted in WorkflowFixture.
        var doctor = fixture.Host.Client(WorkflowFixture.Reader, role: "doctor");
        var refused = await doctor.PostJsonAsync("api/app/study/assign-to-user", new { studyIds = new[] { id }, userId = WorkflowFixture.Reader, assigneePermission = 0 });
        Assert.Equal("You may not assign studies whose status is New.", refused.GetProperty("error").GetString());
        // Taking a report for editing on behalf of another user is refused for the doctor.
        refused = await doctor.PostJsonAsync("api/app/study/assign-to-user", new { studyIds = new[] { id }, userId = PacsHost.AdminId, assigneePermission = 1 });
        Assert.Equal("You are not allowed to edit this report.", refused.GetProperty("error").GetString());
        // With the edit permission, a doctor takes the report for editing.
        Assert.True((await doctor.PostJsonAsync("api/app/study/assign-to-user", new { studyIds = new[] { id }, userId = WorkflowFixture.Reader, assigneePermission = 1 })).GetProperty("isSuccess").GetBoolean());
        using (var scope = fixture.Host.Services.CreateScope())
        {
            // The effect is checked in the repository: the reader is now the EditingUserId.
            Assert.Equal(WorkflowFixture.Reader, (await scope.ServiceProvider.GetRequiredService<IRepository<Entities.Study, Guid>>().GetAsync(id)).EditingUserId);
        }
        // The admin may make the same edit assignment.
        Assert.True((await _client.PostJsonAsync("api/app/study/assign-to-user", new { studyIds = new[] { id }, userId = WorkflowFixture.Reader, assigneePermission = 1 })).GetProperty("isSuccess").GetBoolean());
    }

    [Fact]
    public async Task Diagnoses_and_files_are_kept_with_the_study()
    {
        // Studies[2] gets the diagnoses and files, and Studies[1] only receives a shared
        // attachment.
        var (id, _) = fixture.Studies[2];
        var (other, _) = fixture.Studies[1];
        // Two of the master list that the host seeds from appsettings.json's Diagnoses.
        Guid[] diagnoses = [Guid.Parse("6b1f0c2a-3d4e-4f5a-8b6c-7d8e9f0a1b2c"), Guid.Parse("6b1f0c2a-3d4e-4f5a-8b6c-7d8e9f0a1b2d")];
        // A random id is appended to the two known diagnoses; only the two known titles come back,
        // so the unknown id is dropped.
        await _client.PostJsonAsync("api/app/study/add-diagnosis", new { studyId = id, diagnosisIds = diagnoses.Append(Guid.NewGuid()) });
        var studyDiagnoses = await _client.GetJsonAsync($"api/app/study/get-study-diagnosis?studyId={id}");
        Assert.Equal(["Fracture", "Pneumonia"], studyDiagnoses.Items().Select(d => d.GetProperty("title").GetString()));
        // Updating a master diagnosis returns the changed entry in "value".
        var master = await _client.SendJsonAsync(HttpMethod.Put, "api/app/study/update-diagnosis", new { id = diagnoses[1], title = "Lobar pneumonia" });
        Assert.Equal("Lobar pneumonia", master.GetProperty("value").GetProperty("title").GetString());

        var uploads = new List<JsonElement>();
        // Both files are sent as application/pdf in the streamContent field, and their response
        // bodies are kept so they can be sent back later as fileUploadDto.
        foreach (var (file, bytes) in new[] { ("a.pdf", new byte[] { 1, 2, 3, 250 }), ("b.txt", "note"u8.ToArray()) })
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue("application/pdf") } }, "streamContent", file } };
            var response = await _client.PostAsync("api/app/files/upload", form);
            uploads.Add(JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
        }
        // Each stored file name starts with the Attachements/ folder, and this name later serves
        // as the FileId.
        Assert.All(uploads, u => Assert.StartsWith("Attachements/", u.GetProperty("fileName").GetString()));
        var stored = (await _client.GetJsonAsync("api/app/files/get-list?OriginalName=a.pdf")).Items().Single();
        // Uploads leave Description null: a filter on it skips them as the database would.
        var described = (await _client.PostJsonAsync("api/app/files/create", new { description = "Referral letter", contentType = "application/pdf", filePath = "c.pdf", originalName = "c.pdf" })).GetProperty("id").GetGuid();
        // Filtering by REFERRAL finds "Referral letter", so the match ignores case.
        Assert.Equal([described], (await _client.GetJsonAsync("api/app/files/get-list?Description=REFERRAL")).Items().Select(f => f.GetProperty("id").GetGuid()));
        var downloaded = await _client.PostJsonAsync($"api/app/files/download-file?id={stored.GetProperty("id").GetGuid()}");
        // The download returns the bytes base64-encoded in item2, and they must equal the bytes
        // a.pdf was uploaded with.
        Assert.Equal(new byte[] { 1, 2, 3, 250 }, downloaded.GetProperty("item2").GetBytesFromBase64());

        await _client.PostJsonAsync("api/app/study/attach-file", new { studyId = id, fileUploadDto = uploads[0] });
        // The second upload is attached to both studies at once.
        await _client.PostJsonAsync("api/app/study/attach-files-to-studies", new { studyIds = new[] { id, other }, fileUploadDto = uploads[1] });
        // Studies[2] now holds both files, while Studies[1] holds only b.txt.
        Assert.Equal(2, (await StudyAsync(id)).GetProperty("studyFiles").GetArrayLength());
        Assert.Equal(["b.txt"], (await StudyAsync(other)).GetProperty("studyFiles").EnumerateArray().Select(f => f.GetProperty("originalName").GetString()));
        var path = uploads[1].GetProperty("fileName").GetString();
        // The FileId is the stored file name, escaped because it contains a slash.
        await _client.SendJsonAsync(HttpMethod.Delete, $"api/app/study/delete-file?StudyId={id}&FileId={Uri.EscapeDataString(path!)}");
        var files = (await StudyAsync(id)).GetProperty("studyFiles");
        Assert.Equal(["a.pdf"], files.EnumerateArray().Select(f => f.GetProperty("originalName").GetString()));
        Assert.NotNull(files[0].GetProperty("uploadedAt").GetString());
        // An unknown FileId is answered with an error message.
        Assert.Equal("File not found", (await _client.SendJsonAsync(HttpMethod.Delete, $"api/app/study/delete-file?StudyId={id}&FileId=nope")).GetProperty("error").GetString());
        var log = await LogAsync(id);
        // The deletion leaves a log entry that names b.txt.
        Assert.Contains(log, l => l.Contains("b.txt"));
    }

    [Fact]
    public async Task Deleting_a_study_removes_it_from_the_worklist_and_its_images_from_Orthanc()
    {
        // A fresh CT study with a run-unique patient ID, so the fixture's studies are left
        // untouched.
        var (_, _, dicom) = await Orthanc.CreateAsync(new { PatientID = "DEL-" + fixture.Run, AccessionNumber = "DEL-" + fixture.Run, Modality = "CT" });
        var study = (await _client.EventuallyAsync($"api/app/study/get-list?PatinetId=DEL-{fixture.Run}", l => l.Items().Any(), 30)).Items().Single();
        var id = study.GetProperty("id").GetGuid();

        // Deleting by Orthanc ID removes the images but keeps the study, whose image count drops
        // to 0.
        Assert.True((await _client.SendJsonAsync(HttpMethod.Delete, $"api/app/study/delete-dicom?dicomStudyId={dicom}")).GetProperty("isSuccess").GetBoolean());
        Assert.False(await Orthanc.ExistsAsync(dicom));
        Assert.Equal(0, (await StudyAsync(id)).GetProperty("imagesCount").GetInt64());

        // Deleting by id removes the study itself, so the list is empty and a second delete gets
        // an error.
        Assert.True((await _client.SendJsonAsync(HttpMethod.Delete, $"api/app/study/delete?id={id}")).GetProperty("value").GetBoolean());
        Assert.Empty((await _client.GetJsonAsync($"api/app/study/get-list?PatinetId=DEL-{fixture.Run}")).Items());
        Assert.Equal("Study is not exists", (await _client.SendJsonAsync(HttpMethod.Delete, $"api/app/study/delete?id={id}")).GetProperty("error").GetString());
    }
}
