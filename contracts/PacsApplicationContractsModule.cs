/*
 * Registers the contracts module after the PACS domain module and ABP's DDD application module,
 * and binds WopiStorageProviderOptions to configuration.
 */
using Melteria.Pacs.Reporting.WopiAbstractions;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace Melteria.Pacs;

[DependsOn(typeof(PacsDomainModule), typeof(AbpDddApplicationModule))]
public class PacsApplicationContractsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // The colon is a section path, so the values come from StorageProviderOptions nested under
        // Wopi; a missing section leaves the options at their defaults.
        Configure<WopiStorageProviderOptions>(context.Services.GetConfiguration().GetSection("Wopi:StorageProviderOptions"));
    }
}
