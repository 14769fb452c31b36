/*
 * Gets a viewer token for one or more studies by forwarding the request to an external DicomAuth
 * HTTP service. GetViewTokenAsync filters the requested studies and checks viewer permissions. It
 * reads the service base URL and basic-auth credentials from settings, then sends both these
 * credentials and the current user's access token and identity headers on one HttpClient. It posts
 * the studies as JSON to "/tokens/view" and copies the token and expiry into the application
 * response. The internal classes at the end define the JSON sent and received, with hyphenated
 * property names.
 */
using System;
using System.Collections.Generic;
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
using Volo.Abp.Authorization;
using Volo.Abp.Settings;

namespace Melteria.Pacs;

[Authorize("Pacs.study.Default")]
public class ViewTokenService : ApplicationService, IViewTokenService
{
  private readonly IHttpClientFactory _httpClientFactory;
  private readonly IUserAccessTokenProvider _userAccessTokenProvider;
  private readonly ISettingProvider _settingProvider;

  public ViewTokenService(
    IHttpClientFactory httpClientFactory,
    IUserAccessTokenProvider userAccessTokenProvider,
    ISettingProvider settingProvider)
  {
    _httpClientFactory = httpClientFactory;
    _userAccessTokenProvider = userAccessTokenProvider;
    _settingProvider = settingProvider;
  }

  public async Task<GetViewTokenResponse> GetViewTokenAsync(GetViewTokenRequest request)
  {
    // A null Studies list counts as empty, and entries without a DicomUid are dropped, so a
    // request whose studies all lack UIDs fails the check below.
    var studies = (request.Studies ?? new List<ViewTokenStudy>())
      .Where(s => !string.IsNullOrEmpty(s.DicomUid)).ToList();

    if (studies.Count == 0)
    {
      throw new AbpException("At least one study with a StudyInstanceUID is required to get a view token");
    }

    // The class-level policy only requires the study default permission; here either viewer
    // permission is enough.
    if (!await AuthorizationService.IsGrantedAnyAsync("Pacs.study.WebViewer", "Pacs.study.AdvancedViewer"))
    {
      throw new AbpAuthorizationException("A viewer permission is required to get a view token");
    }

    // Trailing slashes are trimmed so that appending "/tokens/view" never yields a double slash.
    var dicomAuthUrl = (await _settingProvider.GetOrNullAsync("Pacs.DicomAuthBaseUrl"))?.TrimEnd('/');
    if (string.IsNullOrEmpty(dicomAuthUrl))
    {
      throw new AbpException("DicomAuth BaseUrl is not configured in tenant settings");
    }
    // Username and password, like the base URL, come only from the tenant settings; a missing one
    // is an error.
    var basicAuthUsername = await _settingProvider.GetOrNullAsync("Pacs.DicomAuthUsername") ?? throw new AbpException("DicomAuth Username is not configured in tenant settings");
    var basicAuthPassword = await _settingProvider.GetOrNullAsync("Pacs.DicomAuthPassword") ?? throw new AbpException("DicomAuth Password is not configured in tenant settings");

    var httpClient = _httpClientFactory.CreateClient();
    // The Basic credential is "username:password" encoded as ASCII and then Base64.
    var basicAuth = Convert.ToBase64String(
      Encoding.ASCII.GetBytes($"{basicAuthUsername}:{basicAuthPassword}")
    );
    httpClient.DefaultRequestHeaders.Authorization =
      new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basicAuth);

    // The user's own token travels in the separate X-User-Authorization header, because the
    // standard Authorization header already holds the service credentials.
    var authorizationHeaderValue = await _userAccessTokenProvider
      .GetAuthorizationHeaderValueAsync(UserAccessTokenPurpose.DicomAuth);
    if (string.IsNullOrEmpty(authorizationHeaderValue))
    {
      Logger.LogWarning("No Authorization header found when requesting view token");
      throw new AbpException("Authentication required to get view token");
    }

    httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
      "X-User-Authorization", authorizationHeaderValue);

    // A missing user or tenant id reaches AddHeaderIfNotEmpty as null.
    httpClient.AddHeaderIfNotEmpty("X-User-Id", CurrentUser.Id?.ToString());
    httpClient.AddHeaderIfNotEmpty("X-User-Name", CurrentUser.UserName);
    httpClient.AddHeaderIfNotEmpty("X-Tenant-Id", CurrentTenant.Id?.ToString());

    // DicomUid cannot be null here because of the filter above; an empty engine id is sent as null
    // rather than as an empty string.
    var createTokenRequest = new DicomAuthCreateViewTokenRequest
    {
      Studies = studies.Select(s => new DicomAuthViewStudy
      {
        DicomUid = s.DicomUid!,
        DicomEngineId = string.IsNullOrEmpty(s.DicomEngineId) ? null : s.DicomEngineId
      }).ToList()
    };

    // Only HttpRequestException is wrapped here; the AbpExceptions thrown inside for a failed
    // status or an empty body pass through unchanged.
    try
    {
      var response = await httpClient.PostAsJsonAsync($"{dicomAuthUrl}/tokens/view", createTokenRequest);

      if (!response.IsSuccessStatusCode)
      {
        // The response body is only logged, and the exception message carries just the status
        // code.
        var error = await response.Content.ReadAsStringAsync();
        Logger.LogWarning(
          "Failed to get view token from DicomAuth: {StatusCode} - {Error}",
          response.StatusCode,
          error
        );
        throw new AbpException($"Failed to get view token: {response.StatusCode}");
      }

      var token = await response.Content.ReadFromJsonAsync<DicomAuthCreateViewTokenResponse>();

      // A JSON body of null deserializes to a null token.
      if (token == null)
      {
        throw new AbpException("Invalid response from DicomAuth");
      }

      return new GetViewTokenResponse
      {
        Token = token.Token,
        ExpiresAt = token.ExpiresAt
      };
    }
    catch (HttpRequestException ex)
    {
      Logger.LogError(ex, "HTTP error when calling DicomAuth for view token");
      throw new AbpException("Failed to communicate with DicomAuth service", ex);
    }
  }
}

internal class DicomAuthCreateViewTokenRequest
{
  [JsonPropertyName("studies")]
  public List<DicomAuthViewStudy> Studies { get; set; } = new();
}

internal class DicomAuthViewStudy
{
  [JsonPropertyName("dicom-uid")]
  public string DicomUid { get; set; } = string.Empty;

  [JsonPropertyName("orthanc-id")]
  public string? DicomEngineId { get; set; }
}

internal class DicomAuthCreateViewTokenResponse
{
  [JsonPropertyName("token")]
  public string Token { get; set; } = string.Empty;

  /// <summary>
  /// If "expires-at" is absent, ExpiresAt keeps the default DateTime value.
  /// </summary>
  [JsonPropertyName("expires-at")]
  public DateTime ExpiresAt { get; set; }
}
