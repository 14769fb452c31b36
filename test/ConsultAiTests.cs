/*
 * End-to-end checks of the PACS application through its HTTP API, run against a PacsHost together
 * with an Orthanc server and the EventQueue. Users are seeded by publishing LocalUserEto.Created
 * events and studies by uploading DICOM to Orthanc. Both are handled asynchronously, so the tests
 * poll with EventuallyAsync until the host lists them. ConsultSubscriptionTurnaroundTests share
 * one WorkflowFixture's studies for consults, study and arrival subscriptions and the turnaround
 * report. AiTests share an AiFixture whose host has AI report validation turned on through
 * configuration. Notifications are checked by reading the stored rows directly, and queued
 * background jobs through Host.Jobs.
 */
using System.Net;
using System.Text.Json;
using Dignite.Abp.Notifications;
using Melteria.Pacs.Entities;
using Melteria.Pacs.JobArgs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.Pacs.Tests;

public static class Notifications
{
    /// <summary>
    /// Reads the stored UserNotification rows for one user and notification name straight from the
    /// host's repository, in a scope of its own. Every match is returned, so callers state the
    /// expected count with Single, Contains or Empty.
    /// </summary>
    public static async Task<List<UserNotification>> OfAsync(PacsHost host, Guid userId, string name)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IRepository<UserNotification, Guid>>().GetListAsync(n => n.UserId == userId && n.NotificationName == name);
    }
}

public class ConsultSubscriptionTurnaroundTests(WorkflowFixture fixture) : IClassFixture<WorkflowFixture>
{
    /// <summary>
    /// Host.Client() with no user id. fixture.Host.Client(id) gives a client acting as that user,
    /// which the tests use to check what each user may see.
    /// </summary>
    private readonly HttpClient _client = fixture.Host.Client();

