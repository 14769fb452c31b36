/*
 * Supplies the current HTTP request's Authorization header as the user access token. It is
 * registered as IUserAccessTokenProvider and is a transient ABP dependency.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Melteria.Pacs.Security;

[ExposeServices(typeof(IUserAccessTokenProvider))]
public class HttpHeaderAccessTokenProvider : IUserAccessTokenProvider, ITransientDependency
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpHeaderAccessTokenProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Task<string?> GetAuthorizationHeaderValueAsync(UserAccessTokenPurpose purpose)
    {
        // The purpose argument is ignored. The result is null when there is no current
        // HttpContext, and an empty string when the header is absent.
        return Task.FromResult(_httpContextAccessor.HttpContext?.Request.Headers["Authorization"].ToString());
    }
}
