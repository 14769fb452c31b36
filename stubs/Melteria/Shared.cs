// Stand-in for the maker's Melteria.Shared library (not served): its application module, and the managed cache settings query,
// answered from configuration.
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

namespace Melteria.Shared.Application.Queries
{
    using FluentResults;
    using Mediator;
    using Microsoft.Extensions.Configuration;

    public record ManagedCacheSettingDto(string Name, string? Value);

    /// <summary>The managed cache settings whose names start with the prefix.</summary>
    public record GetManagedCacheSettingListQuery(string CachePrefix) : IQuery<Result<List<ManagedCacheSettingDto>>>;

    /// <summary>The settings are configured under <c>ManagedCacheSettings</c>.</summary>
    public class GetManagedCacheSettingListQueryHandler(IConfiguration configuration) : IQueryHandler<GetManagedCacheSettingListQuery, Result<List<ManagedCacheSettingDto>>>
    {
        public ValueTask<Result<List<ManagedCacheSettingDto>>> Handle(GetManagedCacheSettingListQuery query, CancellationToken cancellationToken) =>
            ValueTask.FromResult(Result.Ok(configuration.GetSection("ManagedCacheSettings").GetChildren()
                .Where(s => s.Key.StartsWith(query.CachePrefix, StringComparison.OrdinalIgnoreCase))
                .Select(s => new ManagedCacheSettingDto(s.Key, s.Value)).ToList()));
    }

    public static class GetDicomNodeStatusQuery
    {
        /// <summary>The prefix of the cached DICOM node statuses.</summary>
        public const string CachePrefix = "DicomNodeStatus";
    }
}