    [Fact]
    public async Task A_consult_goes_to_an_active_consulting_user_who_is_notified_and_reads_it()
    {
        // An active Radiologist, an inactive Radiologist and an active user with no roles, all
        // with fresh GUIDs so other tests on the shared fixture don't see them. Only the first
        // should be able to receive a consult.
        var (radiologist, inactive, plain) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        foreach (var (id, name, active, roles) in new[] { (radiologist, "rad", true, new[] { "Radiologist" }), (inactive, "off", false, new[] { "Radiologist" }), (plain, "plain", true, Array.Empty<string>()) })
        {
            await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Created", new { Entity = new { Id = id, EntityVersion = 1, UserName = name, Name = name, IsActive = active, Roles = roles } });
        }
        // Waits only for plain, the last one published, and then treats all three as present.
        await _client.EventuallyAsync("api/app/local-user-lookup/get-local-users-list?MaxResultCount=100", l => l.Items().Count(u => u.GetProperty("id").GetGuid() == plain) == 1);
        var study = fixture.Studies[1].Id;

        foreach (var refused in new[] { inactive, plain })
        {
            // Refusals come back as a body carrying an error code, not as a failed call. The
            // inactive user and the role-less one get the same code.
            var answer = await _client.PostJsonAsync("api/app/study-consult/request-consult", new { studyId = study, toUserId = refused, message = "?" });
            Assert.Equal("Pacs:Consult:RecipientNotConsultable", answer.GetProperty("error").GetString());
        }
        var consult = (await _client.PostJsonAsync("api/app/study-consult/request-consult", new { studyId = study, toUserId = radiologist, message = "Second look at the knee?" })).GetProperty("value");
        Assert.Equal(radiologist, consult.GetProperty("toUserId").GetGuid());

        var log = await _client.GetJsonAsync($"api/app/study/get-study-log?StudyId={study}&MaxResultCount=100");
        Assert.Contains(log.Items(), l => l.GetProperty("actionDescription").GetString() == "Consult requested from: rad");
        var notification = Assert.Single(await Notifications.OfAsync(fixture.Host, radiologist, "Pacs.Study.ConsultRequested"));
        Assert.Equal("Second look at the knee?", notification.Data["message"]);

        var consultId = consult.GetProperty("id").GetGuid();
        // The requester fetching the consult leaves readTime null. Only the recipient's fetch at
        // the next step sets it.
        Assert.Equal(JsonValueKind.Null, (await _client.GetJsonAsync($"api/app/study-consult/get-consult?id={consultId}")).GetProperty("value").GetProperty("readTime").ValueKind);
        var read = (await fixture.Host.Client(radiologist).GetJsonAsync($"api/app/study-consult/get-consult?id={consultId}")).GetProperty("value");
        Assert.Equal("Second look at the knee?", read.GetProperty("message").GetString());
        Assert.NotEqual(JsonValueKind.Null, read.GetProperty("readTime").ValueKind);
        // A user who neither sent nor received the consult gets the same NotFound code as for a
        // consult that doesn't exist.
        Assert.Equal("Pacs:Consult:NotFound", (await fixture.Host.Client(plain).GetJsonAsync($"api/app/study-consult/get-consult?id={consultId}")).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Followers_hear_of_the_events_they_follow_and_arrival_subscribers_of_matching_new_studies()
    {
        var follower = Guid.NewGuid();
        var client = fixture.Host.Client(follower);
        var study = fixture.Studies[2].Id;
        await client.PostJsonAsync("api/app/study-subscription/subscribe-to-study", new { studyId = study, subscribedEvents = new[] { 0 } });
        Assert.Equal([0], (await client.GetJsonAsync($"api/app/study-subscription/get-study-subscription?studyId={study}")).GetProperty("subscribedEvents").EnumerateArray().Select(e => e.GetInt32()));

        // Two status changes on the followed study. The follower chose only event 0, so it must
        // get exactly one StudyCompleted notification and no StudyAccepted one.
        await _client.PostJsonAsync("api/app/study/change-status", new { studyId = study, status = 8 });
        await _client.PostJsonAsync("api/app/study/change-status", new { studyId = study, status = 7 });
        var completed = Assert.Single(await Notifications.OfAsync(fixture.Host, follower, "Pacs.Study.StudyCompleted"));
        // The cast asserts that the notification data keeps the study id as a Guid.
        Assert.Equal(study, (Guid)completed.Data["studyId"]!);
        Assert.Empty(await Notifications.OfAsync(fixture.Host, follower, "Pacs.Study.StudyAccepted"));

        // Unsubscribing reports success only when a subscription existed. The first call gives
        // true and the second false, and in between the lookup answers 204 No Content.
        Assert.True((await client.PostJsonAsync($"api/app/study-subscription/unsubscribe-from-study?studyId={study}")).GetProperty("isSuccess").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"api/app/study-subscription/get-study-subscription?studyId={study}")).StatusCode);
        Assert.False((await client.PostJsonAsync($"api/app/study-subscription/unsubscribe-from-study?studyId={study}")).GetProperty("isSuccess").GetBoolean());

        var arrival = (await client.PostJsonAsync("api/app/study-subscription/create-arrival-subscription", new { branchIds = Array.Empty<Guid>(), modalities = new[] { "CR" } })).GetProperty("value").GetProperty("id").GetGuid();
        // The update replaces the list. The stored modalities are trimmed and upper-cased with
        // their order kept, so " us " and CR come back as US and CR.
        await client.SendJsonAsync(HttpMethod.Put, $"api/app/study-subscription/update-arrival-subscription?id={arrival}", new { branchIds = Array.Empty<Guid>(), modalities = new[] { " us ", "CR" } });
        Assert.Equal(["US", "CR"], (await client.GetJsonAsync("api/app/study-subscription/get-my-arrival-subscriptions")).EnumerateArray().Single().GetProperty("modalities").EnumerateArray().Select(m => m.GetString()));
        // _client, which does not own the subscription, gets isSuccess false. The owner's delete
        // near the end succeeds.
        Assert.False((await _client.SendJsonAsync(HttpMethod.Delete, $"api/app/study-subscription/delete-arrival-subscription?id={arrival}")).GetProperty("isSuccess").GetBoolean());

        var patient = "US-" + fixture.Run;
        await Orthanc.CreateAsync(new { PatientID = patient, PatientName = "ARR^IVAL", AccessionNumber = patient, Modality = "US", StudyDate = "20261210" });
        // Polls with a limit of 60 instead of the default until the uploaded study is listed with
        // lastReceived set.
        var list = await _client.EventuallyAsync($"api/app/study/get-list?PatinetId={patient}", l => l.Items().Any(s => s.GetProperty("lastReceived").ValueKind != JsonValueKind.Null), 60);
        var arrived = list.Items().Single().GetProperty("id").GetGuid();
        // The arrival subscription has an empty branch list, yet the new US study still reaches
        // the follower as an Arrived notification, so an empty branch list doesn't filter.
        Assert.Contains(await Notifications.OfAsync(fixture.Host, follower, "Pacs.Study.Arrived"), n => (Guid)n.Data["studyId"]! == arrived);

        Assert.True((await client.SendJsonAsync(HttpMethod.Delete, $"api/app/study-subscription/delete-arrival-subscription?id={arrival}")).GetProperty("isSuccess").GetBoolean());
        Assert.Empty((await client.GetJsonAsync("api/app/study-subscription/get-my-arrival-subscriptions")).EnumerateArray());
    }

