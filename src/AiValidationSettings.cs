using Volo.Abp.Settings;

namespace Melteria.Pacs
{
    /// <summary>
    /// Resolves the AI validation settings with fallback to the legacy single key
    /// <c>Ai.AssignReportAfterValidationToOwner</c> when the new keys are not yet configured.
    /// </summary>
    public static class AiValidationSettings
    {
        /// <summary>
        /// Reads the new key first; if it is missing or not "true"/"false", the legacy key decides,
        /// and a missing legacy key means false.
        /// </summary>
        public static Task<bool> SuspendReportIfNotValidAsync(this ISettingProvider settingProvider)
            => ResolveAsync(settingProvider, "Ai.SuspendReportIfNotValid");

        public static Task<bool> AssignToActionMakerAsync(this ISettingProvider settingProvider)
            => ResolveAsync(settingProvider, "Ai.AssignToActionMaker");

        private static async Task<bool> ResolveAsync(ISettingProvider settingProvider, string key)
        {
            var value = await settingProvider.GetOrNullAsync(key).ConfigureAwait(false);
            if (bool.TryParse(value, out var parsed))
            {
                return parsed;
            }

            var legacy = await settingProvider.GetOrNullAsync("Ai.AssignReportAfterValidationToOwner").ConfigureAwait(false);
            // Only a parseable "true" enables the setting; anything else falls back to false.
            return bool.TryParse(legacy, out var legacyParsed) && legacyParsed;
        }
    }
}
