using Melteria.Pacs.Workers;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Melteria.Pacs;

[DependsOn(typeof(PacsApplicationModule), typeof(AbpAspNetCoreMvcModule))]
public class PacsHttpApiHostModule : AbpModule
{
    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // The host's own data (its Main branch) is seeded at start, as tenants' data is when they are created; the tenants
        // that tenant management (configuration here) already holds are seeded with it, as if their creation event had come.
        var seeder = context.ServiceProvider.GetRequiredService<IDataSeeder>();
        await seeder.SeedAsync().ConfigureAwait(false);
        foreach (var tenant in await context.ServiceProvider.GetRequiredService<ITenantStore>().GetListAsync().ConfigureAwait(false))
        {
            await seeder.SeedAsync(tenant.Id).ConfigureAwait(false);
        }
        await context.AddBackgroundWorkerAsync<OrthancChangesBackgroundWorkerAsync>().ConfigureAwait(false);
    }
}
