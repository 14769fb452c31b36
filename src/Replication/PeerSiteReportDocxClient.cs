using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Melteria.Pacs.Replication;

/// <summary>
/// HTTP client used by the DICOM category's report-docx resolution to call the peer site's
/// internal endpoint when the local DB has no report for a study (unlocked edit flow — the
/// source of truth is on the source site).
/// </summary>
public class PeerSiteReportDocxClient
{
    private readonly HttpClient _httpClient;
    private readonly PeerSiteOptions _options;
    private readonly ILogger<PeerSiteReportDocxClient> _logger;

    public PeerSiteReportDocxClient(
        HttpClient httpClient,
        IOptions<PeerSiteOptions> options,
        ILogger<PeerSiteReportDocxClient> logger)
    {
        _httpClient = httpClient;
        _options = options.Value;
        _logger = logger;
        // Setting the timeout here makes the injected HttpClient use the configured timeout for
        // every peer request.
        _httpClient.Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);
    }

    /// <summary>
    /// Fetches the report DOCX from the peer site.</summary>
    /// <returns>The stream if found; <c>null</c> if the peer returned 404 or is not configured.</returns>
    /// <exception cref="HttpRequestException">On peer error (5xx).</exception>
    public async Task<Stream?> TryFetchAsync(string studyIdentifier, string patientIdentifier, CancellationToken ct)
    {
        // A site without peer configuration behaves as if the peer has no report, so callers get
        // null instead of an error.
        if (!_options.IsConfigured)
        {
            return null;
        }

        // BaseUrl is joined as given, so a trailing slash in it yields a double slash in the path.
        // Both identifiers are escaped so that a '/' inside one cannot add a path segment.
        var url = $"{_options.BaseUrl}/api/internal/pacs/report-docx" +
                  $"/{Uri.EscapeDataString(studyIdentifier)}/{Uri.EscapeDataString(patientIdentifier)}";

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-Internal-Api-Key", _options.ApiKey);

        // ResponseHeadersRead lets the body stream directly to the caller. A successful response is
        // not disposed here because the returned stream depends on it; any other is disposed at once.
        var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) response.Dispose();

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        if ((int)response.StatusCode >= 500)
        {
            _logger.LogError("Peer site returned {StatusCode} fetching report for study {StudyIdentifier}",
                response.StatusCode, studyIdentifier);
            throw new HttpRequestException($"Peer site returned {response.StatusCode}");
        }

        // Any other non-success status, such as 401 or 403, surfaces here as an
        // HttpRequestException.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
    }
}