    [Fact]
    public async Task The_turnaround_report_gives_the_segments_of_the_studies_timed_within_the_window_by_group()
    {
        var start = new DateTime(2020, 1, 6, 8, 0, 0);
        var reporter = Guid.NewGuid();
        using (var scope = fixture.Host.Services.CreateScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<IRepository<Study, Guid>>();
            // (created, reported, verified) in hours after the start; the third is verified after the window.
            foreach (var ((id, _), (reported, verified)) in fixture.Studies.Zip(new[] { (1.0, 3.0), (2.0, 2.5), (4.0, 30.0) }))
            {
                var study = await repository.GetAsync(id);
                study.StudyReadOnlyMetaData.ReportCreationDateTime = start;
                study.StudyReadOnlyMetaData.ReportReportDateTime = start.AddHours(reported);
                study.StudyReadOnlyMetaData.ReportVerificationDateTime = start.AddHours(verified);
                study.StudyReadOnlyMetaData.ReportReporter = reporter;
            }
        }

        // The window runs from 1 hour before the start to 10 hours after it, so the third study's
        // verification at 30 hours falls outside it.
        var window = $"from={start.AddHours(-1):s}&to={start.AddHours(10):s}";
        var report = (await _client.GetJsonAsync($"api/app/turnaround/get-turnaround?{window}&groupBy=Modality")).GetProperty("value");
        // The two studies with all three times inside the window are counted. The third is
        // reported as the one study without complete timings.
        Assert.Equal(2, report.GetProperty("totalStudies").GetInt64());
        Assert.Equal(1, report.GetProperty("studiesWithoutCompleteTimings").GetInt64());
        var group = report.GetProperty("groups").EnumerateArray().Single();
        Assert.Equal("MR", group.GetProperty("name").GetString());
        var segments = new[] { "createdToReported", "reportedToVerified", "createdToVerified" }
            .Select(s => group.GetProperty(s)).Select(s => new[] { "count", "medianHours", "p90Hours", "minHours", "maxHours" }.Select(p => s.GetProperty(p).GetDouble()));
        // Worked from the hours set above. Created-to-reported is 1 and 2: median 1.5, p90 1 + 0.9
        // × (2 − 1) = 1.9. Reported-to-verified is 2 and 0.5: median 1.25, p90 0.5 + 0.9 × 1.5 =
        // 1.85. Created-to-verified is 3 and 2.5: median 2.75, p90 2.95. These match a linearly
        // interpolated percentile.
        Assert.Equal([[2, 1.5, 1.9, 1, 2], [2, 1.25, 1.85, 0.5, 2], [2, 2.75, 2.95, 2.5, 3]], segments.Select(s => s.ToArray()));

        // The groupBy value is accepted with surrounding spaces and in lower case.
        var byBranch = (await _client.GetJsonAsync($"api/app/turnaround/get-turnaround?{window}&groupBy= branch ")).GetProperty("value").GetProperty("groups").EnumerateArray().Single();
        Assert.Equal("Main", byBranch.GetProperty("name").GetString());
        var byReporter = (await _client.GetJsonAsync($"api/app/turnaround/get-turnaround?{window}&groupBy=Reporter")).GetProperty("value").GetProperty("groups").EnumerateArray().Single();
        Assert.Equal(reporter.ToString(), byReporter.GetProperty("name").GetString());
        var refused = await _client.GetJsonAsync($"api/app/turnaround/get-turnaround?{window}&groupBy=Week");
        // An unknown groupBy is refused with a response titled Invalid argument rather than an
        // empty report.
        Assert.Equal("Invalid argument", refused.GetProperty("title").GetString());
    }
}

