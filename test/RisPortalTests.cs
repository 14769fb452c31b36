/*
 * Drives the host's integration with an ordering system (RIS) and a patient portal through queue
 * events, HTTP calls and direct repository reads. The fixture registers a tenant and announces it
 * and three users as events, seeds two Orthanc studies, and waits until the host has processed all
 * of it. Tests then check portal sends, RIS payment, performer and visit events, worklist items,
 * post-action replay and the read-only pipeline. Tenant-scoped reads go through InScopeAsync, and
 * settings toggled on the shared configuration are restored in finally blocks.
 */
using System.Net;
using System.Text.Json;
using FluentResults;
using Mediator;
using Melteria.Pacs.Domain.Shared;
using Melteria.Pacs.Entities;
using Melteria.Pacs.JobArgs;
using Melteria.Pacs.Pipelines;
using Melteria.UserManagement.Patient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Xunit;

namespace Melteria.Pacs.Tests;

/// <summary>Two studies from Orthanc, users, and a tenant of its own, on a host that assigns studies to the RIS order's performer.</summary>
public class RisFixture : IAsyncLifetime
{
    /// <summary>
    /// One random tenant id serves for both the configuration entry and the created event, so the
    /// two agree.
    /// </summary>
    public Guid Tenant { get; } = Guid.NewGuid();
    public PacsHost Host { get; }
    /// <summary>
    /// Static, so the tests can name the performer and transcriber ids without a fixture instance.
    /// </summary>
    public static readonly Guid Performer = Guid.NewGuid();
    public static readonly Guid Transcriber = Guid.NewGuid();
    /// <summary>
    /// An eight-character suffix that makes this run's patient ids and accessions unique.
    /// </summary>
    public string Run { get; } = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Filled in creation order, so index i holds the study whose patient id begins with "R{i}".
    /// </summary>
    public List<JsonElement> Studies { get; } = [];

    public RisFixture() => Host = new(new() { ["Settings:Ris.AutoAssignStudyToOrderPerformer"] = "true", ["Tenants:1:Id"] = Tenant.ToString(), ["Tenants:1:Name"] = "ris-" + Tenant.ToString("N")[..6] });

    public async Task InitializeAsync()
    {
        var client = Host.Client();
        await EventQueue.PublishAsync("abp.multi_tenancy.tenant.created", new { Id = Tenant, Name = "ris-" + Tenant.ToString("N")[..6] });
        foreach (var (id, name) in new[] { (PacsHost.AdminId, "admin"), (Performer, "performer"), (Transcriber, "transcriber") })
        {
            // Each user arrives as a local-user created event at entity version 1. The admin is
            // included so events naming it as CurrentUser resolve.
            await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Created", new { Entity = new { Id = id, EntityVersion = 1, UserName = name, Name = name, IsActive = true } });
        }
        for (var i = 0; i < 2; i++)
        {
            // The patient id and the accession are the same string for each study.
            await Orthanc.CreateAsync(new { PatientID = $"R{i}-{Run}", PatientName = $"RIS^{i}", AccessionNumber = $"R{i}-{Run}", Modality = "CT", StudyDate = "20261213" });
            // Polls until the listed study has a lastReceived value, not merely until it appears.
            var list = await client.EventuallyAsync($"api/app/study/get-list?PatinetId=R{i}-{Run}", l => l.Items().Any(s => s.GetProperty("lastReceived").ValueKind != JsonValueKind.Null), 60);
            Studies.Add(list.Items().Single());
        }
        // The transcriber is the last user published. Once it is listed, the earlier users' events
        // have been handled too.
        await client.EventuallyAsync("api/app/local-user-lookup/get-local-users-list?MaxResultCount=100", l => l.Items().Count(u => u.GetProperty("id").GetGuid() == Transcriber) == 1);
        // The tenant's branch list reaching one entry shows that the tenant created event has been
        // processed.
        await Tenanted(client2 => client2.EventuallyAsync("api/app/branch/get-list", b => b.GetProperty("totalCount").GetInt64() == 1));
    }

    /// <summary>
    /// Runs a call with a client whose requests carry the fixture's tenant.
    /// </summary>
    public Task Tenanted(Func<HttpClient, Task> call) => call(Host.Client(tenantId: Tenant));

