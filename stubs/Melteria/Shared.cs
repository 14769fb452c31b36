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

namespace Melteria.Shared.Domain.Shared
{
    /// <summary>The namespace is imported by several files; nothing in it is used yet.</summary>
    public static class NamespaceMarker { }
}

namespace Melteria.Shared.Infrastructure.Application
{
    public static class NamespaceMarker { }
}
