/*
 * Small string helpers that share no state: Slugify turns free text into an ASCII file-name
 * fragment, Truncate shortens text with an ellipsis, and FormatDuration renders a TimeSpan as
 * clock text.
 */
using System.Globalization;
using System.Text;

namespace SpeakLord.Infrastructure;

public static class TextUtil
{
    /// <summary>File-name slug: lowercase, umlauts transliterated,
    /// everything else collapsed to hyphens, at most 48 characters.</summary>
    public static string Slugify(string input)
    {
        // Null, empty and whitespace-only input all yield an empty string, never null.
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        var sb = new StringBuilder(input.Length + 8);
        var normalized = input.Trim().ToLowerInvariant();
        foreach (var ch in normalized)
        {
            switch (ch)
            {
                case 'ä': sb.Append("ae"); continue;
                case 'ö': sb.Append("oe"); continue;
                case 'ü': sb.Append("ue"); continue;
                case 'ß': sb.Append("ss"); continue;
            }
            if ((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9'))
            {
                sb.Append(ch);
                continue;
            }

            // Strip diacritics (é → e), collapse everything else to a hyphen.
            var decomposed = ch.ToString().Normalize(NormalizationForm.FormD);
            var @base = decomposed[0];
            var mark = decomposed.Length > 1
                && CharUnicodeInfo.GetUnicodeCategory(decomposed[1]) == UnicodeCategory.NonSpacingMark;
            // Only a Latin base letter followed by a combining mark survives, so 'é' becomes 'e'
            // while characters such as a space or '€' become a hyphen; no hyphen is ever added at
            // the start or twice in a row.
            if (@base is >= 'a' and <= 'z' && mark)
            {
                sb.Append(@base);
            }
            else if (sb.Length > 0 && sb[sb.Length - 1] != '-')
            {
                sb.Append('-');
            }
        }
        var slug = sb.ToString().Trim('-');
        // Cutting at 48 can leave a trailing hyphen, so the cut slug is trimmed again and may end
        // up shorter than 48 characters.
        return slug.Length <= 48 ? slug : slug[..48].Trim('-');
    }

    public static string Truncate(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // The ellipsis is appended after max characters, so a shortened result has max + 1
        // characters.
        return text.Length <= max ? text : text[..max] + "…";
    }

    /// <summary>
    /// Hours appear only from one hour on and are not wrapped at 24: 1 day 2 h 5 min 9 s gives
    /// 26:05:09, while 4 min 7 s gives 04:07.
    /// </summary>
    public static string FormatDuration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
                          : $"{t.Minutes:00}:{t.Seconds:00}";
}