    /// <summary>
    /// Uses a fresh scope and switches the current tenant for it; a null tenant means the host
    /// side. The work is awaited inside the using block, so the switch holds for all of it.
    /// </summary>
    public async Task<T> InScopeAsync<T>(Guid? tenant, Func<IServiceProvider, Task<T>> work)
    {
        using var scope = Host.Services.CreateScope();
        using (scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(tenant))
        {
            return await work(scope.ServiceProvider);
        }
    }

    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

public class RisPortalTests(RisFixture fixture) : IClassFixture<RisFixture>
{
    private readonly HttpClient _client = fixture.Host.Client();
    /// <summary>
    /// The CurrentUser payload every RIS event below carries: the admin.
    /// </summary>
    private static readonly object User = new { Id = PacsHost.AdminId, UserName = "admin" };
    /// <summary>
    /// Prefix of the RIS event type names the host subscribes to.
    /// </summary>
    private const string Ris = "Melteria.Pacs.DistributedEventArgs.";

    private Guid Id(int i) => fixture.Studies[i].GetProperty("id").GetGuid();
    private string Accession(int i) => fixture.Studies[i].GetProperty("accessionNumber").GetString()!;

    private async Task<List<string>> LogAsync(Guid study, HttpClient? client = null) =>
        (await (client ?? _client).GetJsonAsync($"api/app/study/get-study-log?StudyId={study}&MaxResultCount=100")).Items().Select(l => l.GetProperty("actionDescription").GetString()!).ToList();

    /// <summary>
    /// Reads the stored entity directly, bypassing the API, optionally inside a tenant.
    /// </summary>
    private Task<Study> StudyAsync(Guid id, Guid? tenant = null) => fixture.InScopeAsync(tenant, p => p.GetRequiredService<IRepository<Study, Guid>>().GetAsync(id));