/// <summary>Chest X-rays for the AI worker, and studies whose verified reports the AI validator grades, on a host with validation on.</summary>
public class AiFixture : IAsyncLifetime
{
    /// <summary>
    /// The Settings:{name} keys turn on report validation, suspension of reports that fail it, and
    /// assignment to whoever changed the study. The PeerSite entries point the host at the peer
    /// site the report documents are uploaded to.
    /// </summary>
    public PacsHost Host { get; } = new(new()
    {
        ["Settings:Ai.ActivateReportValidation"] = "true", ["Settings:Ai.SuspendReportIfNotValid"] = "true", ["Settings:Ai.AssignToActionMaker"] = "true",
        ["PeerSite:BaseUrl"] = "http://127.0.0.1:5081", ["PeerSite:ApiKey"] = ReportingFixture.PeerKey
    });
    /// <summary>
    /// Eight hex characters from a new GUID, appended to patient ids and accession numbers so each
    /// fixture's uploads are told apart.
    /// </summary>
    public string Run { get; } = Guid.NewGuid().ToString("N")[..8];
    public Dictionary<string, JsonElement> Studies { get; } = [];

    public async Task InitializeAsync()
    {
        var client = Host.Client();
        // Two chest DX studies for the AI worker, an MR knee it must not pick up, and two CT heads
        // whose reports the validator grades.
        foreach (var (name, modality, bodyPart) in new[] { ("chest1", "DX", "CHEST"), ("chest2", "DX", "CHEST"), ("mr", "MR", "KNEE"), ("valid", "CT", "HEAD"), ("invalid", "CT", "HEAD") })
        {
            await Orthanc.CreateAsync(new { PatientID = $"{name}-{Run}", PatientName = "AI^TEST", AccessionNumber = $"{name}-{Run}", Modality = modality, BodyPartExamined = bodyPart, StudyDate = "20261212" });
        }
        foreach (var name in new[] { "chest1", "chest2", "mr", "valid", "invalid" })
        {
            // A study counts as arrived only once it is listed with lastReceived set. The listed
            // JSON is kept under its name.
            var list = await client.EventuallyAsync($"api/app/study/get-list?PatinetId={name}-{Run}", l => l.Items().Any(s => s.GetProperty("lastReceived").ValueKind != JsonValueKind.Null), 60);
            Studies[name] = list.Items().Single();
        }
    }

    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

public class AiTests(AiFixture fixture) : IClassFixture<AiFixture>
{
    private readonly HttpClient _client = fixture.Host.Client();

    private Guid Id(string name) => fixture.Studies[name].GetProperty("id").GetGuid();

    /// <summary>
    /// Unwraps the value property of the study's get response, the same shape the polling calls
    /// below read.
    /// </summary>
    private Task<JsonElement> StudyAsync(string name) => _client.GetJsonAsync($"api/app/study/get?id={Id(name)}").ContinueWith(t => t.Result.GetProperty("value"));

