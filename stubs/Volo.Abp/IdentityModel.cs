// Stand-in for ABP's Volo.Abp.IdentityModel (not served): identity-client configurations by name.
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.IdentityModel
{
    public class IdentityClientConfiguration : Dictionary<string, string?>
    {
        public string? Authority { get => this.GetValueOrDefault("Authority"); set => this["Authority"] = value; }
        public string? ClientId { get => this.GetValueOrDefault("ClientId"); set => this["ClientId"] = value; }
        public string? ClientSecret { get => this.GetValueOrDefault("ClientSecret"); set => this["ClientSecret"] = value; }
        public string? Scope { get => this.GetValueOrDefault("Scope"); set => this["Scope"] = value; }
    }

    public class AbpIdentityClientOptions
    {
        public Dictionary<string, IdentityClientConfiguration> IdentityClients { get; set; } = new();

        /// <summary>Tries "{name}.{tenantId}", then "{name}.{tenantName}", then "{name}".</summary>
        public IdentityClientConfiguration? GetClientConfiguration(ICurrentTenant currentTenant, string? identityClientName = null)
        {
            identityClientName ??= "Default";
            if (currentTenant.Id.HasValue && IdentityClients.TryGetValue($"{identityClientName}.{currentTenant.Id}", out var byId)) return byId;
            if (currentTenant.Name != null && IdentityClients.TryGetValue($"{identityClientName}.{currentTenant.Name}", out var byName)) return byName;
            return IdentityClients.GetValueOrDefault(identityClientName);
        }
    }

    public interface IIdentityModelAuthenticationService
    {
        Task<string> GetAccessTokenAsync(IdentityClientConfiguration configuration);
    }
}