    [Fact]
    public async Task A_verified_study_is_sent_by_the_portal_job_which_creates_its_patient_and_records_the_delivery()
    {
        // The binding is made before anything triggers a send, so the portal message cannot be
        // missed. Disposal removes the binding.
        await using var portal = await EventQueue.BindAsync("Melteria.Pacs.EventArgs.SendPatientReportsEto");
        var study = fixture.Studies[0];
        // Turns on both portal flags, marks the study ready for delivery, and gives the patient's
        // contact details.
        await _client.SendJsonAsync(HttpMethod.Put, "api/app/study/update", new
        {
            dicomStudyId = study.GetProperty("dicomStudyId").GetString(), sendToPortal = true, sendDicomToPortal = true, readyForDelivery = true,
            patientMobile = "+20100000001", patientEmail = "rita@example.org"
        });
        // Moves the study to status 4 and then 5. After both changes, a portal job for this study
        // must be queued with zero delay.
        await _client.PostJsonAsync("api/app/study/change-status", new { studyId = Id(0), status = 4 });
        await _client.PostJsonAsync("api/app/study/change-status", new { studyId = Id(0), status = 5 });
        // Host.Jobs records the jobs the host enqueued, with their arguments and delay.
        Assert.Contains(fixture.Host.Jobs, j => j.Args is SendToPortalJobArgs a && a.SendToPatientPortalCommand.StudyId == Id(0) && j.Delay == TimeSpan.Zero);

        // Waits for the portal message carrying this study's id, skipping any others.
        var (_, sent) = await portal.NextAsync(b => b.GetProperty("studyId").GetGuid() == Id(0));
        Assert.True(sent.GetProperty("withDicom").GetBoolean());
        Assert.True(sent.GetProperty("withReport").GetBoolean());
        var patients = fixture.Host.Services.GetRequiredService<IPatientAppService>();
        // The patient is created with the study's DICOM patient id as its platform unique id.
        var patient = (await patients.GetListAsync(new GetPatientListDto { PlatformUniqueId = study.GetProperty("dicomPatientId").GetString() })).Items.Single();
        Assert.Equal("RIS^0", patient.FirstName);
        // The email is stored before the mobile number.
        Assert.Equal(["rita@example.org", "+20100000001"], patient.PatientContactInfoDto.Select(c => c.Value));
        Assert.Contains("Study sent to portal", await LogAsync(Id(0)));
        var stored = await StudyAsync(Id(0));
        // Both sent flags are set on the stored study after the first send.
        Assert.True(stored.DicomSentToPortal && stored.ReportSentToPortal);

        // A second send finds the patient and what was sent already: nothing is created or sent again.
        await fixture.Host.Services.GetRequiredService<IMediator>().Send(new SendDicomToPatientPortalCommand(Id(0), "", ""));
        Assert.Single((await patients.GetListAsync(new GetPatientListDto { PlatformUniqueId = study.GetProperty("dicomPatientId").GetString() })).Items);
        // Still one patient and one log entry, so the second send created and recorded nothing.
        Assert.Single(await LogAsync(Id(0)), l => l == "Study sent to portal");

        // What a send leaves out goes with the next one, and what it carried is not sent again.
        var (_, _, dicom) = await Orthanc.CreateAsync(new { PatientID = "RP-" + fixture.Run, AccessionNumber = "RP-" + fixture.Run, Modality = "CT", StudyDate = "20261213" });
        var id = (await _client.EventuallyAsync($"api/app/study/get-list?PatinetId=RP-{fixture.Run}", l => l.Items().Any(s => s.GetProperty("lastReceived").ValueKind != JsonValueKind.Null), 60)).Items().Single().GetProperty("id").GetGuid();
        await _client.SendJsonAsync(HttpMethod.Put, "api/app/study/update", new { dicomStudyId = dicom, sendToPortal = true, sendDicomToPortal = true, readyForDelivery = false });
        await _client.PostJsonAsync("api/app/study/change-status", new { studyId = id, status = 4 });
        await _client.PostJsonAsync("api/app/study/change-status", new { studyId = id, status = 5 });
        // Becomes ready only after verification.
        await _client.SendJsonAsync(HttpMethod.Put, "api/app/study/update", new { dicomStudyId = dicom, readyForDelivery = true });
        // WithReport = false, so this send carries the DICOM and not the report.
        await fixture.Host.Services.GetRequiredService<IMediator>().Send(new SendDicomToPatientPortalCommand(id, "", "") { WithReport = false });
        (_, sent) = await portal.NextAsync(b => b.GetProperty("studyId").GetGuid() == id);
        // The message shows DICOM true and report false.
        Assert.Equal((true, false), (sent.GetProperty("withDicom").GetBoolean(), sent.GetProperty("withReport").GetBoolean()));
        await fixture.Host.Services.GetRequiredService<IMediator>().Send(new SendDicomToPatientPortalCommand(id, "", ""));
        (_, sent) = await portal.NextAsync(b => b.GetProperty("studyId").GetGuid() == id);
        // A default send now carries only what is left, the report, and does not send the DICOM
        // again.
        Assert.Equal((false, true), (sent.GetProperty("withDicom").GetBoolean(), sent.GetProperty("withReport").GetBoolean()));
        stored = await StudyAsync(id);
        Assert.True(stored.DicomSentToPortal && stored.ReportSentToPortal);
    }

