using System.Text.RegularExpressions;

namespace Melteria.Pacs
{
    /// <summary>
    /// Normalizes free-text DICOM body-part values (DICOM <c>Body Part Examined</c>) into
    /// canonical body regions.
    /// </summary>
    public static class BodyRegionResolver
    {
        /// <summary>
        /// Tokens are matched as substrings on the alphanumeric-normalized input (letters and
        /// digits only, uppercase). Order matters: compound regions (<c>ABDOMENPELVIS</c>) come
        /// before the tokens they contain, because the first match wins.
        /// </summary>
        private static readonly (string Token, string Region)[] Synonyms =
        {
            // Compound abdomen/pelvis aliases first.
            ("ABDOMENPELVIS", "ABDOMEN"),
            ("ABDOMOPELVIC", "ABDOMEN"),

            // Abdomen
            ("ABDOMEN", "ABDOMEN"),
            ("ABDO", "ABDOMEN"),

            // Pelvis
            ("PELVIS", "PELVIS"),
            ("PELVIC", "PELVIS"),

            // Chest
            ("CHEST", "CHEST"),
            ("THORAX", "CHEST"),
            ("LUNG", "CHEST"),

            // Head
            ("BRAIN", "HEAD"),
            ("HEAD", "HEAD"),
            ("SKULL", "HEAD"),
            ("SINUS", "HEAD"),
            ("SELLA", "HEAD"),
            ("ORBIT", "HEAD"),
            ("FACE", "HEAD"),

            // Neck
            ("NECK", "NECK"),

            // Spine (regional tokens — in DICOM these are free text like "C-Spine")
            ("CSPINE", "SPINE"),
            ("TSPINE", "SPINE"),
            ("LSPINE", "SPINE"),
            ("CERVICAL", "SPINE"),
            ("THORACIC", "SPINE"),
            ("LUMBAR", "SPINE"),
            ("DORSAL", "SPINE"),
            ("SPINE", "SPINE"),

            // Shoulder / limbs
            ("SHOULDER", "SHOULDER"),
            ("CLAVICLE", "SHOULDER"),
            ("ELBOW", "ELBOW"),
            ("WRIST", "WRIST"),
            ("HAND", "HAND"),
            ("FINGER", "HAND"),
            ("HIP", "HIP"),
            ("FEMUR", "FEMUR"),
            ("KNEE", "KNEE"),
            ("TIBIA", "LEG"),
            ("FIBULA", "LEG"),
            ("LEG", "LEG"),
            ("ANKLE", "ANKLE"),
            ("FOOT", "FOOT"),
            ("TOE", "FOOT"),
            ("EXTREMITY", "EXTREMITY"),
            ("LIMB", "EXTREMITY"),

            // Breast
            ("BREAST", "BREAST"),

            // Organ-level tokens that map onto a body region
            ("KIDNEY", "ABDOMEN"),
            ("RENAL", "ABDOMEN"),
            ("LIVER", "ABDOMEN"),
            ("URINARY", "ABDOMEN"),
            ("PROSTATE", "PELVIS"),
            ("HEART", "CHEST"),
            ("CARDIAC", "CHEST"),

            // Other broad tokens
            ("WHOLEBODY", "WHOLEBODY"),
            ("WHOLESPINE", "SPINE"),
        };

        /// <summary>
        /// Specific limb regions that make the generic <c>EXTREMITY</c> region redundant.
        /// </summary>
        private static readonly HashSet<string> ExtremityParts = new HashSet<string>
        {
            "SHOULDER", "ELBOW", "WRIST", "HAND",
            "HIP", "FEMUR", "KNEE",
            "LEG", "ANKLE", "FOOT",
        };

        /// <summary>
        /// Resolves a DICOM body-part value to a canonical region (e.g. "C-SPINE" → "SPINE"),
        /// falling back to the series description. Returns null when neither value can be classified.
        /// </summary>
        public static string Resolve(string bodyPartExamined, string seriesDescription = null)
        {
            // Fallback path: BodyPartExamined → SeriesDescription.
            return Match(bodyPartExamined) ?? Match(seriesDescription);
        }

        /// <summary>
        /// Returns null for null, blank or punctuation-only input, e.g. "--" normalizes to an empty
        /// string.
        /// </summary>
        private static string? Match(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // Strip non-alphanumeric characters and uppercase.
            var normalized = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (normalized.Length == 0) return null;

            // First match in table order wins, so "ABDOMENPELVIS" maps to ABDOMEN before PELVIS is
            // tried, and a broad token can hide a later specific one.
            foreach (var (token, region) in Synonyms)
            {
                // Substring match: "LEG" also matches any longer word containing it, so table
                // order decides ambiguous input.
                if (normalized.Contains(token))
                {
                    return region;
                }
            }

            return null;
        }

        /// <summary>
        /// Produces the ordered, de-duplicated list of canonical body regions present in a study's
        /// series. Series with a positive <c>ImagesCount</c> below <paramref name="minImagesPerSeries"/>
        /// are skipped.
        /// </summary>
        public static IReadOnlyList<string> CanonicalRegions(
            IEnumerable<(string BodyPartExamined, string SeriesDescription, long ImagesCount)> series,
            int minImagesPerSeries = 3)
        {
            var canonical = new List<string>();

            foreach (var entry in series)
            {
                // Zero images means an unknown count, so such series are kept; with the default 3,
                // series of 1 or 2 images are skipped.
                if (entry.ImagesCount > 0 && entry.ImagesCount < minImagesPerSeries)
                {
                    // Skip short series such as markers and scout images.
                    continue;
                }

                var region = Resolve(entry.BodyPartExamined, entry.SeriesDescription);
                if (region is null) continue;
                // Keeps first-seen order while dropping repeats, e.g. CHEST, ABDOMEN, CHEST yields
                // CHEST, ABDOMEN.
                if (canonical.Contains(region)) continue;
                canonical.Add(region);
            }

            // Generic EXTREMITY is a fallback for descriptions that name a limb without the specific
            // bone. If a specific limb region is also present, drop the generic one.
            if (canonical.Contains("EXTREMITY"))
            {
                // E.g. EXTREMITY and KNEE yields only KNEE; EXTREMITY alone is kept.
                if (canonical.Any(r => ExtremityParts.Contains(r)))
                {
                    canonical.Remove("EXTREMITY");
                }
            }

            return canonical;
        }
    }
}
