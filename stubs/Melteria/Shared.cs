// Stand-in for the maker's Melteria.Shared library (not served): its application module.
using Volo.Abp;
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace Melteria.Shared
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class sharedApplicationModule : AbpModule { }
}

namespace Melteria.Shared.StorageProvider
{
    /// <summary>The namespace is imported by the application module; nothing in it is used.</summary>
    public static class NamespaceMarker { }
}
