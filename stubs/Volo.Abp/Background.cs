// Stand-in for ABP's Volo.Abp.BackgroundJobs(.Abstractions), Volo.Abp.BackgroundWorkers and Volo.Abp.Threading's timer (not
// served): jobs run in-process after their delay (retried twice on failure), periodic workers start with the application
// and stop with it.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Threading;

namespace Volo.Abp.BackgroundJobs
{
    public enum BackgroundJobPriority
    {
        Low = 5,
        BelowNormal = 10,
        Normal = 15,
        AboveNormal = 20,
        High = 25
    }

    public interface IBackgroundJobManager
    {
        Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null);
    }

    public abstract class AsyncBackgroundJob<TArgs> : ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
        protected ILogger Logger => LazyServiceProvider?.LazyGetService<ILoggerFactory>()?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance;
        public abstract Task ExecuteAsync(TArgs args);
    }

    /// <summary>The job classes of the program by their argument type.</summary>
    public class BackgroundJobTypes
    {
        public Dictionary<Type, Type> JobTypeByArgs { get; } = new();
    }

    public class InProcessBackgroundJobManager(BackgroundJobTypes jobTypes, IServiceScopeFactory scopeFactory, ILogger<InProcessBackgroundJobManager> logger)
        : IBackgroundJobManager, ISingletonDependency
    {
        public const int Tries = 3;
        public static TimeSpan RetryWait { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Priority is ignored and the job lives only in memory, so it runs after the delay even if
        /// other jobs wait, and a pending job is lost when the process ends; ABP keeps jobs in a
        /// store, takes waiting ones in order of priority and retries with growing waits until a
        /// timeout.
        /// </summary>
        public Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
        {
            var id = Guid.NewGuid().ToString("N");
            _ = Task.Run(async () =>
            {
                await Task.Delay(delay ?? TimeSpan.Zero);
                if (!jobTypes.JobTypeByArgs.TryGetValue(typeof(TArgs), out var jobType))
                {
                    logger.LogError("Background job {Id}: no job takes {Args}", id, typeof(TArgs).Name);
                    return;
                }

                for (var attempt = 1; attempt <= Tries; attempt++)
                {
                    try
                    {
                        using var scope = scopeFactory.CreateScope();
                        var job = (AsyncBackgroundJob<TArgs>)scope.ServiceProvider.GetRequiredService(jobType);
                        await job.ExecuteAsync(args);
                        return;
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Background job {Job} {Id} failed (try {Attempt} of {Tries})", jobType.Name, id, attempt, Tries);
                        // Three tries with a fixed wait replace ABP's retry schedule. For example,
                        // a job that always fails runs at 0 s, about 10 s and about 20 s after its
                        // delay, and is then only logged.
                        if (attempt < Tries) await Task.Delay(RetryWait);
                    }
                }
            });
            return Task.FromResult(id);
        }
    }

    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class AbpBackgroundJobsAbstractionsModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var jobTypes = new BackgroundJobTypes();
            foreach (var type in context.Services.GetTypeFinder().Types.Where(t => t is { IsClass: true, IsAbstract: false }))
            {
                for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                {
                    if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(AsyncBackgroundJob<>))
                    {
                        jobTypes.JobTypeByArgs[baseType.GetGenericArguments()[0]] = type;
                    }
                }
            }
            context.Services.AddSingleton(jobTypes);
        }
    }
}

namespace Volo.Abp.Threading
{
    /// <summary>Calls <see cref="Elapsed"/> every <see cref="Period"/> milliseconds, one call at a time, until stopped.</summary>
    public class AbpAsyncTimer : ITransientDependency
    {
        private CancellationTokenSource? _stopping;
        private Task? _loop;

        public int Period { get; set; }
        public bool RunOnStart { get; set; }
        public Func<AbpAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;

        public void Start()
        {
            _stopping = new CancellationTokenSource();
            var token = _stopping.Token;
            _loop = Task.Run(async () =>
            {
                if (!RunOnStart) await Task.Delay(Period, token);
                while (!token.IsCancellationRequested)
                {
                    // An exception from Elapsed ends this loop, and StopAsync then rethrows it,
                    // because StopAsync catches only cancellation; ABP's timer logs the exception
                    // and keeps ticking. AsyncPeriodicBackgroundWorkerBase guards against this by
                    // catching inside its own Elapsed.
                    await Elapsed(this);
                    await Task.Delay(Period, token);
                }
            }, token);
        }

        public async Task StopAsync()
        {
            _stopping?.Cancel();
            try
            {
                if (_loop != null) await _loop;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    public interface IBackgroundWorker
    {
        Task StartAsync(CancellationToken cancellationToken = default);
        Task StopAsync(CancellationToken cancellationToken = default);
    }

    public class PeriodicBackgroundWorkerContext
    {
        public IServiceProvider ServiceProvider { get; }
        public PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider) { ServiceProvider = serviceProvider; }
    }

    /// <summary>Runs <see cref="DoWorkAsync"/> on the timer, each run in a scope of its own; a failing run is logged.</summary>
    public abstract class AsyncPeriodicBackgroundWorkerBase : IBackgroundWorker, ISingletonDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
        protected AbpAsyncTimer Timer { get; }
        protected IServiceScopeFactory ServiceScopeFactory { get; }
        protected ILogger Logger => LazyServiceProvider?.LazyGetService<ILoggerFactory>()?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance;

        protected AsyncPeriodicBackgroundWorkerBase(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        {
            Timer = timer;
            ServiceScopeFactory = serviceScopeFactory;
            Timer.Elapsed = async _ =>
            {
                try
                {
                    using var scope = ServiceScopeFactory.CreateScope();
                    await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider));
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "{Worker} failed", GetType().Name);
                }
            };
        }

        public virtual Task StartAsync(CancellationToken cancellationToken = default)
        {
            Timer.Start();
            return Task.CompletedTask;
        }

        public virtual Task StopAsync(CancellationToken cancellationToken = default) => Timer.StopAsync();

        protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);
    }

    public class BackgroundWorkerManager : ISingletonDependency
    {
        private readonly List<IBackgroundWorker> _workers = new();

        public async Task AddAsync(IBackgroundWorker worker)
        {
            _workers.Add(worker);
            // Each worker starts as soon as it is added, whatever the application's options say;
            // ABP's manager starts workers only while it is running and background workers are
            // enabled.
            await worker.StartAsync();
        }

        public async Task StopAllAsync()
        {
            foreach (var worker in _workers) await worker.StopAsync();
            _workers.Clear();
        }
    }

    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class AbpBackgroundWorkersModule : AbpModule
    {
        public override Task OnApplicationShutdownAsync(ApplicationShutdownContext context) =>
            context.ServiceProvider.GetRequiredService<BackgroundWorkerManager>().StopAllAsync();
    }

    public static class BackgroundWorkersApplicationInitializationContextExtensions
    {
        public static Task AddBackgroundWorkerAsync<TWorker>(this ApplicationInitializationContext context) where TWorker : IBackgroundWorker =>
            context.ServiceProvider.GetRequiredService<BackgroundWorkerManager>().AddAsync(context.ServiceProvider.GetRequiredService<TWorker>());
    }
}
