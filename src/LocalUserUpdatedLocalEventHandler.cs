/*
 * Appends an Update audit log to a local user after it changes. Inside the event's tenant it loads
 * the user and, if found, its last modifier. It then writes a log with the user's current profile
 * fields, the modifier's id and name, and a UTC time, saved when the surrounding unit of work
 * completes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Shared.Common;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Pacs;

public class LocalUserUpdatedLocalEventHandler : ILocalEventHandler<LocalUserUpdated>, ITransientDependency
{
    private IRepository<LocalUser, Guid> Repository;
    private readonly ICurrentTenant CurrentTenant;
    private readonly ICurrentUser CurrentUser;

    public LocalUserUpdatedLocalEventHandler(
        ICurrentTenant currentTenant, ICurrentUser currentUser, IRepository<LocalUser, Guid> repository)
    {
        CurrentTenant = currentTenant;
        CurrentUser = currentUser;
        Repository = repository;
    }

    [UnitOfWork]
    public virtual async Task HandleEventAsync(LocalUserUpdated eventData)
    {
        using (CurrentTenant.Change(eventData.TenantId))
        {
			// GetAsync throws if the user is not found in this tenant.
			var user = await Repository.GetAsync(eventData.LocalUserId, true, default).ConfigureAwait(false);

			var modifier = new LocalUser();
			// A modifier id with no matching user in this tenant falls back to the blank user,
			// whose name, or an empty string, is logged.
			if (eventData.LastModifierId.HasValue && await Repository.AnyAsync(u => u.Id == eventData.LastModifierId).ConfigureAwait(false))
				modifier = await Repository.GetAsync(eventData.LastModifierId.Value, true, default).ConfigureAwait(false);


			user.AddLog(
				LocalUserLog.Create(
					user.Id,
					user.UserName,
					user.Name,
					user.Surname,
					user.Email,
					user.PhoneNumber,
					user.IsActive,
					eventData.LastModifierId,
					modifier?.UserName ?? string.Empty,
					LocalUserActionType.Update,
					string.Empty,
					DateTime.UtcNow
				)
			);
		}
    }
}
