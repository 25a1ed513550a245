using System.Text.Json.Serialization;

namespace SpeakLord.Models;

/// <summary>Base for STT and LLM endpoint configs.</summary>
public abstract class ApiEndpointConfig
{
    /// <summary>
    /// STT and LLM both start on the OpenAI preset and base URL unless they are changed.
    /// </summary>
    public string ProviderPreset { get; set; } = "openai";
    public string BaseUrl { get; set; } = "https://api.openai.com/v1";

    public string ApiKeyEncrypted { get; set; } = string.Empty;

    // Decrypted value — never serialized to JSON.
    [JsonIgnore]
    public string ApiKey { get; set; } = string.Empty;

    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// Only a non-blank URL and model name are required, not an API key. The value is derived, so
    /// it is kept out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ModelName);
}

public sealed class SttConfig : ApiEndpointConfig
{
    public string Language { get; set; } = "de";

    /// <summary>
    /// Free text fed to the model as context — biases recognition towards
    /// the listed names and terms.
    /// </summary>
    public string VocabularyPrompt { get; set; } = string.Empty;

    /// <summary>
    /// The base leaves ModelName empty, so each subclass sets its own default. Together with the
    /// default BaseUrl, a freshly created instance already counts as configured.
    /// </summary>
    public SttConfig()
    {
        ModelName = "whisper-1";
    }

    /// <summary>
    /// How the request reaches the transcription model: legacy multipart or
    /// Realtime WebSocket.
    /// </summary>
    public SttTransportMode TransportMode { get; set; }

    /// <summary>
    /// MemberwiseClone copies only the top level. Every field here, inherited ones included, is a
    /// string or an enum, so the copy shares no mutable state with the source. The decrypted ApiKey
    /// is copied as well.
    /// </summary>
    public SttConfig Clone() => (SttConfig)MemberwiseClone();
}

public sealed class LlmConfig : ApiEndpointConfig
{
    public double? Temperature { get; set; }

    public LlmConfig()
    {
        ModelName = "gpt-4o-mini";
    }

    /// <summary>
    /// This is the same shallow copy as SttConfig.Clone. Temperature is a nullable double and is
    /// copied by value.
    /// </summary>
    public LlmConfig Clone() => (LlmConfig)MemberwiseClone();
}

/// <summary>
/// How local inference divides between CPU and GPU — exactly one device is used
/// at any time, there is never a cascade.
/// </summary>
public sealed class LocalAiSettings
{
    /// <summary>
    /// When no value is stored, this is the enum member with value zero.
    /// </summary>
    public LocalAiDeviceMode Device { get; set; }

    /// <summary>Idle minutes after which the server frees its memory.</summary>
    public int UnloadAfterMinutes { get; set; } = 15;

    /// <summary>
    /// The cloud endpoints in effect when local mode was switched on — what the
    /// disable path restores; null = nothing remembered.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CloudSelection? CloudBeforeLocal { get; set; }
}

/// <summary>The full cloud side as endpoint fields plus the STT transport.</summary>
public sealed class CloudSelection
{
    public string SttPreset { get; set; } = string.Empty;
    public string SttBaseUrl { get; set; } = string.Empty;
    public string SttModel { get; set; } = string.Empty;
    public SttTransportMode SttTransport { get; set; }
    public string LlmPreset { get; set; } = string.Empty;
    public string LlmBaseUrl { get; set; } = string.Empty;
    public string LlmModel { get; set; } = string.Empty;
    public double? LlmTemperature { get; set; }
}

public sealed class AudioSettings
{
    public AudioSourceKind Source { get; set; }
    public string? MicrophoneDeviceId { get; set; }
    public string? OutputDeviceId { get; set; }
    public bool PlaySounds { get; set; } = true;
}

public sealed class AppSettings
{
    public int SchemaVersion { get; set; } = 1;

    public HotkeyDefinition Hotkey { get; set; } = new();
    public string LastModeId { get; set; } = "clean";
    public AudioSettings Audio { get; set; } = new();
    public SttConfig Stt { get; set; } = new();
    public LlmConfig Llm { get; set; } = new();
    public LocalAiSettings LocalAi { get; set; } = new();

    // Supporting keys (e.g. a separate Groq/Gemini API key) encrypted too,
    // keyed by provider preset.
    public Dictionary<string, string> ProviderKeysEncrypted { get; set; } = new();

