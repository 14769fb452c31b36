using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace Melteria.Pacs;

[DependsOn(typeof(PacsDomainModule), typeof(AbpDddApplicationModule))]
public class PacsApplicationContractsModule : AbpModule
{
}
