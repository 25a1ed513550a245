using System.Text.RegularExpressions;

namespace SpeakLord.Infrastructure;

/// <summary>
/// API keys never reach logs or error texts in full. Known key prefixes and
/// query parameters are recognized regardless of surrounding noise from exception texts.
/// </summary>
public static partial class SecretRedactor
{
    public const string Placeholder = "[Schlüssel ausgeblendet]";

    public static string Redact(string text)
    {
        // Null becomes an empty string; empty text is returned unchanged.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        text = KeyPattern().Replace(text, Placeholder);
        text = BearerPattern().Replace(text, $"Bearer {Placeholder}");
        // The parameter name and "=" stay, so "?key=abc&x=1" becomes "?key=[Schlüssel
        // ausgeblendet]&x=1" and the rest of the URL stays readable.
        return QueryKeyPattern().Replace(text, m => m.Groups["name"].Value + Placeholder);
    }

    // OpenAI, OpenRouter, Groq, Grok and Gemini keys all live in this character set.
    [GeneratedRegex(@"\b(?:sk-[A-Za-z0-9_\-\*\.]{8,}|AIza[0-9A-Za-z_\-]{20,}|gsk_[A-Za-z0-9]{16,}|xai-[A-Za-z0-9]{16,})",
        RegexOptions.CultureInvariant)]
    private static partial Regex KeyPattern();

    [GeneratedRegex(@"(?i)\bbearer\s+[A-Za-z0-9._\-~+/=\*]{8,}", RegexOptions.CultureInvariant)]
    private static partial Regex BearerPattern();

    [GeneratedRegex(@"(?<name>[?&](?:key|api[_-]?key|token|access_token|auth)=)[^&\s""']+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QueryKeyPattern();
}
