using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Melteria.Pacs;

/// <summary>
/// Normalizes DICOM "Patient's Age" (AS, tag 0010,1010) values.
///
/// Surrounding whitespace and leading zeros are removed and the unit letter is
/// upper-cased, for example "007y" becomes "7Y" and " 00007Y " becomes "7Y".
///
/// Empty / whitespace input returns "" — the caller decides whether the field is mandatory.
/// Non-matching input (unparseable) is returned trimmed but otherwise unchanged.
/// </summary>
public static class DicomAgeHelper
{
    /// <summary>
    /// Group 1 keeps the digits without leading zeros, but an all-zero value keeps its last zero:
    /// "000Y" gives "0Y". Group 2 is an optional single unit letter.
    /// </summary>
    private static readonly Regex AgePattern = new(
        @"^\s*0*(\d+)\s*([A-Za-z]?)\s*$",
        RegexOptions.Compiled);

    public static string NormalizeAge(string? age)
    {
        if (string.IsNullOrWhiteSpace(age))
        {
            return string.Empty;
        }

        var match = AgePattern.Match(age);
        // Input such as "7 years" fails the pattern and is only trimmed.
        if (!match.Success)
        {
            // Unrecognised shape — pass through unchanged.
            return age.Trim();
        }

        var digits = match.Groups[1].Value;
        var unit = match.Groups[2].Value.ToUpperInvariant();
        return digits + unit;
    }

    /// <summary>
    /// Computes a DICOM-style age string (3 digits + 'Y' unit) from a DICOM "Patient's Birth Date"
    /// (yyyyMMdd) and the study date used as the reference point. When the study date is not set,
    /// the current UTC date is used instead.
    ///
    /// Returns an empty string when the birth date is missing, unparseable, or in the future
    /// relative to the reference date, so callers can treat "no derivable age" uniformly.
    /// </summary>
    public static string AgeFromBirthDate(string? birthDate, DateTime studyDate)
    {
        if (string.IsNullOrWhiteSpace(birthDate))
        {
            return string.Empty;
        }

        if (!DateTime.TryParseExact(birthDate.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedBirthDate))
        {
            return string.Empty;
        }

        // A default studyDate means "not set", so the reference falls back to today in UTC.
        var referenceDate = studyDate == default ? DateTime.UtcNow : studyDate;
        if (parsedBirthDate > referenceDate)
        {
            return string.Empty;
        }

        // Example: born 20000615 with the study on 20240610 gives 24 years, which drops to 23
        // because the birthday has not yet come, so the result is "023Y".
        var years = referenceDate.Year - parsedBirthDate.Year;
        // Subtract a year if the patient hasn't reached their birthday yet in the current year.
        if (parsedBirthDate.Date > referenceDate.Date.AddYears(-years))
        {
            years--;
        }

        if (years < 0)
        {
            return string.Empty;
        }

        // Always zero-padded to three digits; ages of 1000 years or more would have four.
        return years.ToString("000", CultureInfo.InvariantCulture) + "Y";
    }
}
