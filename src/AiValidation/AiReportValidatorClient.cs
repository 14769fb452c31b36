namespace Melteria.Pacs.AiValidation;

/// <summary>The typed HttpClient of the AI report validator.</summary>
public class AiReportValidatorClient
{
    private readonly HttpClient _httpClient;

    public AiReportValidatorClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }
}