    [Fact]
    public async Task The_AI_worker_claims_a_pending_chest_study_once_reads_its_image_and_posts_its_findings()
    {
        var pending = (await _client.GetJsonAsync("api/app/chest-xray-ai/get-pending-studies")).EnumerateArray().Select(s => s.GetProperty("studyUid").GetGuid()).ToList();
        Assert.Contains(Id("chest1"), pending);
        Assert.DoesNotContain(Id("mr"), pending);

        // Claiming works only once: the first claim returns true and a repeat of it false.
        Assert.True((await _client.PostJsonAsync("api/app/chest-xray-ai/claim", new { studyUid = Id("chest1") })).GetProperty("claimed").GetBoolean());
        Assert.False((await _client.PostJsonAsync("api/app/chest-xray-ai/claim", new { studyUid = Id("chest1") })).GetProperty("claimed").GetBoolean());

        var image = (await _client.GetJsonAsync($"api/app/chest-xray-ai/get-study-image?studyUid={Id("chest1")}")).GetBytesFromBase64();
        // A DICOM Part 10 file has a 128-byte preamble followed by the four ASCII characters DICM,
        // so this checks that a whole DICOM file came back.
        Assert.Equal("DICM", System.Text.Encoding.ASCII.GetString(image, 128, 4));

        await _client.PostJsonAsync("api/app/chest-xray-ai/post-result", new { studyUid = Id("chest1"), status = "Completed", rawJson = "{\"effusion\":0.91,\"nodule\":0.72}", assessment = "abnormal", findings = new[] { new { label = "effusion" }, new { label = "nodule" } } });
        var study = await StudyAsync("chest1");
        // The summary is built from the assessment and the count of findings, so abnormal with two
        // labels gives Abnormal — 2 findings. The study then leaves the pending list.
        Assert.Equal("Abnormal — 2 findings", study.GetProperty("aiFindings").GetString());
        Assert.Equal(3, study.GetProperty("aiFindingsStatus").GetInt32());
        Assert.DoesNotContain(Id("chest1"), (await _client.GetJsonAsync("api/app/chest-xray-ai/get-pending-studies")).EnumerateArray().Select(s => s.GetProperty("studyUid").GetGuid()));
    }

