/*
 * Posts a report's text and its study context to the validator's /validate endpoint and reads back
 * its verdict. The base URL is read once, at construction, and a blank one turns validation off.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Melteria.Pacs.AiValidation;

/// <summary>The typed HttpClient of the AI report validator, at <c>AiValidation:BaseUrl</c>.</summary>
public class AiReportValidatorClient
{
    private readonly HttpClient _httpClient;
    private readonly string? _baseUrl;

    public AiReportValidatorClient(HttpClient httpClient, IConfiguration configuration)
    {
        _httpClient = httpClient;
        _baseUrl = configuration["AiValidation:BaseUrl"];
    }

    /// <summary>The validator's verdict on the report; null when no validator is configured.</summary>
    public async Task<AiValidationResult?> ValidateAsync(string reportText, string studyContextJson)
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
        {
            return null;
        }

        var response = await _httpClient.PostAsJsonAsync($"{_baseUrl.TrimEnd('/')}/validate",
            new { reportText, studyContext = JsonDocument.Parse(studyContextJson).RootElement }).ConfigureAwait(false);
        // A failing status throws, so callers can tell a failed call from the null of an
        // unconfigured validator.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AiValidationResult>().ConfigureAwait(false);
    }
}
