/*
 * Appends a Create audit log to a newly created local user. Inside the event's tenant it loads the
 * user and, if found, the creator. It then writes a log with the user's profile fields, the
 * creator's id and name, and a UTC time, which the surrounding unit of work saves when it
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

namespace Melteria.Pacs;

public class LocalUserCreatedLocalEventHandler : ILocalEventHandler<LocalUserCreated>, ITransientDependency
{
    private IRepository<LocalUser, Guid> Repository;
    private readonly ICurrentTenant CurrentTenant;

    public LocalUserCreatedLocalEventHandler(ICurrentTenant currentTenant, IRepository<LocalUser, Guid> repository)
    {
        CurrentTenant = currentTenant;
        Repository = repository;
    }

    [UnitOfWork]
    public virtual async Task HandleEventAsync(LocalUserCreated eventData)
    {
        // Scopes the queries below to the event's tenant until disposed.
        using (CurrentTenant.Change(eventData.TenantId))
        {
			var user = await Repository.GetAsync(eventData.LocalUserId, true, default).ConfigureAwait(false);

			var creator = new LocalUser();
			// Checking existence first keeps a missing creator from making GetAsync throw; in that
			// case the blank user's name, or an empty string, is logged.
			if (eventData.CreatorId.HasValue && await Repository.AnyAsync(u => u.Id == eventData.CreatorId).ConfigureAwait(false))
				creator = await Repository.GetAsync(eventData.CreatorId.Value, true, default).ConfigureAwait(false);


			user.AddLog(
				LocalUserLog.Create(
					user.Id,
					user.UserName,
					user.Name,
					user.Surname,
					user.Email,
					user.PhoneNumber,
					user.IsActive,
					eventData.CreatorId,
					creator?.UserName ?? string.Empty,
					LocalUserActionType.Create,
					string.Empty,
					DateTime.UtcNow
				)
			);


		}
    }
}
