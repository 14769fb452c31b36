using System.Text.Json;
using System.Text.RegularExpressions;
using Melteria.Pacs.Localization;

namespace Melteria.Pacs.AiValidation;

/// <summary>Whether a report still holds the banner put above a copied prior report (<c>Reporting:PriorReportCopyBanner</c>, in any language).</summary>
public static class SeededReportBanner
{
    private static readonly Lazy<string[]> Banners = new(() => typeof(PacsResource).Assembly.GetManifestResourceNames()
        .Where(name => name.Contains(".Localization.Pacs.") && name.EndsWith(".json"))
        .Select(name =>
        {
            using var stream = typeof(PacsResource).Assembly.GetManifestResourceStream(name)!;
            return JsonDocument.Parse(stream).RootElement.GetProperty("texts").GetProperty("Reporting:PriorReportCopyBanner").GetString()!;
        })
        .ToArray());

    public static bool IsPresent(string reportText) => Banners.Value.Any(banner => reportText.Contains(banner, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Whether a report compares the study with an earlier one.</summary>
public static class ComparisonMention
{
    private static readonly Regex Mention = new(@"\bcompar\w*|\b(prior|previous|earlier|old) (study|studies|exam\w*|imaging)\b|مقارن", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsPresent(string reportText) => Mention.IsMatch(reportText);
}
