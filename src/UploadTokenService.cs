/*
 * Obtains a study upload token and URL from an external DicomAuth service for the current user.
 * GetUploadUrlAsync reads the base URL and basic-auth credentials from settings, then builds an
 * HTTP client carrying basic auth plus the user's token and identity headers. It posts the study
 * instance UID to tokens/upload and copies the token, URL and expiry into the response. Missing
 * settings, a missing user token, a refused or failed call and an empty reply all end in an
 * exception, not a partial response.
 */
using Melteria.Pacs.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using Volo.Abp;
using Volo.Abp.Settings;

namespace Melteria.Pacs;

[Authorize]
public class UploadTokenService : PacsAppService, IUploadTokenService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUserAccessTokenProvider _userAccessTokenProvider;
    private readonly ISettingProvider _settingProvider;

    public UploadTokenService(
        IHttpClientFactory httpClientFactory,
        IUserAccessTokenProvider userAccessTokenProvider,
        ISettingProvider settingProvider)
    {
        _httpClientFactory = httpClientFactory;
        _userAccessTokenProvider = userAccessTokenProvider;
        _settingProvider = settingProvider;
    }

    [Authorize("Pacs.study.UploadFiles")]
    public async Task<GetUploadUrlResponse> GetUploadUrlAsync(GetUploadUrlRequest request)
    {
        var dicomAuthBaseUrl = await _settingProvider.GetOrNullAsync("Pacs.DicomAuthBaseUrl") ?? "";
        // Trailing slashes are trimmed so the later path join yields a single slash; a base ending
        // in '/' still posts to base/tokens/upload.
        var dicomAuthUrl = dicomAuthBaseUrl?.TrimEnd('/');
        if (string.IsNullOrEmpty(dicomAuthUrl))
        {
            throw new AbpException("DicomAuth BaseUrl is not configured in tenant settings");
        }

        // When the tenant has not set basic-auth credentials, the call is refused before any
        // request is made.
        var basicAuthUsername = await _settingProvider.GetOrNullAsync("Pacs.DicomAuthUsername") ?? throw new AbpException("DicomAuth Username is not configured in tenant settings");
        var basicAuthPassword = await _settingProvider.GetOrNullAsync("Pacs.DicomAuthPassword") ?? throw new AbpException("DicomAuth Password is not configured in tenant settings");

        // The factory returns a new client on each call, so headers set on its
        // DefaultRequestHeaders below stay with this request only.
        var httpClient = _httpClientFactory.CreateClient();
        // Basic credentials are 'username:password' encoded as ASCII, then Base64; Encoding.ASCII
        // turns non-ASCII characters into '?'.
        var authHeader = Convert.ToBase64String(
            Encoding.ASCII.GetBytes($"{basicAuthUsername}:{basicAuthPassword}"));
        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authHeader);

        var userTokenValue = await _userAccessTokenProvider.GetAuthorizationHeaderValueAsync(UserAccessTokenPurpose.DicomAuth);
        // The identity headers are attached only together with the user token; without a token,
        // the method logs a warning and throws before any request is sent.
        if (!string.IsNullOrEmpty(userTokenValue))
        {
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
                "X-User-Authorization",
                userTokenValue);
            httpClient.AddHeaderIfNotEmpty("X-User-Id", CurrentUser.Id?.ToString());
            httpClient.AddHeaderIfNotEmpty("X-User-Name", CurrentUser.UserName);
            httpClient.AddHeaderIfNotEmpty("X-Tenant-Id", CurrentTenant.Id?.ToString());
            // The permission header always carries the fixed value 'upload'.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-User-Permissions", "upload");
        }
        else
        {
            Logger.LogWarning("No Authorization header found when requesting upload token");
            throw new AbpException("Authentication required to get upload URL");
        }

        var dicomAuthRequest = new DicomAuthCreateUploadTokenRequest
        {
            StudyInstanceUid = request.StudyInstanceUid
        };

        // Only HttpRequestException is wrapped here; the AbpException and UserFriendlyException
        // thrown inside the block pass through unchanged.
        try
        {
            var response = await httpClient.PostAsJsonAsync($"{dicomAuthUrl}/tokens/upload", dicomAuthRequest);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read only for the warning log.
                var errorContent = await response.Content.ReadAsStringAsync();
                Logger.LogWarning(
                    "Failed to get upload token from DicomAuth: {StatusCode} - {Error}",
                    response.StatusCode,
                    errorContent);

                // A 403 becomes a localized message the user can see; any other failure status,
                // such as 500, becomes a generic exception naming the status.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new UserFriendlyException(L["UploadTokenRefused"]);
                }

                throw new AbpException($"Failed to get upload token: {response.StatusCode}");
            }

            // ReadFromJsonAsync yields null when the body is the JSON literal null.
            var uploadTokenResponse = await response.Content.ReadFromJsonAsync<DicomAuthCreateUploadTokenResponse>();
            if (uploadTokenResponse == null)
            {
                throw new AbpException("Invalid response from DicomAuth");
            }

            return new GetUploadUrlResponse
            {
                Token = uploadTokenResponse.Token,
                UploadUrl = uploadTokenResponse.UploadUrl,
                ExpiresAt = uploadTokenResponse.ExpiresAt
            };
        }
        catch (HttpRequestException ex)
        {
            Logger.LogError(ex, "HTTP error when calling DicomAuth");
            throw new AbpException("Failed to communicate with DicomAuth service", ex);
        }
    }
}

/// <summary>
/// This is the body of the token request, serialized with the kebab-case key study-instance-uid.
/// </summary>
internal class DicomAuthCreateUploadTokenRequest
{
    [JsonPropertyName("study-instance-uid")]
    public string? StudyInstanceUid { get; set; }
}

/// <summary>
/// Absent string fields stay empty rather than null, and an absent expires-at stays
/// DateTime.MinValue.
/// </summary>
internal class DicomAuthCreateUploadTokenResponse
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("upload-url")]
    public string UploadUrl { get; set; } = string.Empty;

    [JsonPropertyName("expires-at")]
    public DateTime ExpiresAt { get; set; }
}