    [Fact]
    public async Task RIS_payment_performer_and_visit_info_events_change_the_study_as_RIS_says()
    {
        await EventQueue.PublishAsync(Ris + "OrderPaymentStatusUpdatedDistributedEventEto", new { CurrentUser = User, AccessionNumbers = new[] { Accession(1) }, IsPaymentVerified = true });
        await _client.EventuallyAsync($"api/app/study/get?id={Id(1)}", s => s.GetProperty("value").GetProperty("paymentStatus").GetInt32() == 3);
        await EventQueue.PublishAsync(Ris + "OrderPaymentStatusUpdatedDistributedEventEto", new { CurrentUser = User, AccessionNumbers = new[] { Accession(1) }, IsPaymentVerified = false });
        await _client.EventuallyAsync($"api/app/study/get?id={Id(1)}", s => s.GetProperty("value").GetProperty("paymentStatus").GetInt32() == 1);
        // The log comes newest first, so Reverse puts "Paid" before "Due" in the order they
        // happened.
        Assert.Equal(["Paid", "Due"], (await LogAsync(Id(1))).Where(l => l is "Paid" or "Due").Reverse());

        // The accession list includes a blank entry, which must not stop the real accession from
        // being handled.
        await EventQueue.PublishAsync(Ris + "OrderServicePerformerAssignedDistributedEventEto", new { CurrentUser = User, PerformingPhysicianUserId = RisFixture.Performer, AccessionNumbers = new[] { Accession(1), " " }, OrderServiceId = Guid.NewGuid() });
        // With auto-assignment on, the performer becomes the study's assigned user.
        await _client.EventuallyAsync($"api/app/study/get?id={Id(1)}", s => s.GetProperty("value").GetProperty("assignedUserId").ValueKind == JsonValueKind.String
                                                                             && s.GetProperty("value").GetProperty("assignedUserId").GetGuid() == RisFixture.Performer);

        // Pending operations are polymorphic, chosen by the "$type" key: one assigns a transcriber
        // and one changes the transfer status.
        var operations = new object[]
        {
            new Dictionary<string, object> { ["$type"] = "AssignStudyToTranscribeChangeOperation", ["transcribeUser"] = new { userId = RisFixture.Transcriber, userFullName = "Tran Scriber" } },
            new Dictionary<string, object> { ["$type"] = "TransferStudyStatusChangeOperation", ["transferStatusId"] = StudyTransferStatus.ReadyToExport.Id }
        };
        await EventQueue.PublishAsync(Ris + "OrderVisitInfoUpdatedDistributedEventEto", new { CurrentUser = User, AccessionNumbers = new[] { Accession(1) }, PendingChangeOperations = operations });
        await _client.EventuallyAsync($"api/app/study/get?id={Id(1)}", s => s.GetProperty("value").GetProperty("assignedUserId").GetGuid() == RisFixture.Transcriber);
        // The stored workflow state follows the transfer-status operation.
        Assert.Equal(StudyTransferStatus.ReadyToExport, (await StudyAsync(Id(1))).CurrentWorkflow!.State);

        // With the setting off, the performer is not assigned.
        var configuration = fixture.Host.Services.GetRequiredService<IConfiguration>();
        configuration["Settings:Ris.AutoAssignStudyToOrderPerformer"] = "false";
        try
        {
            await EventQueue.PublishAsync(Ris + "OrderServicePerformerAssignedDistributedEventEto", new { CurrentUser = User, PerformingPhysicianUserId = RisFixture.Performer, AccessionNumbers = new[] { Accession(1) }, OrderServiceId = Guid.NewGuid() });
            // Nothing observable changes when the event is ignored, so the test waits a fixed two
            // seconds before checking.
            await Task.Delay(2000);
            // The assignment is still the transcriber from the visit-info event.
            Assert.Equal(RisFixture.Transcriber, (await StudyAsync(Id(1))).AssignedUserId);
        }
        finally
        {
            configuration["Settings:Ris.AutoAssignStudyToOrderPerformer"] = "true";
        }
    }

