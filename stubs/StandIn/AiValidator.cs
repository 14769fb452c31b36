// Stand-in for the AI report validator (not had here): grades the report text it is sent against the study's details.
// A report without an impression is invalid; a report that reads normal on a study whose AI findings are abnormal carries
// a discrepancy advisory.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StandIn;

public static class AiValidator
{
    private static readonly Regex Impression = new(@"\b(impression|conclusion)\b", RegexOptions.IgnoreCase);
    private static readonly Regex ReadsNormal = new(@"\bno (acute )?abnormalit|\bunremarkable\b|\bnormal (study|exam\w*|chest)\b", RegexOptions.IgnoreCase);

    public static void Map(WebApplication app)
    {
        app.MapPost("/validate", (JsonElement body) =>
        {
            var text = body.GetProperty("reportText").GetString() ?? string.Empty;
            var aiFindings = Property(body.GetProperty("studyContext"), "AiFindings");
            var discrepancy = aiFindings.StartsWith("Abnormal", StringComparison.OrdinalIgnoreCase) && ReadsNormal.IsMatch(text);
            var valid = Impression.IsMatch(text);
            return Results.Json(new
            {
                isValid = valid,
                reason = valid ? string.Empty : "The report has no impression.",
                aiFindingsAdvisory = new { discrepancy, message = discrepancy ? $"The AI reads \"{aiFindings}\"; the report reads normal." : string.Empty }
            });
        });
    }

    private static string Property(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.String } property
            ? property.Value.GetString()!
            : string.Empty;
}
