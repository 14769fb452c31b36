using Melteria.Pacs.DicomEngine;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.IdentityModel;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Melteria.Pacs.Security;

/// <summary>
/// Supplies the Authorization header value for outgoing service calls. An inbound bearer token is
/// forwarded first; otherwise a client-credential token is fetched, and null means the call goes
/// out without a header.
/// </summary>
public class ServiceAccessTokenProvider : IUserAccessTokenProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ICurrentUser _currentUser;
    private readonly ICurrentTenant _currentTenant;
    private readonly IIdentityModelAuthenticationService _identityModelAuthenticationService;
    private readonly AbpIdentityClientOptions _identityClientOptions;
    private readonly ServiceAccessTokenOptions _options;

    public ServiceAccessTokenProvider(
        IHttpContextAccessor httpContextAccessor,
        ICurrentUser currentUser,
        ICurrentTenant currentTenant,
        IIdentityModelAuthenticationService identityModelAuthenticationService,
        IOptions<AbpIdentityClientOptions> identityClientOptions,
        IOptions<ServiceAccessTokenOptions> options)
    {
        _httpContextAccessor = httpContextAccessor;

        _currentUser = currentUser;
        _currentTenant = currentTenant;
        _identityModelAuthenticationService = identityModelAuthenticationService;
        _identityClientOptions = identityClientOptions.Value;
        _options = options.Value;
    }

    public async Task<string?> GetAuthorizationHeaderValueAsync(UserAccessTokenPurpose purpose)
    {
        // If the user sent a bearer token (browser session), forward it directly.
        var incomingAuthorization = _httpContextAccessor.HttpContext?.Request.Headers["Authorization"].ToString();
        // The match ignores case, and only the "Bearer " scheme counts. Any other scheme falls
        // through to the checks below.
        if (!string.IsNullOrEmpty(incomingAuthorization) &&
            incomingAuthorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return incomingAuthorization;
        }

        // No inbound token — can't do anything useful without an authenticated user.
        if (!_currentUser.IsAuthenticated)
        {
            // Unauthenticated callers never get a client-credential token, so anonymous requests
            // cannot borrow the service identity.
            return null;
        }

        // DicomEngine calls require the user's own access token unless the caller has
        // opted into the service-level fallback. PACS API/DB operations can safely use
        // the content service client credential token instead.
        if (purpose == UserAccessTokenPurpose.DicomEngine && !_options.ForwardToDicomEngine)
        {
            // This check runs after the bearer forward, so a DicomEngine call still gets the
            // user's own token when one came in.
            return null;
        }

        // No inbound token — acquire one via the configured identity client (e.g. ClientCredentials).
        // GetClientConfiguration returns null when the named client is not configured;
        // throw a clear error rather than propagating null into GetAccessTokenAsync.
        var clientConfig = _identityClientOptions.GetClientConfiguration(_currentTenant, _options.IdentityClientName)
            ?? throw new AbpException($"IdentityClients:{_options.IdentityClientName} is not configured");
        // The token is fetched for the current tenant's client configuration, so different tenants
        // can resolve to different clients.
        var accessToken = await _identityModelAuthenticationService
            .GetAccessTokenAsync(clientConfig)
            .ConfigureAwait(false);

        return $"Bearer {accessToken}";
    }
}
