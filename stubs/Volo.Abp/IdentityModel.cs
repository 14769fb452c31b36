// Stand-in for ABP's Volo.Abp.IdentityModel (not served) and for the auth server (not rebuilt): identity-client
// configurations by name, and client-credential tokens signed with the configured key.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp.DependencyInjection;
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

    /// <summary>A client's token: its id as subject and its scope, signed with <c>Jwt:Key</c>, valid for an hour.</summary>
    public class JwtIdentityModelAuthenticationService(IConfiguration configuration) : IIdentityModelAuthenticationService, ITransientDependency
    {
        /// <summary>
        /// Builds and signs the token locally and never uses Authority or ClientSecret. ABP's
        /// service requests the token from the authority's token endpoint and caches it.
        /// </summary>
        public Task<string> GetAccessTokenAsync(IdentityClientConfiguration clientConfiguration)
        {
            var claims = new List<Claim> { new("sub", clientConfiguration.ClientId ?? ""), new("client_id", clientConfiguration.ClientId ?? "") };
            if (!string.IsNullOrWhiteSpace(clientConfiguration.Scope)) claims.Add(new Claim("scope", clientConfiguration.Scope));
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"] ?? throw new AbpException("Jwt:Key is not configured")));
            var token = new JwtSecurityToken(claims: claims, expires: DateTime.UtcNow.AddHours(1), signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return Task.FromResult(new JwtSecurityTokenHandler().WriteToken(token));
        }
    }
}
