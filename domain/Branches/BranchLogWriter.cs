/*
 * Writes a log entry to a branch for each local event that creates, updates or deletes it. The
 * entry records the current user, the action and the clock time. Each handler first switches to
 * the event's tenant and lifts the soft-delete filter. If no branch is found, nothing is logged.
 */
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Melteria.Pacs;

/// <summary>Writes the branch's log entry for each of its created, updated and deleted events.</summary>
public class BranchLogWriter(
    IRepository<Branch, Guid> repository,
    IDataFilter dataFilter,
    ICurrentTenant currentTenant,
    ICurrentUser currentUser,
    IClock clock)
    : ILocalEventHandler<BranchCreated>, ILocalEventHandler<BranchUpdated>, ILocalEventHandler<BranchDeletedEvent>, ITransientDependency
{
    public Task HandleEventAsync(BranchCreated eventData) => LogAsync(eventData.Id, eventData.TenantId, BranchActionType.Create);

    public Task HandleEventAsync(BranchUpdated eventData) => LogAsync(eventData.Id, eventData.TenantId, BranchActionType.Update);

    public Task HandleEventAsync(BranchDeletedEvent eventData) => LogAsync(eventData.Id, eventData.TenantId, BranchActionType.Delete);

    private async Task LogAsync(Guid branchId, Guid? tenantId, BranchActionType action)
    {
        // Takes the tenant from the event rather than from the ambient context, so the lookup runs
        // in the branch's own tenant.
        using (currentTenant.Change(tenantId))
        using (dataFilter.Disable<ISoftDelete>())
        {
            // With the soft-delete filter lifted, a branch that was just soft-deleted is still
            // found and its delete is logged.
            var branch = await repository.FindAsync(branchId).ConfigureAwait(false);
            // A missing user name is stored as an empty string.
            branch?.AddLog(BranchLog.Create(branch, currentUser.Id, currentUser.UserName ?? string.Empty, action, clock.Now));
        }
    }
}
