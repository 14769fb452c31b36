// Stand-in for ABP's tenant management (TenantStore, normalizer) and identity integration service (not served, not rebuilt):
// tenants and users are read from configuration ("Tenants", "Identity:Users").
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Volo.Abp.MultiTenancy
{
    /// <summary>
    /// Carries only Id, Name and NormalizedName. ABP's class also holds connection strings and an
    /// IsActive flag, so every configured tenant here counts as active.
    /// </summary>
    public class TenantConfiguration
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string NormalizedName { get; set; } = "";
    }

    public interface ITenantStore
    {
        Task<TenantConfiguration?> FindAsync(string normalizedName);
        Task<TenantConfiguration?> FindAsync(Guid id);
        Task<IReadOnlyList<TenantConfiguration>> GetListAsync(bool includeDetails = false);
    }

    public interface ITenantNormalizer
    {
        string? NormalizeName(string? name);
    }

    public class UpperInvariantTenantNormalizer : ITenantNormalizer, ISingletonDependency
    {
        public string? NormalizeName(string? name) => name?.Normalize().ToUpperInvariant();
    }

    /// <summary>The tenants listed under <c>Tenants</c> in configuration, each with Id and Name.</summary>
    public class ConfigurationTenantStore : ITenantStore, ITransientDependency
    {
        private readonly IConfiguration _configuration;
        private readonly ITenantNormalizer _normalizer;

        public ConfigurationTenantStore(IConfiguration configuration, ITenantNormalizer normalizer)
        {
            _configuration = configuration;
            _normalizer = normalizer;
        }

        private IEnumerable<TenantConfiguration> Tenants() =>
            (_configuration.GetSection("Tenants").Get<List<TenantConfiguration>>() ?? [])
            .Select(t => { t.NormalizedName = _normalizer.NormalizeName(t.Name)!; return t; });

        public Task<TenantConfiguration?> FindAsync(string normalizedName) => Task.FromResult(Tenants().FirstOrDefault(t => t.NormalizedName == normalizedName));
        public Task<TenantConfiguration?> FindAsync(Guid id) => Task.FromResult(Tenants().FirstOrDefault(t => t.Id == id));
        public Task<IReadOnlyList<TenantConfiguration>> GetListAsync(bool includeDetails = false) => Task.FromResult<IReadOnlyList<TenantConfiguration>>(Tenants().ToList());
    }
}

namespace Volo.Abp.Users
{
    public class UserData
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string UserName { get; set; } = "";
    }
}

namespace Volo.Abp.Identity.Integration
{
    public interface IIdentityUserIntegrationService
    {
        Task<UserData> FindByUserNameAsync(string userName);
    }

    /// <summary>
    /// The users listed under <c>Identity:Users</c> (Id, UserName, TenantId): the current tenant's user of that name, else one
    /// listed without a tenant.
    /// </summary>
    public class ConfigurationIdentityUserIntegrationService : IIdentityUserIntegrationService, ITransientDependency
    {
        private readonly IConfiguration _configuration;
        private readonly ICurrentTenant _currentTenant;

        public ConfigurationIdentityUserIntegrationService(IConfiguration configuration, ICurrentTenant currentTenant)
        {
            _configuration = configuration;
            _currentTenant = currentTenant;
        }

        public Task<UserData> FindByUserNameAsync(string userName)
        {
            var users = (_configuration.GetSection("Identity:Users").Get<List<UserData>>() ?? []).Where(u => u.UserName == userName).ToList();
            return Task.FromResult(users.FirstOrDefault(u => u.TenantId == _currentTenant.Id) ?? users.FirstOrDefault(u => u.TenantId == null)
                                   ?? throw new AbpException($"There is no user {userName}."));
        }
    }
}
