using System.Collections.Generic;

namespace SpeakLord.Models;

/// <summary>
/// Einer der bekannten KI-Anbieter.
/// </summary>
/// <param name="SttBaseUrl">
/// Eigener Grundweg für Transkriptionsanfragen desselben Anbieters. Ohne Angabe
/// gilt der gemeinsame Grundweg.
/// </param>
public sealed record ProviderPreset(
    string Id,
    string DisplayName,
    string BaseUrl,
    bool SupportsStt,
    SttTransportMode DefaultSttTransport,
    IReadOnlyList<string> SttModels,
    IReadOnlyList<string> LlmModels,
    string Hint = "",
    string? SttBaseUrl = null)
{
    /// <summary>Grundweg für den Anfragetyp.</summary>
    public string BaseUrlFor(bool stt) => stt ? SttBaseUrl ?? BaseUrl : BaseUrl;

    /// <summary>Seite des Anbieters, auf der der Schlüssel angelegt wird.</summary>
    public string? KeyPage => Id switch
    {
        "openai" => "https://platform.openai.com/api-keys",
        "gemini" => "https://aistudio.google.com/apikey",
        "anthropic" => "https://console.anthropic.com/settings/keys",
        "groq" => "https://console.groq.com/keys",
        "openrouter" => "https://openrouter.ai/keys",
        _ => null,
    };

    /// <summary>
    /// Lists that show presets without a template display DisplayName, because WPF falls back to
    /// ToString for items.
    /// </summary>
    public override string ToString() => DisplayName;
}