    [Fact]
    public async Task A_verified_report_is_held_until_the_AI_validator_grades_it_a_minute_later()
    {
        // The invalid report has no impression paragraph, which is the reason the validator later
        // gives. chest2's report reads unremarkable, against the effusion finding posted for it
        // below.
        foreach (var (name, text) in new[] { ("valid", new[] { "CT head: no acute abnormality.", "Impression: normal study." }), ("invalid", new[] { "CT head: no acute abnormality." }), ("chest2", new[] { "Chest: unremarkable.", "Impression: normal chest." }) })
        {
            using var peer = new HttpClient();
            var study = fixture.Studies[name];
            // Each report document is PUT to the peer site under the study's DICOM study and
            // patient ids, with the shared internal API key header.
            Assert.True((await peer.SendAsync(new HttpRequestMessage(HttpMethod.Put, $"http://127.0.0.1:5081/api/internal/pacs/report-docx/{study.GetProperty("dicomStudyId")}/{study.GetProperty("dicomPatientId")}")
            {
                Content = new ByteArrayContent(ReportingTests.Docx(text)), Headers = { { "X-Internal-Api-Key", ReportingFixture.PeerKey } }
            })).IsSuccessStatusCode);
        }
        var (verifier, assignee) = (Guid.NewGuid(), Guid.NewGuid());
        foreach (var (id, name) in new[] { (verifier, "verifier"), (assignee, "assignee") })
        {
            await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Created", new { Entity = new { Id = id, EntityVersion = 1, UserName = name, Name = name, IsActive = true } });
        }
        await _client.EventuallyAsync("api/app/local-user-lookup/get-local-users-list?MaxResultCount=100", l => l.Items().Count(u => u.GetProperty("id").GetGuid() == assignee) == 1);
        await _client.PostJsonAsync("api/app/study-subscription/subscribe-to-study", new { studyId = Id("chest2") });
        // Each study is verified by a different user, so the assignment setting can later be
        // checked against the assignee.
        await fixture.Host.Client(verifier).PostJsonAsync("api/app/study/change-status", new { studyId = Id("valid"), status = 5 });
        await fixture.Host.Client(assignee).PostJsonAsync("api/app/study/change-status", new { studyId = Id("invalid"), status = 5 });
        await _client.PostJsonAsync("api/app/study/change-status", new { studyId = Id("chest2"), status = 5 });
        foreach (var name in new[] { "valid", "invalid" })
        {
            var held = await StudyAsync(name);
            // With suspension on, a verified report is held at validation status 2 and is not
            // ready for delivery. An AiValidationJobArgs job is queued with a one-minute delay.
            Assert.Equal(2, held.GetProperty("aiValidationStatus").GetInt32());
            Assert.False(held.GetProperty("readyForDelivery").GetBoolean());
            Assert.Contains(fixture.Host.Jobs, j => j.Args is AiValidationJobArgs a && a.StudyId == Id(name) && j.Delay == TimeSpan.FromMinutes(1));
        }
        // Findings posted for a verified study have the report graded again.
        await _client.PostJsonAsync("api/app/chest-xray-ai/post-result", new { studyUid = Id("chest2"), status = "Completed", rawJson = "{}", assessment = "abnormal", findings = new[] { new { label = "effusion" } } });

        // Waits up to 90 for the delayed job to move the valid study off status 2. It then reaches
        // status 3, is ready for delivery and has a SendToPortalJobArgs job queued.
        var valid = await _client.EventuallyAsync($"api/app/study/get?id={Id("valid")}", s => s.GetProperty("value").GetProperty("aiValidationStatus").GetInt32() != 2, 90);
        Assert.Equal(3, valid.GetProperty("value").GetProperty("aiValidationStatus").GetInt32());
        Assert.True(valid.GetProperty("value").GetProperty("readyForDelivery").GetBoolean());
        Assert.Contains(fixture.Host.Jobs, j => j.Args is SendToPortalJobArgs s && s.SendToPatientPortalCommand.Id == Id("valid"));

        var invalid = (await _client.EventuallyAsync($"api/app/study/get?id={Id("invalid")}", s => s.GetProperty("value").GetProperty("aiValidationStatus").GetInt32() == 4, 30)).GetProperty("value");
        // A failed report stays suspended and is assigned to the user who changed its status. That
        // user is told the validator's reason, and the report is never sent to the portal.
        Assert.True(invalid.GetProperty("suspended").GetBoolean());
        Assert.Equal(assignee, invalid.GetProperty("assignedUserId").GetGuid());
        Assert.Equal("The report has no impression.", Assert.Single(await Notifications.OfAsync(fixture.Host, assignee, "Pacs.Study.AiInvalid")).Data["message"]);
        Assert.DoesNotContain(fixture.Host.Jobs, j => j.Args is SendToPortalJobArgs s && s.SendToPatientPortalCommand.Id == Id("invalid"));

        // No study state is polled for chest2's regrading, so a fixed pause gives it time before
        // the admin's discrepancy notification is checked.
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.Contains(await Notifications.OfAsync(fixture.Host, PacsHost.AdminId, "Pacs.Study.AiFindingsDiscrepancy"), n => (Guid)n.Data["studyId"]! == Id("chest2"));

        // With suspension off, the study is only marked pending while it waits for the validator.
        var configuration = fixture.Host.Services.GetRequiredService<IConfiguration>();
        // Changing configuration at run time takes effect because settings are read from
        // configuration on every call. The finally block restores the value for the class's other
        // tests.
        configuration["Settings:Ai.SuspendReportIfNotValid"] = "false";
        try
        {
            await _client.PostJsonAsync("api/app/study/change-status", new { studyId = Id("mr"), status = 5 });
            var pending = await StudyAsync("mr");
            Assert.Equal(1, pending.GetProperty("aiValidationStatus").GetInt32());
            Assert.True(pending.GetProperty("readyForDelivery").GetBoolean());
        }
        finally
        {
            configuration["Settings:Ai.SuspendReportIfNotValid"] = "true";
        }
    }
}
