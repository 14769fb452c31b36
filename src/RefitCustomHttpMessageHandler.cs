using System.Net.Http.Headers;
using Melteria.Pacs.Security;
using Volo.Abp.DependencyInjection;

namespace Melteria.Pacs;

/// <summary>
/// Sends the DICOM engine calls of <see cref="IOrthancClient"/> with the Authorization header that
/// <see cref="IUserAccessTokenProvider"/> gives for the DICOM engine, when it gives one.
/// </summary>
public class RefitCustomHttpMessageHandler : DelegatingHandler, ITransientDependency
{
    private readonly IUserAccessTokenProvider _userAccessTokenProvider;

    public RefitCustomHttpMessageHandler(IUserAccessTokenProvider userAccessTokenProvider)
    {
        _userAccessTokenProvider = userAccessTokenProvider;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var authorization = await _userAccessTokenProvider.GetAuthorizationHeaderValueAsync(UserAccessTokenPurpose.DicomEngine).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(authorization))
        {
            request.Headers.Authorization = AuthenticationHeaderValue.Parse(authorization);
        }

        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