    [Fact]
    public async Task A_worklist_item_makes_a_study_of_its_accession_which_RIS_attaches_files_to_sends_to_the_portal_and_cancels()
    {
        var accession = "WL-" + fixture.Run;
        var orderItem = Guid.NewGuid();
        // The worklist event carries the tenant id, so the study is created inside that tenant.
        await EventQueue.PublishAsync(Ris + "WorkListItemAddedDistributedEventEto", new
        {
            TenantId = fixture.Tenant, CurrentUser = User,
            Studies = new[] { new { AccessionNumber = accession, OrthancTransferStatus = new { Id = 1, Name = "Scheduled" }, StudyModality = "MR", StudyDescription = "MR brain", StudyDate = "2026-12-20T09:00:00" } },
            OrderServices = new[] { new { OrderItemId = orderItem, AccessionNumber = accession, ServiceName = "MR brain" } }
        });
        Study? study = null;
        // Up to 100 tries, 100 ms apart, about ten seconds in total, reading inside the tenant.
        for (var i = 0; i < 100 && study == null; i++, await Task.Delay(100))
        {
            study = await fixture.InScopeAsync(fixture.Tenant, p => p.GetRequiredService<IRepository<Study, Guid>>().FirstOrDefaultAsync(s => s.AccessionNumber == accession));
        }
        Assert.NotNull(study);
        Assert.True(study.IsWorkListItem);
        // Modality, description and the Scheduled state come from the worklist item.
        Assert.Equal(("MR", "MR brain", StudyTransferStatus.Scheduled), (study.Modality, study.StudyDescription, study.CurrentWorkflow!.State));
        var tenantClient = fixture.Host.Client(tenantId: fixture.Tenant);
        Assert.Contains("Scheduled in RIS", await LogAsync(study.Id, tenantClient));
        // The order service is stored under the item's order item id, with the same accession.
        Assert.Equal(accession, (await fixture.InScopeAsync(fixture.Tenant, p => p.GetRequiredService<IRepository<OrderService, Guid>>().GetAsync(orderItem))).AccessionNumber);

        // Added again (as RIS repeats it), the item updates its study: no second one.
        await EventQueue.PublishAsync(Ris + "WorkListItemAddedDistributedEventEto", new
        {
            TenantId = fixture.Tenant, CurrentUser = User, Studies = new[] { new { AccessionNumber = accession, OrthancTransferStatus = new { Id = 2, Name = "ReadyToExport" } } }
        });
        // Only the transfer status changes this time, and the existing study follows it.
        await Eventually(async () => (await StudyAsync(study.Id, fixture.Tenant)).CurrentWorkflow!.State == StudyTransferStatus.ReadyToExport);
        // Repeating the item left exactly one study with this accession.
        Assert.Single(await fixture.InScopeAsync(fixture.Tenant, p => p.GetRequiredService<IRepository<Study, Guid>>().GetListAsync(s => s.AccessionNumber == accession)));

        var file = Guid.NewGuid();
        // The shared file exists in the tenant before the attachment event names it.
        await fixture.InScopeAsync(fixture.Tenant, p => p.GetRequiredService<IRepository<AbpExt.FileManagement.Files.SharedFile, Guid>>()
            .InsertAsync(new AbpExt.FileManagement.Files.SharedFile(file) { FilePath = "orders/request.pdf", OriginalName = "request.pdf", ContentType = "application/pdf" }));
        await EventQueue.PublishAsync(Ris + "OrderMedicalAttachmentsUpdatedDistributedEventEto", new
        {
            TenantId = fixture.Tenant, StudyId = study.Id, AddedFiles = new[] { new { FileId = file } }, RemovedFiles = Array.Empty<object>()
        });
        await Eventually(async () => (await StudyAsync(study.Id, fixture.Tenant)).OrderMedicalAttachments.Count == 1);
        // The attached file is stored under the same id and keeps its original name.
        Assert.Equal("request.pdf", (await fixture.InScopeAsync(fixture.Tenant, p => p.GetRequiredService<IRepository<Files, Guid>>().GetAsync(file))).OriginalName);
        // RIS removes that file, which the shared file service still holds, and adds another: only the new one is attached.
        var consent = Guid.NewGuid();
        await fixture.InScopeAsync(fixture.Tenant, p => p.GetRequiredService<IRepository<AbpExt.FileManagement.Files.SharedFile, Guid>>()
            .InsertAsync(new AbpExt.FileManagement.Files.SharedFile(consent) { FilePath = "orders/consent.pdf", OriginalName = "consent.pdf", ContentType = "application/pdf" }));
        await EventQueue.PublishAsync(Ris + "OrderMedicalAttachmentsUpdatedDistributedEventEto", new
        {
            TenantId = fixture.Tenant, StudyId = study.Id, AddedFiles = new[] { new { FileId = consent } }, RemovedFiles = new[] { new { FileId = file } }
        });
        // Only the newly added file remains attached; the removed one is gone even though the
        // shared file still exists.
        await Eventually(async () => (await StudyAsync(study.Id, fixture.Tenant)).OrderMedicalAttachments.Select(a => a.OriginalName).SequenceEqual(["consent.pdf"]));

        await using (var portal = await EventQueue.BindAsync("Melteria.Pacs.EventArgs.SendPatientReportsEto"))
        {
            await EventQueue.PublishAsync(Ris + "SendWorklistToPatientPortalDistributedEventEto", new { TenantId = fixture.Tenant, StudyId = study.Id });
            var (_, sent) = await portal.NextAsync(b => b.GetProperty("studyId").GetGuid() == study.Id);
            // A worklist send to the portal never includes a report.
            Assert.False(sent.GetProperty("withReport").GetBoolean());
        }
        Assert.Contains("Worklist sent to portal", await LogAsync(study.Id, tenantClient));

        // Cancelling the worklist by accession moves the study's workflow to Cancelled.
        await EventQueue.PublishAsync(Ris + "OrderServiceWorklistCancelledDistributedEventEto", new { TenantId = fixture.Tenant, CurrentUser = User, AccessionNumber = accession });
        await Eventually(async () => (await StudyAsync(study.Id, fixture.Tenant)).CurrentWorkflow!.State == StudyTransferStatus.Cancelled);
    }

