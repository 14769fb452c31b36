/*
 * Obtains a short-lived download token and URL for a study from a separate DicomAuth service. Two
 * permission-guarded entry points differ only in the type string ("archive" or "media") they hand
 * to one shared helper. The helper reads the service URL and Basic credentials from settings and
 * forwards the caller's authorization value with user and tenant headers. It then posts a JSON
 * request and maps the JSON reply into the public response. Missing settings, no user
 * authorization value, a non-success status, a null body or an HTTP transport error all end in an
 * AbpException.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Melteria.Pacs.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Services;

using Volo.Abp.Settings;

namespace Melteria.Pacs;

/// <summary>
/// Implementation of DownloadTokenService that communicates with DicomAuth
/// </summary>
[Authorize]
public class DownloadTokenService : ApplicationService, IDownloadTokenService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUserAccessTokenProvider _userAccessTokenProvider;
    private readonly ISettingProvider _settingProvider;

    public DownloadTokenService(
        IHttpClientFactory httpClientFactory,
        IUserAccessTokenProvider userAccessTokenProvider,
        ISettingProvider settingProvider)
    {
        _httpClientFactory = httpClientFactory;
        _userAccessTokenProvider = userAccessTokenProvider;
        _settingProvider = settingProvider;
    }

    /// <summary>
    /// Gets a download URL for an archive (ZIP) of the study
    /// </summary>
    [Authorize("Pacs.study.DownloadStudy")]
    public async Task<GetDownloadUrlResponse> GetArchiveUrlAsync(GetDownloadUrlRequest request)
    {
        return await GetDownloadUrlInternalAsync(request, "archive").ConfigureAwait(false);
    }

    /// <summary>
    /// Gets a download URL for DICOM media
    /// </summary>
    [Authorize("Pacs.study.DownloadDicomDir")]
    public async Task<GetDownloadUrlResponse> GetMediaUrlAsync(GetDownloadUrlRequest request)
    {
        return await GetDownloadUrlInternalAsync(request, "media").ConfigureAwait(false);
    }

    private async Task<GetDownloadUrlResponse> GetDownloadUrlInternalAsync(GetDownloadUrlRequest request, string downloadType)
    {
        // Trailing slashes are stripped so appending "/tokens/download" never produces a doubled
        // slash; a null or empty setting stops here before any HTTP call.
        var dicomAuthUrl = (await _settingProvider.GetOrNullAsync("Pacs.DicomAuthBaseUrl").ConfigureAwait(false))?.TrimEnd('/');
        if (string.IsNullOrEmpty(dicomAuthUrl))
            throw new AbpException("DicomAuth BaseUrl is not configured in tenant settings");

        // For username and password only a null setting is rejected; the URL check above also
        // rejects empty.
        var basicAuthUsername = await _settingProvider.GetOrNullAsync("Pacs.DicomAuthUsername").ConfigureAwait(false) ?? throw new AbpException("DicomAuth Username is not configured in tenant settings");
        var basicAuthPassword = await _settingProvider.GetOrNullAsync("Pacs.DicomAuthPassword").ConfigureAwait(false) ?? throw new AbpException("DicomAuth Password is not configured in tenant settings");

        // Use HttpClientFactory to create HttpClient with Basic Authentication
        var httpClient = _httpClientFactory.CreateClient();
        // The Basic scheme value is base64 of "username:password" in ASCII; for user "a" and
        // password "b" it is the base64 of the three bytes "a:b".
        var basicAuthCredential = Convert.ToBase64String(Encoding.ASCII.GetBytes(basicAuthUsername + ":" + basicAuthPassword));
        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basicAuthCredential);

        // Get authenticated user's Authorization header to forward to DicomAuth
        var authHeaderValue = await _userAccessTokenProvider.GetAuthorizationHeaderValueAsync(UserAccessTokenPurpose.DicomAuth).ConfigureAwait(false);
        // The user's authorization value is required: without it nothing is sent, and the user and
        // tenant headers are only ever added alongside it.
        if (!string.IsNullOrEmpty(authHeaderValue))
        {
            // TryAddWithoutValidation passes the whole value through unparsed, since it is a
            // complete header value rather than a single token.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-User-Authorization", authHeaderValue);
            // The ids are nullable, so ?.ToString() gives null when no user or tenant is set, and
            // that null goes to AddHeaderIfNotEmpty rather than straight into the headers.
            httpClient.AddHeaderIfNotEmpty("X-User-Id", CurrentUser.Id?.ToString());
            httpClient.AddHeaderIfNotEmpty("X-User-Name", CurrentUser.UserName);
            httpClient.AddHeaderIfNotEmpty("X-Tenant-Id", CurrentTenant.Id?.ToString());
        }
        else
        {
            Logger.LogWarning("No Authorization header found when requesting download token");
            throw new AbpException("Authentication required to get download URL");
        }

        // Only the engine id and filename come from the caller; the type is fixed by whichever
        // public method ran, so one download type cannot be requested under the other type's
        // permission.
        var tokenRequest = new DicomAuthCreateDownloadTokenRequest
        {
            DicomEngineId = request.DicomEngineId,
            Type = downloadType,
            Filename = request.Filename
        };

        try
        {
            // The unnamed client has no base address, so the absolute URL is built from the
            // trimmed setting.
            var response = await httpClient.PostAsJsonAsync($"{dicomAuthUrl}/tokens/download", tokenRequest).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // The error body is read only for the log; the thrown message carries just the
                // status code.
                var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.LogWarning("Failed to get download token from DicomAuth: {StatusCode} - {Error}",
                    response.StatusCode, error);
                throw new AbpException($"Failed to get download token: {response.StatusCode}");
            }

            var result = await response.Content.ReadFromJsonAsync<DicomAuthCreateDownloadTokenResponse>().ConfigureAwait(false);
            // A literal JSON null body deserializes to null and is rejected here.
            if (result == null)
            {
                throw new AbpException("Invalid response from DicomAuth");
            }

            return new GetDownloadUrlResponse
            {
                Token = result.Token,
                DownloadUrl = result.DownloadUrl,
                ExpiresAt = result.ExpiresAt
            };
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is wrapped; the AbpExceptions thrown above for a bad
            // status or null body, and JSON parse errors, propagate unchanged.
            Logger.LogError(ex, "HTTP error when calling DicomAuth for download token");
            throw new AbpException("Failed to communicate with DicomAuth service", ex);
        }
    }
}

/// <summary>
/// Request DTO for DicomAuth create download token endpoint
/// </summary>
internal class DicomAuthCreateDownloadTokenRequest
{
    /// <summary>
    /// Property names are hyphenated to match the endpoint's JSON; the engine id travels under the
    /// key "orthanc-id".
    /// </summary>
    [JsonPropertyName("orthanc-id")]
    public string DicomEngineId { get; set; } = string.Empty;

    /// <summary>
    /// The "archive" default is always overwritten by the helper with the chosen type.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "archive";

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }
}

/// <summary>
/// Response DTO from DicomAuth create download token endpoint
/// </summary>
internal class DicomAuthCreateDownloadTokenResponse
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("download-url")]
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// If "expires-at" is absent, ExpiresAt stays at default(DateTime).
    /// </summary>
    [JsonPropertyName("expires-at")]
    public DateTime ExpiresAt { get; set; }
}
