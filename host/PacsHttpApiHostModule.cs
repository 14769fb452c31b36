using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;

namespace Melteria.Pacs;

[DependsOn(typeof(PacsApplicationModule), typeof(AbpAspNetCoreMvcModule))]
public class PacsHttpApiHostModule : AbpModule
{
}
