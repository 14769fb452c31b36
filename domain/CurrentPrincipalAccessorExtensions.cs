/*
 * Replaces the ambient principal with one built from the given user id and name, and carries over
 * the current tenant claim. Disposing the returned handle restores the previous principal.
 */
using System.Security.Claims;
using Volo.Abp.Security.Claims;

namespace Melteria.Pacs;

public static class CurrentPrincipalAccessorExtensions
{
    /// <summary>Acts as the given user (in the current tenant) until disposed.</summary>
    public static IDisposable Change(this ICurrentPrincipalAccessor accessor, Guid? userId, string? userName)
    {
        var claims = new List<Claim>();
        // A null id or name is left out, so the new principal may carry no user claims at all.
        if (userId.HasValue) claims.Add(new Claim(AbpClaimTypes.UserId, userId.Value.ToString()));
        if (userName != null) claims.Add(new Claim(AbpClaimTypes.UserName, userName));
        var tenantId = accessor.Principal?.FindFirst(AbpClaimTypes.TenantId);
        if (tenantId != null) claims.Add(new Claim(AbpClaimTypes.TenantId, tenantId.Value));
        return accessor.Change(new ClaimsPrincipal(new ClaimsIdentity(claims, "Internal")));
    }
}
