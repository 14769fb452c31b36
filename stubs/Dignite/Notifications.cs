// Stand-in for the Dignite.Abp.Notifications package (not served): its module.
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Dignite.Abp.Notifications
{
    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class DigniteAbpNotificationsModule : AbpModule { }
}
