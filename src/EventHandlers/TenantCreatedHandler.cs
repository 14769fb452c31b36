/*
 * Responds to a distributed tenant-created event by running the registered data seeders for the
 * new tenant, within that tenant's context.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Pacs.EventHandlers;

public class TenantCreatedHandler : IDistributedEventHandler<TenantCreatedEto>, ITransientDependency
{
	private ICurrentTenant CurrentTenant { get; set; }
	private IDataSeeder DataSeeder { get; set; }

	public TenantCreatedHandler(ICurrentTenant currentTenant, IDataSeeder dataSeeder)
	{
		CurrentTenant = currentTenant;
		DataSeeder = dataSeeder;
	}
	public async Task HandleEventAsync(TenantCreatedEto eventData)
	{
		// Switching first makes the seeders' repository work land in the new tenant. SeedAsync
		// also receives the ID to pass on in the seed context.
		using (CurrentTenant.Change(eventData.Id))
		{
			await DataSeeder.SeedAsync(eventData.Id).ConfigureAwait(false);

		}
	}
}
