using Melteria.Pacs.Workers;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.Modularity;

namespace Melteria.Pacs;

[DependsOn(typeof(PacsApplicationModule), typeof(AbpAspNetCoreMvcModule))]
public class PacsHttpApiHostModule : AbpModule
{
    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // The host's own data (its Main branch) is seeded at start, as tenants' data is when they are created.
        await context.ServiceProvider.GetRequiredService<IDataSeeder>().SeedAsync().ConfigureAwait(false);
        await context.AddBackgroundWorkerAsync<OrthancChangesBackgroundWorkerAsync>().ConfigureAwait(false);
    }
}
