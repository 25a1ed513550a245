/*
 * Loads the stored speech-to-text (STT) and text-model (LLM) settings into the API page, handles
 * provider preset changes and builds warnings about bad endpoint setups. LoadApi copies
 * _storage.Settings into the controls and records the current provider ids. A preset change later
 * uses those ids as the "previous" provider. The preset handlers swap the API key per provider
 * through SwapKeyForProvider, reset URL and model list, and mark settings dirty.
 * DescribeEndpointProblem runs a fixed chain of checks over URL, preset and key, and returns only
 * the first problem found.
 */
using System.Globalization;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// True only while ApplySttPreset or ApplyLlmPreset writes a swapped key into a password box.
    /// The finally blocks clear it again even if the swap throws.
    /// </summary>
    private bool _suppressKeyMirror;
    private bool _retentionPending;
    private long? _pendingRecordId;
    private long? _openSpeakersForRecord;

    private const double PreferredDetailTextHeight = 120;
    private const double MinDetailTextHeight = 60;

    private long? _detailSpeakerRecordId;

    private bool _rawViewForced;

    private bool _selectingDetailView;

    // Kopier-Rückmeldung: Symbol „Kopieren" ↔ Häkchen
    private object? _copyResultContent;
    private DispatcherTimer? _copyResultReset;

    private string? _importPath;
    private bool _importRunning;
    private readonly DispatcherTimer _importClock;
    private ProgressInfo? _importProgress;
    private const string DownloadingStatus =
        "Die KI für diesen PC wird heruntergeladen. Bis der Download fertig ist, arbeitet SpeakLord weiter online.";
    private bool _settingPlace;
    private CancellationTokenSource? _localAiInstallCts;
    private DispatcherTimer? _playerTimer;
    private CancellationTokenSource? _peaksCts;
    private bool _updatingPlayerSlider;
    private bool _playerEventsWired;
    private AiSetupAdvice? _aiSetupAdvice;
    private bool _aiSetupShown;
    private bool _untaggedFilter;
    private DispatcherTimer? _historyNoticeTimer;

    private readonly SpeakLord.Services.StorageService _storage;
    private readonly HistoryStore _history;
    private readonly OrchestratorService _orchestrator;
    private readonly OpenAiClientService _api;
    private readonly HotkeyService _hotkeys;
    private readonly SpeakerService _speakers;
    private SoundPlayer? _clipPlayer;
    private CancellationTokenSource? _downloadCts;
    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _searchTimer;
    private readonly DispatcherTimer _levelTimer;
    private bool _settingsDirty;
    private bool _modesDirty;
    private bool _selfSaving;
    private bool _syncingKey;
    private bool _levelTestRunning;
    private SessionRecord? _selectedRecord;
    private readonly string _saveStateHint;
    private readonly string _hotkeyHint;
    private readonly SpeakLord.Updates.UpdateService _updates;
    private readonly LocalAiService _localAi;
    private readonly SpeakLord.Services.ChimeService _chimes;

    internal const double DefaultWidth = 1536;
    internal const double DefaultHeight = 864;

    // ---------- API ----------
    private void LoadApi()
    {
        UpdateSpeakerModelStatus();
        var stt = _storage.Settings.Stt;
        var llm = _storage.Settings.Llm;

        SttPreset.ItemsSource = ProviderPresets.All.Where(p => p.SupportsStt).ToList();
        SttPreset.SelectedItem = ProviderPresets.Get(stt.ProviderPreset);
        // A stored preset id that is unknown, or not in the STT-capable list, leaves the selection
        // empty, so the custom preset is selected instead.
        if (SttPreset.SelectedItem == null) SttPreset.SelectedItem = ProviderPresets.Get("custom");
        SttBaseUrl.Text = stt.BaseUrl;
        // The key goes into both the masked and the plain box so both show the same value.
        SttKey.Password = stt.ApiKey;
        SttKeyPlain.Text = stt.ApiKey;
        SttModel.ItemsSource = ModelsFor(ProviderPresets.Get(stt.ProviderPreset), true);
        SttModel.Text = stt.ModelName;
        // Index 1 stands for multimodal chat transport and index 0 for every other mode.
        SttTransport.SelectedIndex = stt.TransportMode == SttTransportMode.MultimodalChat ? 1 : 0;
        SttLanguage.Text = stt.Language;
        SttVocabulary.Text = stt.VocabularyPrompt;
        ShowPresetHint(ProviderPresets.Get(stt.ProviderPreset));

        LlmPreset.ItemsSource = ProviderPresets.All;
        LlmPreset.SelectedItem = ProviderPresets.Get(llm.ProviderPreset);
        LlmBaseUrl.Text = llm.BaseUrl;
        LlmKey.Password = llm.ApiKey;
        LlmKeyPlain.Text = llm.ApiKey;
        LlmModel.ItemsSource = ModelsFor(ProviderPresets.Get(llm.ProviderPreset), false);
        LlmModel.Text = llm.ModelName;
        // A null temperature means none is set. The box then shows 0.3 but stays disabled.
        // Invariant formatting keeps a dot rather than a comma, and "0.##" rounds 0.125 to "0.13".
        LlmUseTemperature.IsChecked = llm.Temperature.HasValue;
        LlmTemperature.Text = llm.Temperature.GetValueOrDefault(0.3).ToString("0.##", CultureInfo.InvariantCulture);
        LlmTemperature.IsEnabled = llm.Temperature.HasValue;

        // These ids count as the previous provider on the next preset change, so they must match
        // the selection. An empty selection counts as "custom".
        _sttProviderId = (SttPreset.SelectedItem as ProviderPreset)?.Id ?? "custom";
        _llmProviderId = (LlmPreset.SelectedItem as ProviderPreset)?.Id ?? "custom";

        // IndexOf gives -1 when the stored mode is not in FallbackModes, which leaves the combo
        // unselected. SelectedFallbackMode covers that case.
        FallbackModeCombo.SelectedIndex = Array.IndexOf(FallbackModes, _storage.Settings.ModelFallback);
        LocalAiDeviceCombo.SelectedIndex = (int)_storage.Settings.LocalAi.Device;
        // Items are matched by their Tag string against the minutes in invariant form, e.g. 5
        // matches Tag "5". With no match, nothing is selected.
        LocalAiUnloadCombo.SelectedItem = LocalAiUnloadCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == _storage.Settings.LocalAi.UnloadAfterMinutes.ToString(CultureInfo.InvariantCulture));

        UpdateUrlHints();
        RefreshLocalAiCard();
        RefreshAiSetupCard();
    }

    /// <summary>
    /// With no selection (index -1), this falls back to the default that a fresh AppSettings
    /// carries instead of indexing out of range.
    /// </summary>
    private FallbackMode SelectedFallbackMode()
    {
        if (FallbackModeCombo.SelectedIndex < 0) return new AppSettings().ModelFallback;
        return FallbackModes[FallbackModeCombo.SelectedIndex];
    }

    private void Fallback_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateFallbackInfo();
        MarkSettingsDirty();
    }

    private void UpdateFallbackInfo()
    {
        // Returns early while any of these controls is still null, which can happen if the
        // selection event fires before all named elements exist.
        if (FallbackSttInfo == null || FallbackLlmInfo == null || FallbackModeCombo == null || SttModel == null) return;
        var mode = SelectedFallbackMode();
        FallbackSttInfo.Text = ModelFallbacks.Describe(ReadStt(), ModelUse.Transcription, mode);
        FallbackLlmInfo.Text = ModelFallbacks.Describe(ReadLlm(), ModelUse.Text, mode);
        FallbackPriceNote.Text =
            "Meldet der Anbieter Überlastung (HTTP 503) oder antwortet er nicht, wiederholt SpeakLord die Anfrage und weicht danach auf ein anderes Modell desselben Anbieters aus. Welche Modelle das sind, legt SpeakLord anhand der Listenpreise fest.\n\n" +
            "Preisvergleich nach den Listenpreisen der Anbieter, Stand 23.11.2026. Ausweichmodelle sind für Google Gemini und Anthropic Claude hinterlegt; bei anderen Anbietern und eigenen Servern wird nur wiederholt. Welches Modell tatsächlich geantwortet hat, steht im Verlauf und in der Markdown-Datei.";
    }

    /// <summary>
    /// For the local AI preset the list comes from the resolved local layout for the needed role.
    /// Other presets use their built-in STT or LLM lists. Either way a new list is returned.
    /// </summary>
    private static List<string> ModelsFor(ProviderPreset preset, bool stt)
    {
        if (preset.Id == LocalAi.PresetId)
            return LocalAiLayout.Resolve().Models(stt ? LocalAiRole.Transcription : LocalAiRole.Text).ToList();
        return (stt ? preset.SttModels : preset.LlmModels).ToList();
    }

    private void ShowPresetHint(ProviderPreset preset)
    {
        SttPresetHint.Text = preset.Hint;
        SttPresetHint.Visibility = string.IsNullOrEmpty(preset.Hint) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Passes the live settings, so the key remembered for the previous provider is written into
    /// _storage.Settings.
    /// </summary>
    private string SwapKeyForProvider(string previousProviderId, string currentKey, string newProviderId, string otherSectionProviderId, string otherSectionKey)
        => SwapKeyForProvider(_storage.Settings, previousProviderId, currentKey, newProviderId, otherSectionProviderId, otherSectionKey);

    /// <summary>
    /// First stores the current key under the previous provider. It then returns the key stored for
    /// the new provider. If none is stored, it returns the other section's trimmed key, but only
    /// when that section already uses the new provider, and otherwise an empty string. Example: STT
    /// moves from A to B, LLM is on B with key " k ", and B has no stored key, so the result is
    /// "k".
    /// </summary>
    internal static string SwapKeyForProvider(AppSettings settings, string previousProviderId, string currentKey, string newProviderId, string otherSectionProviderId, string otherSectionKey)
    {
        SpeakLord.Services.StorageService.RememberKey(settings, previousProviderId, currentKey);
        if (settings.ProviderKeys.TryGetValue(newProviderId, out var key)) return key;
        if (otherSectionProviderId != newProviderId) return string.Empty;
        return otherSectionKey.Trim();
    }

    private void SttPreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes while _loading is set, so filling the form does not trigger a key swap
        // or a URL reset.
        if (_loading || SttPreset.SelectedItem is not ProviderPreset preset) return;
        ApplySttPreset(preset);
    }

    private void ApplySttPreset(ProviderPreset preset)
    {
        _suppressKeyMirror = true;
        try
        {
            // The LLM section's provider and key are the fallback source when the new provider has
            // no stored key.
            SttKey.Password = SwapKeyForProvider(_sttProviderId, SttKey.Password, preset.Id, _llmProviderId, LlmKey.Password);
        }
        finally
        {
            _suppressKeyMirror = false;
        }
        // Updated only after the swap, because the swap must remember the key under the old
        // provider id.
        _sttProviderId = preset.Id;
        SttBaseUrl.Text = preset.BaseUrlFor(true);
        SttTransport.SelectedIndex = preset.DefaultSttTransport == SttTransportMode.MultimodalChat ? 1 : 0;
        var models = ModelsFor(preset, true);
        SttModel.ItemsSource = models;
        // An empty model list leaves the model box blank.
        SttModel.Text = models.FirstOrDefault() ?? string.Empty;
        ShowPresetHint(preset);
        RefreshLocalAiCard();
        MarkSettingsDirty();
    }

    private void LlmPreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || LlmPreset.SelectedItem is not ProviderPreset preset) return;
        ApplyLlmPreset(preset);
    }

    private void ApplyLlmPreset(ProviderPreset preset)
    {
        _suppressKeyMirror = true;
        try
        {
            // Mirrors the STT case with the sections reversed. LLM presets set no transport and
            // show no hint.
            LlmKey.Password = SwapKeyForProvider(_llmProviderId, LlmKey.Password, preset.Id, _sttProviderId, SttKey.Password);
        }
        finally
        {
            _suppressKeyMirror = false;
        }
        _llmProviderId = preset.Id;
        LlmBaseUrl.Text = preset.BaseUrlFor(false);
        var models = ModelsFor(preset, false);
        LlmModel.ItemsSource = models;
        LlmModel.Text = models.FirstOrDefault() ?? string.Empty;
        RefreshLocalAiCard();
        MarkSettingsDirty();
    }

    private void Api_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateUrlHints();
        MarkSettingsDirty();
    }

    /// <summary>
    /// The checks run in order and the first hit wins: offline block, Claude in STT, wrong base
    /// URL, unencrypted http with a key, then key/provider mismatch. Null means no problem was
    /// found.
    /// </summary>
    internal static EndpointHint? DescribeEndpointProblem(string baseUrl, string presetId, string apiKey, bool forStt, bool offline = false)
    {
        // In offline mode a non-empty URL is blocked unless NetworkGuard treats it as local. An
        // empty URL passes on to the later checks.
        if (offline && !string.IsNullOrWhiteSpace(baseUrl) && !NetworkGuard.IsLocal(baseUrl))
            return new EndpointHint(EndpointFix.None,
                "„Ohne Internet arbeiten“ ist eingeschaltet – dieser Anbieter liegt nicht auf diesem PC und ist deshalb gesperrt. Stell oben auf „Offline · auf diesem PC“ oder schalte „Ohne Internet arbeiten“ dort aus.",
                null, null, null);

        if (forStt && ProviderPresets.IsAnthropic(baseUrl))
            return new EndpointHint(EndpointFix.MoveClaudeToLlm,
                "Anthropic Claude kann kein Audio transkribieren – so schlägt jede Aufnahme fehl. Claude gehört in den Bereich „Textbearbeitung (LLM)“.",
                "Nach LLM verschieben", null, null);

        var suggested = ProviderPresets.SuggestBaseUrl(baseUrl);
        if (suggested != null)
            return new EndpointHint(EndpointFix.CorrectBaseUrl, "Die Base-URL dieses Anbieters lautet: " + suggested, "Korrigieren", suggested, null);

        if (!string.IsNullOrWhiteSpace(apiKey)
            && Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            return new EndpointHint(EndpointFix.None,
                "Diese Adresse beginnt mit „http://“: Der API-Key und deine Aufnahmen gehen unverschlüsselt durchs Netz. Wenn der Server es kann, nimm „https://“.",
                null, null, null);

        var warning = ProviderPresets.KeyMismatchWarning(baseUrl, presetId, apiKey);
        if (warning == null) return null;

        var guessed = ProviderPresets.Get(ProviderPresets.GuessProviderByKey(apiKey));
        // For STT the switch button is only offered if the provider guessed from the key can
        // transcribe. Otherwise the warning is shown without a fix.
        if (!forStt || guessed.SupportsStt)
            return new EndpointHint(EndpointFix.SwitchProvider, warning, "Auf " + guessed.DisplayName + " umstellen", null, guessed);
        return new EndpointHint(EndpointFix.None, warning, null, null, null);
    }

    /// <summary>
    /// Checks the values currently in the form and the live offline state, not the saved settings.
    /// </summary>
    private EndpointHint? SttEndpointProblem()
        => DescribeEndpointProblem(SttBaseUrl.Text, _sttProviderId, SttKey.Password, true, NetworkGuard.IsOffline);

    private EndpointHint? LlmEndpointProblem()
        => DescribeEndpointProblem(LlmBaseUrl.Text, _llmProviderId, LlmKey.Password, false, NetworkGuard.IsOffline);
}
