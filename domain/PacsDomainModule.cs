/*
 * Declares the domain layer's ABP module, which loads after AbpDddDomainModule and
 * AbpCachingModule and sets up exception localization when services are configured.
 */
using Melteria.Pacs.Localization;
using Volo.Abp.Caching;
using Volo.Abp.Domain;
using Volo.Abp.ExceptionHandling.Localization;
using Volo.Abp.Modularity;

namespace Melteria.Pacs;

[DependsOn(typeof(AbpDddDomainModule), typeof(AbpCachingModule))]
public class PacsDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Error codes "Pacs:..." are answered with the texts of PacsResource.
        Configure<AbpExceptionLocalizationOptions>(options => options.MapCodeNamespace("Pacs", typeof(PacsResource)));
    }
}
