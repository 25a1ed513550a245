using System.IO;
using System.Text.Json;
using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>
/// Lokale KI-Suite: llama.cpp (Textkorrektur) + whisper.cpp (Transkription) mit
/// OpenAI-kompatiblen HTTP-Endpunkten auf festen loopback-Ports.
/// </summary>
public static class LocalAi
{
    /// <summary>Preset-Key der lokalen Suite, ausgewertet von <see cref="RoleOf"/>.</summary>
    public const string PresetId = "local";

    #region Constants

    /// <summary>Text-Korrektur (llama.cpp, OpenAI-kompatibel).</summary>
    public const int TextPort = 47810;

    /// <summary>Sprache-zu-Text (whisper.cpp, OpenAI-kompatibel).</summary>
    public const int TranscriptionPort = 47811;

    /// <summary>Basis-URL des Textkorrektur-Endpunktes.</summary>
    public static string TextBaseUrl => $"http://127.0.0.1:{TextPort}/v1";

    /// <summary>Basis-URL des Transkriptions-Endpunktes.</summary>
    public static string TranscriptionBaseUrl => $"http://127.0.0.1:{TranscriptionPort}/v1";

    /// <summary>Standard-Port der jeweiligen Rolle.</summary>
    public static int PortOf(LocalAiRole role) => role == LocalAiRole.Text ? TextPort : TranscriptionPort;

    #endregion

    #region Settings

    /// <summary>
    /// Richtet die lokale Suite als Standard für Transkription und Textkorrektur ein, sofern Modelle
    /// beider Rollen sowie die passenden Server installiert sind. Gibt <c>true</c>, wenn übernommen wurde.
    /// </summary>
    public static bool ApplyAsDefault(AppSettings settings, LocalAiLayout layout, double vramGb)
    {
        var sttModels = layout.Models(LocalAiRole.Transcription);
        var textModels = layout.Models(LocalAiRole.Text);
        // Requires at least one model per role, the llama server and either whisper build.
        // Otherwise the settings stay unchanged.
        if (sttModels.Count == 0 || textModels.Count == 0
            || !File.Exists(layout.LlamaServer)
            || (!File.Exists(layout.WhisperCpuServer) && !File.Exists(layout.WhisperCudaServer)))
        {
            return false;
        }

        // Walks the preferences in order, skips those needing more memory than vramGb, and takes
        // the first installed file containing the match (files are A–Z). With vramGb 10,
        // gemma-4-12b is skipped. A Qwen3.5-9B file is picked if present, else Qwen3.5-4B, whose 0
        // GB minimum always applies. With no match, the smallest file on disk wins.
        var textModel = TextModelPreference
            .Where(p => p.MinVramGb <= vramGb)
            .Select(p => textModels.FirstOrDefault(f => f.Contains(p.Match, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(f => f is not null)
            ?? textModels.OrderBy(f => new FileInfo(Path.Combine(layout.ModelsDir, f)).Length).First();
        // A file with "turbo" in its name wins. Otherwise the alphabetically first is used.
        var sttModel = sttModels.FirstOrDefault(f => f.Contains("turbo", StringComparison.OrdinalIgnoreCase))
            ?? sttModels[0];

        // Both endpoints get the preset, so RoleOf recognizes them.
        settings.Stt.ProviderPreset = settings.Llm.ProviderPreset = PresetId;
        settings.Stt.BaseUrl = TranscriptionBaseUrl;
        settings.Llm.BaseUrl = TextBaseUrl;
        settings.Stt.TransportMode = SttTransportMode.Standard;
        settings.Stt.ModelName = sttModel;
        settings.Llm.ModelName = textModel;
        // The local servers get an empty API key.
        settings.Stt.ApiKey = settings.Llm.ApiKey = string.Empty;
        settings.Llm.Temperature = null;
        return true;
    }

    /// <summary>Erkennt die lokale Rolle einer Endpunktkonfiguration (nur loopback-Ports 47810/47811).</summary>
    public static LocalAiRole? RoleOf(ApiEndpointConfig config)
    {
        if (!string.Equals(config.ProviderPreset, PresetId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Null, blank or relative URLs and non-loopback hosts yield no role.
        if (!Uri.TryCreate(config.BaseUrl?.Trim(), UriKind.Absolute, out var uri) || !uri.IsLoopback)
        {
            return null;
        }
        // A URL without an explicit port reports the scheme default (80 for http), which matches
        // neither role.
        return uri.Port switch
        {
            TextPort => LocalAiRole.Text,
            TranscriptionPort => LocalAiRole.Transcription,
            _ => null,
        };
    }

    /// <summary>(Match, VRAM-Mindestbedarf in GB): beste nutzbare Textkorrektur, Reihenfolge = Präferenz.</summary>
    private static readonly (string Match, double MinVramGb)[] TextModelPreference =
    [
        ("gemma-4-12b", 11),
        ("Qwen3.5-9B", 8),
        ("Qwen3.5-4B", 0),
    ];

    #endregion
}
