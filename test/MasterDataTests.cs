/*
 * Exercises the master-data HTTP API end to end. Each test starts its own in-process PacsHost and
 * calls it through a bearer-token client built for a tenant, then checks the JSON answers. Data
 * from other services is simulated by publishing events with EventQueue.PublishAsync. Those events
 * are handled asynchronously, so the tests poll with EventuallyAsync or the local Eventually until
 * the expected state shows up. Business failures come back with a success status inside an
 * envelope of isSuccess, error and value, so the tests read those fields rather than status codes.
 * The last test calls the Excel export helper directly and reads the file back with NPOI.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Melteria.Pacs.Localization;
using Volo.Abp.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using NPOI.XSSF.UserModel;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Xunit;

namespace Melteria.Pacs.Tests;

public class MasterDataTests
{
    /// <summary>
    /// One tenant id, fixed for the run and shared by every test in the class; a test that needs a
    /// tenant with no prior data, such as the tenant-seeding test, makes a fresh one instead.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();

    [Fact]
    public async Task Branches_are_created_listed_read_updated_logged_and_deleted()
    {
        // Disposed at the end of the test, which stops the in-process server.
        await using var host = new PacsHost();
        var client = host.Client(tenantId: Tenant);

        // The created branch comes back wrapped in the envelope, so the entity is under value;
        // only North's id is kept for later calls.
        var north = (await client.PostJsonAsync("api/app/branch/create", new { name = "North", sendingAETitle = "NORTH_CT", code = "N1" })).GetProperty("value");
        // The router address is sent with surrounding spaces; the list assertion below checks that
        // it is stored trimmed.
        await client.PostJsonAsync("api/app/branch/create", new { name = "South", sendingAETitle = "SOUTH_MR", code = "S1", pacsRouterRealIP = " 10.0.0.5 " });
        // A name of only whitespace counts as missing; the call still gets a success status, so
        // the failure is read from isSuccess and error.
        var blank = await client.PostJsonAsync("api/app/branch/create", new { name = " ", sendingAETitle = "X" });
        Assert.False(blank.GetProperty("isSuccess").GetBoolean());
        Assert.Equal("The branch name is required.", blank.GetProperty("error").GetString());

        // Sorting=Name fixes the order North, South that the next assertions depend on, so Last()
        // is South.
        var list = await client.GetJsonAsync("api/app/branch/get-list?Sorting=Name");
        Assert.Equal(2, list.GetProperty("totalCount").GetInt64());
        Assert.Equal(["North", "South"], list.Items().Select(b => b.GetProperty("name").GetString()));
        Assert.Equal("10.0.0.5", list.Items().Last().GetProperty("pacsRouterRealIP").GetString());
        // The name filter matches part of the name regardless of case, so sou finds South only.
        Assert.Single((await client.GetJsonAsync("api/app/branch/get-list?Name=sou")).Items());

        var id = north.GetProperty("id").GetGuid();
        Assert.Equal("NORTH_CT", (await client.GetJsonAsync($"api/app/branch/get?branchId={id}")).GetProperty("value").GetProperty("sendingAETitle").GetString());

        // Only id and name are sent; the assertions that follow show the update leaves the
        // branch's code unchanged.
        var updated = await client.SendJsonAsync(HttpMethod.Put, "api/app/branch/update", new { id, name = "North Wing" });
        Assert.Equal("North Wing", updated.GetProperty("value").GetProperty("name").GetString());
        Assert.Equal("N1", updated.GetProperty("value").GetProperty("code").GetString());

        var log = await client.GetJsonAsync($"api/app/branch/get-branch-log-list?BranchId={id}");
        // The newest entry comes first, so the update is listed before the create; an action whose
        // JSON text is 1 is read as Update and any other as Create.
        Assert.Equal(["Update", "Create"], log.Items().Select(l => l.GetProperty("action").ToString() == "1" ? "Update" : "Create"));
        // The log keeps the name the branch had at the time of the entry, so the newest entry
        // shows North Wing.
        Assert.Equal("North Wing", log.Items().First().GetProperty("branchName").GetString());

        var select = await client.GetJsonAsync("api/app/branch/get-branches-select-two-list");
        // The select list pairs each branch id with its name as text.
        Assert.Contains(select.GetProperty("value").EnumerateArray(), s => s.GetProperty("text").GetString() == "North Wing" && s.GetProperty("id").GetGuid() == id);

        // Deleting reports true in value, and the list afterwards holds South alone.
        Assert.True((await client.SendJsonAsync(HttpMethod.Delete, $"api/app/branch/delete?branchId={id}")).GetProperty("value").GetBoolean());
        Assert.Equal(["South"], (await client.GetJsonAsync("api/app/branch/get-list")).Items().Select(b => b.GetProperty("name").GetString()));
        // The same id deleted a second time is no longer found, so the envelope reports failure
        // while the status stays successful.
        Assert.False((await client.SendJsonAsync(HttpMethod.Delete, $"api/app/branch/delete?branchId={id}")).GetProperty("isSuccess").GetBoolean());

        // Another tenant sees none of them.
        Assert.Equal(0, (await host.Client(tenantId: Guid.NewGuid()).GetJsonAsync("api/app/branch/get-list")).GetProperty("totalCount").GetInt64());
    }

    [Fact]
    public async Task Users_come_from_user_management_events()
    {
        await using var host = new PacsHost();
        var client = host.Client(tenantId: Tenant);
        // Two user ids that reach the program only through the events below.
        var (ann, bob) = (Guid.NewGuid(), Guid.NewGuid());
        // The event's Entity carries an EntityVersion, which is used further down to drop stale
        // updates; Ann is active and has the doctor role.
        await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Created", new { Entity = new { Id = ann, TenantId = Tenant, EntityVersion = 1, UserName = "ann", Name = "Ann", Surname = "Lee", IsActive = true, Roles = new[] { "doctor" } } });
        // Bob is inactive and names Ann as creator, which his log resolves to her user name.
        await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Created", new { Entity = new { Id = bob, TenantId = Tenant, CreatorId = ann, EntityVersion = 1, UserName = "bob", Name = "Bob", Surname = "Ray", IsActive = false } });

        // Users appear only once the program has consumed both events from RabbitMQ, so the list
        // is polled until it counts two.
        var users = await client.EventuallyAsync("api/app/local-user-lookup/get-local-users-list?Sorting=Name", u => u.GetProperty("totalCount").GetInt64() == 2);
        Assert.Equal(["ann", "bob"], users.Items().Select(u => u.GetProperty("userName").GetString()));
        // Filter=Bo matches Bob only.
        Assert.Single((await client.GetJsonAsync("api/app/local-user-lookup/get-local-users-list?Filter=Bo")).Items());

        var bobLog = await client.EventuallyAsync($"api/app/local-user-lookup/get-local-user-log-list?LocalUserId={bob}", l => l.GetProperty("totalCount").GetInt64() == 1);
        Assert.Equal("ann", bobLog.Items().Single().GetProperty("creatorUserName").GetString());

        // The select text is name and surname joined by a space, and inactive users are still
        // listed here.
        Assert.Equal(["Ann Lee", "Bob Ray"], (await client.GetJsonAsync("api/app/local-user-lookup/get-local-users-select-two-list")).GetProperty("value").EnumerateArray().Select(s => s.GetProperty("text").GetString()));
        // Only active users other than the caller can be consulted.
        Assert.Equal(["Ann Lee"], (await client.GetJsonAsync("api/app/local-user-lookup/get-consultable-users-select-two-list")).GetProperty("value").EnumerateArray().Select(s => s.GetProperty("text").GetString()));
        // With Ann as the caller she is left out, and Bob is inactive, so nothing remains.
        Assert.Empty((await host.Client(ann, tenantId: Tenant).GetJsonAsync("api/app/local-user-lookup/get-consultable-users-select-two-list")).GetProperty("value").EnumerateArray());

        // An older version is ignored; a newer one updates the user and is logged.
        await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Updated", new { Entity = new { Id = bob, TenantId = Tenant, EntityVersion = 1, UserName = "bob", Name = "Old", IsActive = true } });
        // Version 2 is newer than the stored one, so Bob becomes Robert and is activated, and the
        // change is logged with Ann as modifier.
        await EventQueue.PublishAsync("Melteria.Pacs.LocalUserEto.Updated", new { Entity = new { Id = bob, TenantId = Tenant, LastModifierId = ann, EntityVersion = 2, UserName = "bob", Name = "Robert", Surname = "Ray", IsActive = true } });
        bobLog = await client.EventuallyAsync($"api/app/local-user-lookup/get-local-user-log-list?LocalUserId={bob}", l => l.GetProperty("totalCount").GetInt64() == 3);
        // The log lists the newest entry first, which holds the updated name.
        Assert.Equal("Robert", bobLog.Items().First().GetProperty("name").GetString());
        // Bob is now active, so the admin caller can consult both Ann and Bob.
        Assert.Equal(2, (await client.GetJsonAsync("api/app/local-user-lookup/get-consultable-users-select-two-list")).GetProperty("value").GetArrayLength());

        // The modality group names arrive with a leading space, a duplicate and an empty entry;
        // the stored list is trimmed, deduplicated and has no blanks, so " CT" and "CT" become one
        // CT, "" is dropped, and CT and MR remain.
        await EventQueue.PublishAsync("Melteria.UserManagement.PerformingPhysician.PerformingPhysicianModalityRestrictionEto",
            new { TenantId = Tenant, UserId = bob, PerformingPhysicianId = Guid.NewGuid(), ModalityGroupNames = new[] { " CT", "CT", "MR", "" } });
        // No endpoint returns the restrictions, so the test reads the LocalUser row straight from
        // the repository in a scope of its own.
        var restricted = await Eventually(async () =>
        {
            using var scope = host.Services.CreateScope();
            // The scope has no request and hence no current tenant; switching to Tenant lets the
            // multi-tenant data filter find Bob's row, and disposing the handle switches back.
            using var _ = scope.ServiceProvider.GetRequiredService<ICurrentTenant>().Change(Tenant);
            return (await scope.ServiceProvider.GetRequiredService<IRepository<LocalUser, Guid>>().GetAsync(bob)).RestrictedModalityGroups;
        }, groups => groups.Length > 0);
        Assert.Equal(["CT", "MR"], restricted);
    }

    [Fact]
    public async Task Auto_assign_rules_are_kept_one_per_branch_group_and_day()
    {
        await using var host = new PacsHost();
        var client = host.Client(tenantId: Tenant);
        var (branch, group, doctor) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // One rule whose properties serialize to the JSON names the API expects; dayOfWeek 1 is
        // the day that the duplicate message below reports as Monday.
        var rule = new { branchId = branch, branchName = "North", modalityGroupId = group, modalityGroupName = "CT", dayOfWeek = 1, firstAssignedId = doctor, firstAssignedName = "Ann" };

        var created = (await client.PostJsonAsync("api/app/auto-assign-performing-physician/create", rule)).GetProperty("value");
        var id = created.GetProperty("id").GetGuid();
        // The tenant id is not sent; it is taken from the caller's token.
        Assert.Equal(Tenant, created.GetProperty("tenantId").GetGuid());
        var duplicate = await client.PostJsonAsync("api/app/auto-assign-performing-physician/create", rule);
        // A second rule with the same branch, modality group and day is refused, and the message
        // names the branch, the group and the day.
        Assert.Equal("A rule for North, CT on Monday exists already.", duplicate.GetProperty("error").GetString());
        // The same branch and group on another day is allowed, which gives the branch two rules.
        await client.PostJsonAsync("api/app/auto-assign-performing-physician/create", rule with { dayOfWeek = 2 });

        Assert.Equal("Ann", (await client.GetJsonAsync($"api/app/auto-assign-performing-physician/get?id={id}")).GetProperty("value").GetProperty("firstAssignedName").GetString());
        Assert.Equal(2, (await client.GetJsonAsync($"api/app/auto-assign-performing-physician/get-list?BranchId={branch}")).GetProperty("totalCount").GetInt64());
        // Filtering by day 2 finds only the rule just created.
        Assert.Single((await client.GetJsonAsync("api/app/auto-assign-performing-physician/get-list?DayOfWeek=2")).Items());

        // The update takes the full rule; moving it to day 3 does not clash with the day 2 rule.
        var updated = await client.SendJsonAsync(HttpMethod.Put, "api/app/auto-assign-performing-physician/update", new { id, rule.branchId, rule.branchName, rule.modalityGroupId, rule.modalityGroupName, dayOfWeek = 3, rule.firstAssignedId, firstAssignedName = "Ann Lee" });
        Assert.Equal("Ann Lee", updated.GetProperty("value").GetProperty("firstAssignedName").GetString());

        Assert.True((await client.SendJsonAsync(HttpMethod.Delete, $"api/app/auto-assign-performing-physician/delete?id={id}")).GetProperty("value").GetBoolean());
        // After deletion, get fails inside the envelope rather than with an error status, and a
        // second delete fails the same way.
        Assert.False((await client.GetJsonAsync($"api/app/auto-assign-performing-physician/get?id={id}")).GetProperty("isSuccess").GetBoolean());
        Assert.False((await client.SendJsonAsync(HttpMethod.Delete, $"api/app/auto-assign-performing-physician/delete?id={id}")).GetProperty("isSuccess").GetBoolean());
    }

    [Fact]
    public async Task Saved_filters_are_the_users_own_with_one_default()
    {
        await using var host = new PacsHost();
        var client = host.Client(tenantId: Tenant);
        // filterParameters is JSON text passed as a string, and this first filter is made the
        // default.
        Assert.True((await client.PostJsonAsync("api/app/user-filter/save-filter", new { filterName = "CT today", filterParameters = "{\"modality\":\"CT\"}", isDefault = true })).GetProperty("isSuccess").GetBoolean());
        await client.PostJsonAsync("api/app/user-filter/save-filter", new { filterName = "Urgent", filterParameters = "{\"priority\":2}" });
        // Names are compared regardless of case, so urgent clashes with Urgent, and the message
        // repeats the name as it was sent.
        Assert.Equal("A filter named urgent exists already.", (await client.PostJsonAsync("api/app/user-filter/save-filter", new { filterName = "urgent", filterParameters = "{}" })).GetProperty("error").GetString());

        var filters = (await client.GetJsonAsync("api/app/user-filter/get-saved-filters?filterType=0")).GetProperty("value");
        Assert.Equal(["CT today", "Urgent"], filters.EnumerateArray().Select(f => f.GetProperty("filterName").GetString()));
        // Index 1 is Urgent, given the order asserted just above.
        var urgent = filters[1].GetProperty("id").GetGuid();

        // Setting a new default clears the old one, so exactly one filter stays marked as default.
        await client.PostJsonAsync($"api/app/user-filter/set-default-filter?filterId={urgent}");
        Assert.Equal("Urgent", (await client.GetJsonAsync("api/app/user-filter/get-default-filter?filterType=0")).GetProperty("value").GetProperty("filterName").GetString());
        Assert.Equal(1, (await client.GetJsonAsync("api/app/user-filter/get-saved-filters?filterType=0")).GetProperty("value").EnumerateArray().Count(f => f.GetProperty("isDefault").GetBoolean()));

        // Another user neither sees nor deletes them.
        var other = host.Client(Guid.NewGuid(), tenantId: Tenant);
        Assert.Empty((await other.GetJsonAsync("api/app/user-filter/get-saved-filters?filterType=0")).GetProperty("value").EnumerateArray());
        // Another user's filter is reported as missing rather than forbidden.
        Assert.Equal("The filter does not exist.", (await other.SendJsonAsync(HttpMethod.Delete, $"api/app/user-filter/delete-filter?filterId={urgent}")).GetProperty("error").GetString());

        await client.SendJsonAsync(HttpMethod.Delete, $"api/app/user-filter/delete-filter?filterId={urgent}");
        // Deleting the default filter leaves no default, since CT today is not promoted, and value
        // comes back as JSON null.
        Assert.Equal(JsonValueKind.Null, (await client.GetJsonAsync("api/app/user-filter/get-default-filter?filterType=0")).GetProperty("value").ValueKind);
        Assert.Single((await client.GetJsonAsync("api/app/user-filter/get-saved-filters?filterType=0")).GetProperty("value").EnumerateArray());
    }

    [Fact]
    public async Task Tenant_and_branch_events_seed_the_tenant_and_remove_a_branchs_data()
    {
        await using var host = new PacsHost();
        // A tenant new to the program, so its only branch can come from the seeding.
        var tenant = Guid.NewGuid();
        var client = host.Client(tenantId: tenant);
        // Handling the tenant-created event creates a branch named Main for the tenant.
        await EventQueue.PublishAsync("abp.multi_tenancy.tenant.created", new { Id = tenant, Name = "clinic" });
        var branches = await client.EventuallyAsync("api/app/branch/get-list", b => b.GetProperty("totalCount").GetInt64() == 1);
        Assert.Equal("Main", branches.Items().Single().GetProperty("name").GetString());

        var (kept, removed) = (Guid.NewGuid(), Guid.NewGuid());
        // One auto-assign rule for each of two branch ids; the branches themselves need not exist.
        foreach (var branch in new[] { kept, removed })
        {
            await client.PostJsonAsync("api/app/auto-assign-performing-physician/create", new { branchId = branch, branchName = "B", modalityGroupId = Guid.NewGuid(), modalityGroupName = "CT", dayOfWeek = 1, firstAssignedId = Guid.NewGuid() });
        }
        // A branch-deleted event for the second id removes that branch's rules and leaves the
        // other branch's rule alone.
        await EventQueue.PublishAsync("Melteria.Masterdata.Branch.BranchDeletedEto", new { Id = removed, TenantId = tenant });
        var rules = await client.EventuallyAsync("api/app/auto-assign-performing-physician/get-list", r => r.GetProperty("totalCount").GetInt64() == 1);
        Assert.Equal(kept, rules.Items().Single().GetProperty("branchId").GetGuid());
    }

    [Fact]
    public void ExportHelper_writes_a_header_of_the_properties_and_a_row_an_item()
    {
        // A unique file in the temp folder, so runs side by side do not share it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        // One row with a list and one with null, to check how lists and null lists are written.
        IReadOnlyList<Row> rows = [new("CT", ["a", "b"]), new("MR", null)];
        // The last argument lists property names to leave out, so Ignored gets no column.
        rows.ExportListToExcel(new JsonStringLocalizerFactory().Create(typeof(PacsResource)), path, ["Ignored"]);

        using var workbook = new XSSFWorkbook(path);
        var sheet = workbook.GetSheetAt(0);
        // The header holds the properties in declaration order, camel-cased: Modality becomes
        // modality and Tags becomes tags.
        Assert.Equal(["modality", "tags"], sheet.GetRow(0).Cells.Select(c => c.StringCellValue));
        // A list is written as its items joined by a comma and a space.
        Assert.Equal(["CT", "a, b"], sheet.GetRow(1).Cells.Select(c => c.StringCellValue));
        // A null list is written as an empty cell.
        Assert.Equal(["MR", ""], sheet.GetRow(2).Cells.Select(c => c.StringCellValue));
        // LastRowNum is zero-based, so a header plus two rows gives 2, which shows no extra row is
        // written.
        Assert.Equal(2, sheet.LastRowNum);
    }

    /// <summary>
    /// Ignored is a computed property, present only so the export call has something to exclude.
    /// </summary>
    private record Row(string Modality, List<string>? Tags)
    {
        public int Ignored => 1;
    }

    /// <summary>
    /// Calls read until condition holds, waiting 100 ms between tries; after the 101st read it
    /// returns the value anyway and leaves the caller's assertion to fail on it.
    /// </summary>
    private static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> condition)
    {
        for (var i = 0; ; i++)
        {
            var value = await read();
            if (condition(value) || i == 100) return value;
            await Task.Delay(100);
        }
    }
}