    [Fact]
    public async Task Replaying_post_actions_publishes_the_status_and_queues_the_portal_send_for_a_new_verified_report()
    {
        // Bound before the replay, so the published status event is caught.
        await using var events = await EventQueue.BindAsync(Ris + "StudyStatusUpdatedDistributedEventEto");
        // Replays the post actions of a change to status 5 with a report path, as if the admin had
        // made it.
        await _client.PostJsonAsync("api/app/replay-post-actions/apply", new { studyId = Id(1), capturedByUserId = PacsHost.AdminId, capturedByUserName = "admin", newStatus = 5, reportFilePath = "R1.docx", changeKind = 0 });
        var (_, body) = await events.NextAsync(b => b.GetProperty("dicomStudyId").GetString() == fixture.Studies[1].GetProperty("dicomStudyId").GetString());
        // Status 5 is published as "Verified", together with the given report path.
        Assert.Equal(("Verified", "R1.docx"), (body.GetProperty("studyStatus").GetString(), body.GetProperty("reportFilePath").GetString()));
        // A new verified report queues a portal send for the study.
        Assert.Contains(fixture.Host.Jobs, j => j.Args is SendToPortalJobArgs a && a.SendToPatientPortalCommand.StudyId == Id(1));

        var response = await _client.PostAsync("api/app/replay-post-actions/apply", System.Net.Http.Json.JsonContent.Create(new { studyId = Guid.NewGuid(), newStatus = 5 }));
        // Replaying for an unknown study id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task Read_only_mode_refuses_binary_changes_lets_other_commands_pass_and_successful_uploads_are_queued_for_replication()
    {
        using var scope = fixture.Host.Services.CreateScope();
        // Builds the pipeline behavior for the probe request from the scope's services.
        var pipeline = ActivatorUtilities.CreateInstance<ReadOnlyModePipelineBehavior<UploadFileProbe, Result>>(scope.ServiceProvider);
        await pipeline.Handle(new UploadFileProbe(Id(0)), (_, _) => ValueTask.FromResult(Result.Ok()), default);
        await pipeline.Handle(new UploadFileProbe(Id(0)), (_, _) => ValueTask.FromResult(Result.Fail("failed")), default);
        var queued = await fixture.InScopeAsync(null, p => p.GetRequiredService<IRepository<PacsBackupChangeQueueEntry, Guid>>().GetListAsync(e => e.StudyId == Id(0)));
        // The queue entry records the study's DICOM study id.
        Assert.Equal(fixture.Studies[0].GetProperty("dicomStudyId").GetString(), Assert.Single(queued).DicomStudyId);

        var configuration = fixture.Host.Services.GetRequiredService<IConfiguration>();
        configuration["Settings:Pacs.ReadOnlyMode"] = "true";
        try
        {
            // In read-only mode an upload command throws before reaching its handler.
            await Assert.ThrowsAsync<InvalidOperationException>(() => pipeline.Handle(new UploadFileProbe(Id(0)), (_, _) => ValueTask.FromResult(Result.Ok()), default).AsTask());
            var refused = await _client.DeleteAsync($"api/app/study/delete-file?StudyId={Id(0)}&FileId=none");
            // File deletion over HTTP is refused with this error message.
            Assert.Equal("This PACS is read only", JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetProperty("message").GetString());
            // A note is not a binary change, so setting it still succeeds.
            Assert.True((await _client.PostJsonAsync("api/app/study/set-study-note", new { studyId = Id(0), note = "read-only note" })).GetProperty("isSuccess").GetBoolean());
        }
        finally
        {
            configuration["Settings:Pacs.ReadOnlyMode"] = "false";
        }
    }

    /// <summary>
    /// Checks the condition up to 100 times, 100 ms apart, about ten seconds. It fails the test if
    /// the condition never holds.
    /// </summary>
    private static async Task Eventually(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(100))
        {
            if (await condition()) return;
        }
        Assert.Fail("The condition was never met.");
    }
}

/// <summary>A request named as the file uploads are, for the read-only pipeline.</summary>
public record UploadFileProbe(Guid StudyId) : ICommand<Result>;