    /// <summary>
    /// Lookups here ignore case. ProviderKeysEncrypted uses the default case-sensitive comparer, so
    /// two presets that differ only in case are one entry here but two entries there.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, string> ProviderKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public bool MarkdownEnabled { get; set; } = true;
    public string ExportDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Recordings of new transcriptions are deleted after this many days
    /// (default <see cref="DefaultAudioRetentionDays"/>). Configured jointly with
    /// <see cref="DeleteAudioAfterTranscription"/>. <c>null</c> = default.
    /// </summary>
    public int? AudioRetentionDays { get; set; }

    /// <summary>
    /// Standard lifetime of a recording in days — applied when
    /// <see cref="AudioRetentionDays"/> is unset.
    /// </summary>
    public const int DefaultAudioRetentionDays = 7;

    /// <summary>
    /// The effective retention value — the configured one, or
    /// <see cref="DefaultAudioRetentionDays"/>.
    /// </summary>
    [JsonIgnore]
    public int EffectiveAudioRetentionDays => AudioRetentionDays ?? DefaultAudioRetentionDays;

    /// <summary>
    /// Global switch: when TRUE, a recording is deleted once its text has been
    /// copied to the clipboard; when FALSE, the retention purge deletes it after
    /// <see cref="AudioRetentionDays"/> days. <c>null</c> = default (FALSE).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? DeleteAudioAfterTranscription { get; set; }

    public SelectionCopyKey SelectionCopyKey { get; set; }

    /// <summary>Whether the next update applies silently — a setting, no UI.</summary>
    public UpdateMode UpdateMode { get; set; }

    /// <summary>Version at which first-run/update guidance was last applied.</summary>
    public string? UpdatedToVersion { get; set; }

    /// <summary>When that guidance ran; null = setup not yet completed.</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>Version whose release notes have been seen; null = show on next start.</summary>
    public string? ReleaseNotesSeen { get; set; }

    public FallbackMode ModelFallback { get; set; } = FallbackMode.SlightlyPricier;
    public bool DetectSelection { get; set; } = true;
    /// <summary>
    /// Milliseconds, default 150.
    /// </summary>
    public int SelectionTimeoutMs { get; set; } = 150;
    /// <summary>
    /// Default process names, written without an extension. A list read from JSON replaces this
    /// default instead of adding to it.
    /// </summary>
    public List<string> SelectionExcludedProcesses { get; set; } = new()
    {
        "WindowsTerminal", "cmd", "powershell", "pwsh", "conhost",
        "OpenConsole", "mintty", "putty", "kitty", "alacritty",
        "wezterm-gui", "Hyper", "Tabby", "ConEmu64", "ConEmu",
    };
    public bool RestoreClipboardAfterPaste { get; set; } = true;
    /// <summary>
    /// Milliseconds to wait, default 600, before the earlier clipboard content is put back.
    /// </summary>
    public int ClipboardRestoreDelayMs { get; set; } = 600;

    public float SpeakerMatchThreshold { get; set; } = 0.50f;
    public bool EscCancelsRecording { get; set; } = true;
    public string EditPromptAddition { get; set; } = string.Empty;
    public bool ShowReadyNotice { get; set; } = true;

    /// <summary>Fixed theme; null = follow Windows (the default state).</summary>
    public AppTheme? Theme { get; set; }

    public bool OfflineMode { get; set; }

    /// <summary>Last used edit prompt.</summary>
    public string? EditPrompt { get; set; }

    /// <summary>True once the first recording has completed.</summary>
    public bool FirstRunCompleted { get; set; }

    /// <summary>True once the consent note for meeting mode has been shown.</summary>
    public bool MeetingConsentHintShown { get; set; }

    /// <summary>Last settings window size; null = not remembered.</summary>
    public double? SettingsWindowWidth { get; set; }
    public double? SettingsWindowHeight { get; set; }
    public bool SettingsWindowMaximized { get; set; }

    /// <summary>Last drag position of the HUD.</summary>
    public double? HudRelativeX { get; set; }
    public double? HudRelativeY { get; set; }
    /// <summary>
    /// The absolute position is stored next to the relative one above.
    /// </summary>
    public double? HudLeft { get; set; }
    public double? HudTop { get; set; }

    /// <summary>Mode to restore when a meeting is exited; null = no meeting is active.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ModeBeforeMeetingId { get; set; }
}
