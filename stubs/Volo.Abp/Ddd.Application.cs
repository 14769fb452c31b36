// Stand-in for ABP's Volo.Abp.Ddd.Application, Volo.Abp.ObjectMapping and Volo.Abp.AutoMapper (not served): application-service base class, object mapper over AutoMapper.
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.AutoMapper;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Guids;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Settings;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService { }

    /// <summary>The base of the application services; its services come from the injected LazyServiceProvider.</summary>
    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
        protected Type? LocalizationResource { get; set; }
        protected Type? ObjectMapperContext { get; set; }

        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected ISettingProvider SettingProvider => LazyServiceProvider.LazyGetRequiredService<ISettingProvider>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILoggerFactory>()?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance;
        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected Microsoft.AspNetCore.Authorization.IAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<Microsoft.AspNetCore.Authorization.IAuthorizationService>();
        protected Volo.Abp.Linq.IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<Volo.Abp.Linq.IAsyncQueryableExecuter>();

        protected IStringLocalizer L => LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>()
            .Create(LocalizationResource ?? throw new AbpException($"{GetType().Name} sets no LocalizationResource"));
    }
}

namespace Volo.Abp.Application
{
    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpDddApplicationModule : AbpModule { }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<(System.Reflection.Assembly Assembly, bool Validate)> Maps { get; } = new();
        public void AddMaps<TModule>(bool validate = false) => Maps.Add((typeof(TModule).Assembly, validate));
    }

    /// <summary>Maps with one AutoMapper configuration made of the profiles of the added assemblies.</summary>
    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IOptions<AbpAutoMapperOptions> options, ILoggerFactory loggerFactory)
        {
            var configuration = new MapperConfiguration(c =>
            {
                foreach (var map in options.Value.Maps) c.AddMaps(map.Assembly);
            });
            if (options.Value.Maps.Any(m => m.Validate)) configuration.AssertConfigurationIsValid();
            _mapper = configuration.CreateMapper();
        }

        public TDestination Map<TSource, TDestination>(TSource source) => _mapper.Map<TSource, TDestination>(source);
        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => _mapper.Map(source, destination);
    }

    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class AbpAutoMapperModule : AbpModule { }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services) =>
            services.AddSingleton<IObjectMapper, AutoMapperObjectMapper>();
    }
}

namespace Volo.Abp.Application.Services
{
    using Volo.Abp.Application.Dtos;
    using Volo.Abp.Domain.Entities;
    using Volo.Abp.Domain.Repositories;

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput> : IApplicationService
    {
        Task<TEntityDto> GetAsync(TKey id);
        Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
        Task<TEntityDto> CreateAsync(TCreateInput input);
        Task<TEntityDto> UpdateAsync(TKey id, TCreateInput input);
        Task DeleteAsync(TKey id);
    }

    /// <summary>Create, read (one and a sorted, paged list), update and delete over a repository; the mapping is the subclass's.</summary>
    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput> : ApplicationService,
        ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected IRepository<TEntity, TKey> Repository { get; }

        protected CrudAppService(IRepository<TEntity, TKey> repository)
        {
            Repository = repository;
        }

        public virtual async Task<TEntityDto> GetAsync(TKey id) => MapToGetOutputDto(await Repository.GetAsync(id));

        public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
        {
            var query = await CreateFilteredQueryAsync(input);
            var totalCount = query.LongCount();
            if (input is PagedAndSortedResultRequestDto paged)
            {
                query = query.OrderByIf(true, string.IsNullOrWhiteSpace(paged.Sorting) ? "Id" : paged.Sorting).Skip(paged.SkipCount).Take(paged.MaxResultCount);
            }
            return new PagedResultDto<TEntityDto>(totalCount, query.ToList().Select(MapToGetOutputDto).ToList());
        }

        public virtual async Task<TEntityDto> CreateAsync(TCreateInput input) => MapToGetOutputDto(await Repository.InsertAsync(MapToEntity(input)));

        public virtual async Task<TEntityDto> UpdateAsync(TKey id, TCreateInput input)
        {
            var entity = await Repository.GetAsync(id);
            MapToEntity(input, entity);
            return MapToGetOutputDto(await Repository.UpdateAsync(entity));
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await Repository.DeleteAsync(await Repository.GetAsync(id));
        }

        protected virtual async Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => await Repository.GetQueryableAsync();
        protected abstract TEntity MapToEntity(TCreateInput createInput);
        protected abstract void MapToEntity(TCreateInput updateInput, TEntity entity);
        protected abstract TEntityDto MapToGetOutputDto(TEntity entity);
    }
}
