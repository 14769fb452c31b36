// Stand-in for ABP's Volo.Abp.BackgroundJobs.Abstractions and Volo.Abp.BackgroundWorkers (not served).
using Volo.Abp.Modularity;

namespace Volo.Abp.BackgroundJobs
{
    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class AbpBackgroundJobsAbstractionsModule : AbpModule { }
}

namespace Volo.Abp.BackgroundWorkers
{
    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class AbpBackgroundWorkersModule : AbpModule { }
}
