/*
 * Drives the API, local-model and audio parts of the settings window: it reads the
 * speech-recognition (STT) and LLM input fields, shows hints and fixes for their endpoints, keys
 * and temperature, and writes the result into `_storage.Settings`. Most UI events funnel into
 * `UpdateUrlHints` or `UpdateTemperatureState` and then `MarkSettingsDirty`. Each key has a masked
 * box and a plain-text box kept equal. Matching keys are mirrored between the STT and LLM sides,
 * guarded by `_syncingKey`, `_loading` and `_suppressKeyMirror`. `ReadStt`/`ReadLlm` snapshot the
 * fields into config objects, which `ApplyApi`, the model fetch and the connection tests all
 * consume.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Views.Controls;

namespace SpeakLord.Views;

public partial class SettingsWindow
{
    /// <summary>Setzt die URL-Korrektur-Karten (Text + Knopf) anhand der Problem-Analyse.</summary>
    private void UpdateUrlHints()
    {
        // Returns quietly while the fix cards are still null, so it does nothing until those named
        // elements exist.
        if (SttUrlFix is null || LlmUrlFix is null) return;

        // „Benutzerdefiniert“ heißt: genau diese Ziele meine ich – die Masken offen zeigen.
        if (_sttProviderId == "custom") SttAdvanced.IsExpanded = true;
        // A custom provider opens the advanced sections; switching away never collapses them
        // again.
        if (_llmProviderId == "custom") LlmAdvanced.IsExpanded = true;

        // Temperature hängt an Anbieter UND Modell – beides kann sich gerade geändert haben.
        UpdateTemperatureState();

        // Each endpoint problem is recomputed from the current fields, so a card disappears as
        // soon as its problem is gone.
        ShowEndpointHint(SttUrlFix, SttUrlFixText, SttUrlFixButton, SttEndpointProblem());
        ShowEndpointHint(LlmUrlFix, LlmUrlFixText, LlmUrlFixButton, LlmEndpointProblem());

        // Key-Hilfe: verweist auf die Anbieterseite – aber erst, solange noch kein Key eingetragen ist.
        SttKeyHelp.Visibility = ProviderPresets.Get(_sttProviderId).KeyPage is not null &&
                                SttKey.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The help link shows only when the preset has a key page and the masked box is empty, so
        // typing one character hides it.
        LlmKeyHelp.Visibility = ProviderPresets.Get(_llmProviderId).KeyPage is not null &&
                                LlmKey.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>„API-Key-Seite“ → den Anbieter im Browser öffnen, bei dem für Kosten abgerechnet wird.</summary>
    private void KeyHelp_Click(object sender, RoutedEventArgs e)
    {
        // The sender's Tag picks the section: exactly "llm" means the LLM provider, and any other
        // value, including a missing tag, means the STT provider.
        var tag = (sender as FrameworkContentElement)?.Tag as string;
        var url = ProviderPresets.Get(tag == "llm" ? _llmProviderId : _sttProviderId).KeyPage;
        if (url is not null) OpenWithShell(url);
    }

    /// <summary>
    /// Hides the whole card when there is no hint; otherwise it shows the text, and shows the
    /// button only when the hint brings a label for it.
    /// </summary>
    private static void ShowEndpointHint(FrameworkElement panel, TextBlock text, System.Windows.Controls.Button button,
        EndpointHint? hint)
    {
        panel.Visibility = hint is null ? Visibility.Collapsed : Visibility.Visible;
        if (hint is null) return;
        text.Text = hint.Text;
        button.Visibility = hint.ButtonLabel is null ? Visibility.Collapsed : Visibility.Visible;
        if (hint.ButtonLabel is not null) button.Content = hint.ButtonLabel;
    }

    /// <summary>
    /// Zeigt unter dem LLM-Schalter, was das gewählte Modell mit der Temperature tut,
    /// und sperrt die Eingabe bei Claude – dort führt jeder Wert zu HTTP 400.
    /// </summary>
    private void UpdateTemperatureState()
    {
        // Guard for calls that arrive before these controls are created, for example early change
        // events.
        if (LlmTemperatureNote is null || LlmUseTemperature is null || LlmModel is null) return;

        // The verdict depends on base URL, preset id and model text together, so a typed model
        // name alone can change it.
        var info      = ProviderPresets.GetTemperatureInfo(LlmBaseUrl.Text, (LlmPreset.SelectedItem as ProviderPreset)?.Id,
                                                           LlmModel.Text);
        var wanted    = LlmUseTemperature.IsChecked == true;

        // When the model cannot take a temperature, the checkbox is locked and the number field
        // stays disabled even if the box is still ticked.
        LlmUseTemperature.IsEnabled = info.CanSend;
        LlmTemperature.IsEnabled    = info.CanSend && wanted;

        // Bei „kann sein“ warnt der Hinweis erst, wenn tatsächlich ein Wert gesendet werden soll.
        var risk = info.Support == TemperatureSupport.Risky && wanted;

        // Brush choice: Unsupported, or Risky while ticked, gives WarningTextBrush; Risky while
        // unticked gives TextDimBrush; Supported gives SuccessTextBrush.
        LlmTemperatureNote.Text = (info.Support == TemperatureSupport.Supported ? "✓ " : "⚠ ") + info.Note;
        LlmTemperatureNote.SetResourceReference(TextElement.ForegroundProperty,
            info.Support == TemperatureSupport.Unsupported || risk ? "WarningTextBrush"
            : info.Support == TemperatureSupport.Risky             ? "TextDimBrush"
                                                                   : "SuccessTextBrush");

        // Der i-Hinweis fasst zusammen, welche Anbieter eine eigene Temperature annehmen.
        LlmTemperatureOverview.Text =
            "Temperature steuert, wie frei das Modell formuliert (niedrig = gleichbleibend und wörtlich, hoch = variabler). " +
            "Standardmäßig aus: Es gilt die Voreinstellung des Anbieters.\n\n" +
            "Unterstützt: Google Gemini, Groq, lokale Server (z. B. Ollama) und OpenAI-Modelle wie gpt-4o / gpt-4.1.\n\n" +
            "Nicht unterstützt: Anthropic Claude sowie OpenAI-Reasoning-Modelle (o-Serie, gpt-5) – dort führt ein eigener Wert zu HTTP 400.";

        // Eingeschaltet, aber der Wert ist ungültig: der Hinweis nennt den Grund.
        if (info.CanSend && wanted)
        {
            // The input check runs last, so a bad value replaces the support note instead of being
            // covered by it.
            var problem = TemperatureInputProblem(LlmTemperature.Text);
            if (problem is not null)
            {
                LlmTemperatureNote.Text = "⚠ " + problem;
                LlmTemperatureNote.SetResourceReference(TextElement.ForegroundProperty, "WarningTextBrush");
            }
        }

        // Chained here so that every temperature refresh also refreshes the fallback info.
        UpdateFallbackInfo();
    }

    /// <summary>
    /// Der eingetragene Temperature-Wert – gedeckelt auf den Bereich, den alle größeren Anbieter
    /// kennen (0–2). Ungültiges ergibt false: kein Wert wird gesendet statt ein falscher.
    /// </summary>
    internal static bool TryParseTemperature(string? text, out double value)
    {
        // Out-of-range numbers are clamped rather than rejected: "2,5" reads as 2.5 and yields 2,
        // "-1" yields 0, and "abc" yields 0 with false.
        value = TryReadNumber(text, out var number) ? Math.Clamp(number, 0d, 2d) : 0d;
        // The text is parsed a second time only to produce the return value; value is already set
        // on the line above.
        return TryReadNumber(text, out _);
    }

    /// <summary>
    /// Warum ein Temperature-Feld nicht gesendet wird (<c>null</c> = der Wert ist in Ordnung).
    /// Die Nachricht nennt, was stattdessen gesendet wird.
    /// </summary>
    internal static string? TemperatureInputProblem(string? text)
    {
        // Null and whitespace both count as empty.
        var value = (text ?? string.Empty).Trim();
        if (value.Length == 0)
            return "Bitte einen Wert zwischen 0 und 2 eintragen (z. B. 0.3) – solange wird keine Temperature gesendet.";

        // The message quotes the trimmed input, so "  x " is shown as „x“.
        if (!TryReadNumber(value, out var number))
            return "„" + value + "“ ist keine Zahl – solange wird keine Temperature gesendet. Erlaubt sind Werte von 0 bis 2, z. B. 0.3.";

        // The shown value uses the same clamp as TryParseTemperature: "3" reports that 2 is sent,
        // and "-0.5" reports 0.
        if (number < 0 || number > 2)
            return "Erlaubt sind Werte von 0 bis 2 – gesendet wird " + Math.Clamp(number, 0, 2).ToString("0.##", CultureInfo.InvariantCulture) + ".";

        // No problem for any finite value from 0 to 2 inclusive; comma or dot both work, e.g.
        // "0,3".
        return null;
    }

    /// <summary>
    /// Commas become dots and the text is parsed with the invariant culture, so "0,3" and "0.3"
    /// both give 0.3 on any system locale; NaN and infinities are rejected.
    /// </summary>
    private static bool TryReadNumber(string? text, out double value) =>
        double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>Übernimmt die passende Korrektur bzw. springt zum richtigen Anbieter.</summary>
    private void UrlFix_Click(object sender, RoutedEventArgs e)
    {
        // Both fix buttons share this handler, and the sender decides the section.
        var forStt = ReferenceEquals(sender, SttUrlFixButton);
        // The hint is recomputed at click time, so the fix acts on what the fields contain now and
        // does nothing if the problem has already gone.
        var hint = forStt ? SttEndpointProblem() : LlmEndpointProblem();
        if (hint is null) return;

        switch (hint.Fix)
        {
            // This fix kind carries a BaseUrl, which is written straight into the matching
            // base-URL box.
            case EndpointFix.CorrectBaseUrl:
                (forStt ? SttBaseUrl : LlmBaseUrl).Text = hint.BaseUrl!;
                break;
            // Re-selects the provider that the entered key belongs to.
            case EndpointFix.SwitchProvider:
                SwitchToKeyOwner(forStt, hint.Provider!);
                break;
            // Moves an Anthropic key from STT to LLM.
            case EndpointFix.MoveClaudeToLlm:
                MoveClaudeToLlm();
                break;
        }
    }

    /// <summary>Wählt den Anbieter, unter dem der eingetragene Key arbeitet, im passenden Abschnitt aus.</summary>
    private void SwitchToKeyOwner(bool forStt, ProviderPreset owner)
    {
        // The preset combo of the affected section.
        var combo = forStt ? SttPreset : LlmPreset;
        // The typed key belongs to owner: with owner as the provider being left, the preset swap
        // files the key under owner and hands it back, so the key field keeps it.
        if (forStt) _sttProviderId = owner.Id; else _llmProviderId = owner.Id;
        // Setting SelectedItem to the item that is already selected raises no SelectionChanged, so
        // in that case the preset is applied directly to get the same effect.
        if (Equals(combo.SelectedItem, owner))
            (forStt ? (Action<ProviderPreset>)ApplySttPreset : ApplyLlmPreset)(owner);
        else
            combo.SelectedItem = owner;   // die Preset-Auswahl setzt Base-URL und Modellliste
        // Hints are refreshed after the provider id and preset change.
        UpdateUrlHints();
        // The success message is shown in the section that was switched.
        ShowTestResult(forStt ? SttTestResult : LlmTestResult, true,
            $"Auf {owner.DisplayName} umgestellt – der eingetragene API-Key bleibt erhalten. Base-URL und Modell stammen jetzt von diesem Anbieter.");
    }

    /// <summary>
    /// Versehentlich wurde ein Anthropic-Key in der Spracherkennung angelegt: den Key in die
    /// LLM-Spalte verschieben und für die STT den Google-Key aus der Merkliste einsetzen.
    /// </summary>
    private void MoveClaudeToLlm()
    {
        // The preset id "anthropic" is the target provider on the LLM side.
        var claude = ProviderPresets.Get("anthropic");
        // Taken before any field is overwritten, because SttKey is replaced further down.
        var moved = SttKey.Password;

        // Den bisherigen LLM-Key im eigenen Anbieterfeld vormerken, damit er nicht verloren geht.
        StorageService.RememberKey(_storage.Settings, _llmProviderId, LlmKey.Password);
        // The moved key is also remembered under the Anthropic id, so it stays stored for that
        // provider.
        StorageService.RememberKey(_storage.Settings, claude.Id, moved);

        // A Gemini key stored earlier in ProviderKeys is reused for STT; a missing entry leaves
        // stored null, which the next line turns into an empty string.
        _storage.Settings.ProviderKeys.TryGetValue("gemini", out var stored);
        stored ??= string.Empty;

        // Provider ids change before the fields, so any handler raised by the assignments below
        // already sees the new providers.
        _llmProviderId = claude.Id;
        _sttProviderId = "gemini";
        // While _loading is set, MirrorKey only takes snapshots and the plain-box handler returns,
        // so the keys set here are not mirrored across.
        _loading = true;
        try
        {
            // The base URL, key and model are set explicitly after the selection, so they hold
            // these values whatever the selection handler did.
            LlmPreset.SelectedItem = claude;                       // setzt Base-URL + Modellliste
            LlmBaseUrl.Text = claude.BaseUrl;
            LlmKey.Password = moved;
            LlmKeyPlain.Text = moved;
            LlmModel.ItemsSource = claude.LlmModels.ToList();
            // The first model of the Claude preset is preselected.
            LlmModel.Text = claude.LlmModels[0];

            var gemini = ProviderPresets.Get("gemini");
            SttPreset.SelectedItem = gemini;
            SttBaseUrl.Text = gemini.BaseUrl;
            // May be empty, which leaves STT without a key and makes the message below ask for
            // one.
            SttKey.Password = stored;
            SttKeyPlain.Text = stored;
            // ReadStt reads index 1 back as MultimodalChat and every other index as Standard.
            // Casting the enum only round-trips because MultimodalChat equals 1.
            SttTransport.SelectedIndex = (int)SttTransportMode.MultimodalChat;   // Gemini hat kein OpenAI-Format
            // Model list and first model come from the Gemini preset, the same way as on the LLM
            // side.
            SttModel.ItemsSource = gemini.SttModels.ToList();
            SttModel.Text = gemini.SttModels[0];
            ShowPresetHint(gemini);
        }
        finally { _loading = false; }

        // Refreshed after _loading is cleared so the hints reflect the final state.
        UpdateUrlHints();
        MarkSettingsDirty();
        // Success colour only if a Gemini key was found; otherwise the message asks for a key in
        // red.
        ShowTestResult(SttTestResult, stored.Length > 0,
            "Claude wurde in den LLM-Bereich verschoben. Für die Transkription ist jetzt Google Gemini vorausgewählt" +
            (stored.Length > 0 ? " – der gespeicherte Gemini-Key wurde eingesetzt."
                               : " – bitte hier einen Gemini-, OpenAI- oder Groq-Key eintragen."));
        // Scrolls to the LLM fix card, which the move has made relevant.
        LlmUrlFix.BringIntoView();
    }

    /// <summary>Jede Änderung in der API-Seite vormerken.</summary>
    private void Api_ComboTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Typed text in an editable combo (such as the model name) can change temperature support,
        // so the state is refreshed before marking the page dirty.
        UpdateTemperatureState();
        MarkSettingsDirty();
    }

    private void Api_ComboChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateTemperatureState();
        MarkSettingsDirty();
    }

    /// <summary>
    /// Leaving a combo only marks the page dirty and does not refresh the temperature state.
    /// </summary>
    private void Api_ComboLostFocus(object sender, RoutedEventArgs e) => MarkSettingsDirty();

    private void Api_CheckChanged(object sender, RoutedEventArgs e)
    {
        UpdateTemperatureState();
        MarkSettingsDirty();
    }

    private void Api_KeyChanged(object sender, RoutedEventArgs e)
    {
        // Re-entry guard: the assignments below raise the change events of the paired boxes, and
        // those handlers must not write back.
        if (_syncingKey) return;
        _syncingKey = true;
        try
        {
            // Any sender other than SttKey is treated as the LLM key box.
            var fromStt = ReferenceEquals(sender, SttKey);
            if (fromStt) SttKeyPlain.Text = SttKey.Password;
            else         LlmKeyPlain.Text = LlmKey.Password;
            // Mirroring runs inside the guard, so the Password set on the other side does not
            // start a second round.
            MirrorKey(fromStt);
        }
        finally { _syncingKey = false; }
        // Key length affects the key-help links, so hints refresh after every keystroke.
        UpdateUrlHints();
        MarkSettingsDirty();
    }

    /// <summary>
    /// Den Schlüssel auf die andere Seite übernehmen, wenn beide denselben (nicht benutzerdefinierten)
    /// Anbieter nutzen und dort noch nichts oder der bisher gespiegelte Schlüssel (<c>previousSourceKey</c>) steht.
    /// </summary>
    internal static bool ShouldMirrorKey(string sourceProvider, string targetProvider,
                                         string targetKey, string previousSourceKey) =>
           sourceProvider == targetProvider
        && sourceProvider != "custom"
        && (targetKey.Trim().Length == 0 || targetKey == previousSourceKey);

    /// <summary>Spiegelt einen geänderten Schlüssel auf die andere Seite, sofern beide denselben Anbieter nutzen, und merkt sich die aktuellen Schlüssel.</summary>
    private void MirrorKey(bool fromStt)
    {
        // While loading or suppressed, nothing is copied, but the snapshots are still updated so a
        // later edit is compared against the loaded keys.
        if (_suppressKeyMirror || _loading)
        {
            _lastSttKey = SttKey.Password;
            _lastLlmKey = LlmKey.Password;
            return;
        }

        var sourceKey = fromStt ? SttKey.Password : LlmKey.Password;
        // The snapshot from the previous call, which tells whether the target still carries the
        // earlier mirrored key.
        var lastKey   = fromStt ? _lastSttKey : _lastLlmKey;
        var sourceProvider = fromStt ? _sttProviderId : _llmProviderId;
        var targetProvider = fromStt ? _llmProviderId : _sttProviderId;

        // The masked and plain boxes of the opposite section.
        var keySlot  = fromStt ? LlmKey : SttKey;
        var plainBox = fromStt ? LlmKeyPlain : SttKeyPlain;

        // The second check skips a write when the target already matches, which avoids a needless
        // change event.
        if (ShouldMirrorKey(sourceProvider, targetProvider, keySlot.Password, lastKey) && keySlot.Password != sourceKey)
        {
            keySlot.Password = sourceKey;
            // The plain box is set by hand because the _syncingKey guard stops the target's own
            // handler from doing it.
            plainBox.Text    = sourceKey;
        }
        // Both snapshots are refreshed on every path so they always match the boxes after this
        // call.
        _lastSttKey = SttKey.Password;
        _lastLlmKey = LlmKey.Password;
    }

    /// <summary>Änderung im Klartext-Feld in das passwortmaskierte Feld spiegeln.</summary>
    private void Api_KeyPlainChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Unlike the masked-box handler, this also returns while _loading, so programmatic loads
        // of the plain box never feed back into the masked box.
        if (_syncingKey || _loading) return;
        _syncingKey = true;
        try
        {
            // Any sender other than SttKeyPlain is treated as the LLM plain box.
            var fromStt = ReferenceEquals(sender, SttKeyPlain);
            if (fromStt) SttKey.Password = SttKeyPlain.Text;
            else         LlmKey.Password = LlmKeyPlain.Text;
            MirrorKey(fromStt);
        }
        finally { _syncingKey = false; }
        UpdateUrlHints();
        MarkSettingsDirty();
    }

    private void KeyShow_Click(object sender, RoutedEventArgs e)
    {
        // One handler for both eye toggles; the sender identifies the section.
        var forStt = ReferenceEquals(sender, SttKeyShow);
        var btn = (System.Windows.Controls.Primitives.ToggleButton)sender;
        var show = btn.IsChecked == true;

        var masked = forStt ? SttKey : LlmKey;
        var plain = forStt ? SttKeyPlain : LlmKeyPlain;
        // Only one of the two boxes is visible at a time; both hold the same text, so switching
        // loses nothing.
        masked.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        plain.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The icon is swapped only when the toggle's content is a LucideIcon.
        if (btn.Content is LucideIcon icon)
            icon.Icon = (Geometry)FindResource(show ? "Icon.EyeOff" : "Icon.Eye");
    }

    // -------- Lesen & Anwenden --------

    private SttConfig ReadStt() => new()
    {
        ProviderPreset = (SttPreset.SelectedItem as ProviderPreset)?.Id ?? "custom",
        BaseUrl = SttBaseUrl.Text.Trim(),
        ApiKey = SttKey.Password.Trim(),
        ModelName = SttModel.Text.Trim(),
        TransportMode = SttTransport.SelectedIndex == 1 ? SttTransportMode.MultimodalChat : SttTransportMode.Standard,
        Language = string.IsNullOrWhiteSpace(SttLanguage.Text) ? "auto" : SttLanguage.Text.Trim().ToLowerInvariant(),
        VocabularyPrompt = SttVocabulary.Text.Trim()
    };

    /// <summary>
    /// Temperature stays null unless the box is ticked and the text parses, so a bad value sends no
    /// temperature rather than a guessed one.
    /// </summary>
    private LlmConfig ReadLlm()
    {
        double? temperature = null;
        if (LlmUseTemperature.IsChecked == true &&
            TryParseTemperature(LlmTemperature.Text, out var t))
            temperature = t;

        // Like ReadStt, no selection counts as "custom" and every text field is trimmed.
        return new()
        {
            ProviderPreset = (LlmPreset.SelectedItem as ProviderPreset)?.Id ?? "custom",
            BaseUrl = LlmBaseUrl.Text.Trim(),
            ApiKey = LlmKey.Password.Trim(),
            ModelName = LlmModel.Text.Trim(),
            Temperature = temperature
        };
    }

    /// <summary>Übernimmt die API-Seite ins Einstellungsobjekt (Schlüssel mit Anbieter-Zuordnung).</summary>
    private void ApplyApi()
    {
        // Each field is copied onto the existing Settings.Stt and Settings.Llm objects instead of
        // replacing those objects.
        var stt = ReadStt();
        var sttTarget = _storage.Settings.Stt;
        sttTarget.ProviderPreset = stt.ProviderPreset;
        sttTarget.BaseUrl = stt.BaseUrl;
        sttTarget.ApiKey = stt.ApiKey;
        sttTarget.ModelName = stt.ModelName;
        sttTarget.TransportMode = stt.TransportMode;
        sttTarget.Language = stt.Language;
        sttTarget.VocabularyPrompt = stt.VocabularyPrompt;

        var llm = ReadLlm();
        var llmTarget = _storage.Settings.Llm;
        llmTarget.ProviderPreset = llm.ProviderPreset;
        llmTarget.BaseUrl = llm.BaseUrl;
        llmTarget.ApiKey = llm.ApiKey;
        llmTarget.ModelName = llm.ModelName;
        llmTarget.Temperature = llm.Temperature;

        // The fallback mode is saved with the API page.
        _storage.Settings.ModelFallback = SelectedFallbackMode();

        // Rechner: Reihenfolge der Einträge entspricht LocalAiDeviceMode;
        // Entladezeit: Minuten stehen im Tag des gewählten Eintrags.
        if (LocalAiDeviceCombo.SelectedIndex >= 0)
            _storage.Settings.LocalAi.Device = (LocalAiDeviceMode)LocalAiDeviceCombo.SelectedIndex;
        // The unload combo works only with items whose Tag is a whole-number string; any other
        // item leaves UnloadAfterMinutes unchanged.
        if (LocalAiUnloadCombo.SelectedItem is ComboBoxItem { Tag: string minutes } &&
            int.TryParse(minutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
            _storage.Settings.LocalAi.UnloadAfterMinutes = m;

        var keys = _storage.Settings.ProviderKeys;
        // An empty key drops the provider's stored key unless the other side uses the same
        // provider with a key. Example: both "groq", STT empty, LLM "k": the entry stays, and only
        // an empty LLM key as well removes it.
        if (stt.ApiKey.Length == 0 && (llm.ProviderPreset != stt.ProviderPreset || llm.ApiKey.Length <= 0)) keys.Remove(stt.ProviderPreset);
        if (llm.ApiKey.Length == 0 && (stt.ProviderPreset != llm.ProviderPreset || stt.ApiKey.Length <= 0)) keys.Remove(llm.ProviderPreset);

        // Both keys are handed to RememberKey under their provider ids after the removals above.
        StorageService.RememberKey(_storage.Settings, stt.ProviderPreset, stt.ApiKey);
        StorageService.RememberKey(_storage.Settings, llm.ProviderPreset, llm.ApiKey);
    }

    // -------- Verbindungsdetails kopieren --------

    /// <summary>Übernimmt Anbieter, Base-URL und API-Key der Spracherkennung in den LLM-Bereich.</summary>
    private void CopyFromStt_Click(object sender, RoutedEventArgs e)
    {
        // Takes a snapshot of the current STT fields to copy from.
        var stt = ReadStt();
        var preset = ProviderPresets.Get(stt.ProviderPreset);

        // Den bisherigen LLM-Key vormerken, damit er nicht verloren geht.
        StorageService.RememberKey(_storage.Settings, _llmProviderId, LlmKey.Password);

        _llmProviderId = preset.Id;
        // Suppresses key mirroring and plain-box echoes while the fields are filled in.
        _loading = true;
        try
        {
            LlmPreset.SelectedItem = preset;
            // For the local AI preset, the base URL comes from the preset with false, the same
            // flag passed to ModelsFor below, instead of the STT URL.
            LlmBaseUrl.Text = preset.Id == LocalAi.PresetId ? preset.BaseUrlFor(false) : stt.BaseUrl;
            LlmKey.Password = stt.ApiKey;
            LlmKeyPlain.Text = stt.ApiKey;
            var models = ModelsFor(preset, false);
            LlmModel.ItemsSource = models;
            // An empty model list leaves the previous model text in place.
            if (models.Count > 0) LlmModel.Text = models[0];
        }
        finally { _loading = false; }

        // The local AI card is refreshed after the provider may have switched to or from local AI.
        RefreshLocalAiCard();
        MarkSettingsDirty();
        ShowTestResult(LlmTestResult, true, "Anbieter, Base-URL und API-Key wurden von der STT-Konfiguration übernommen.");
    }

    // -------- Modellliste --------

    private async void SttFetchModels_Click(object sender, RoutedEventArgs e) =>
        await FetchModelsAsync(ReadStt(), SttModel, SttFetchModels, SttTestResult, forSpeech: true);

    /// <summary>
    /// Same flow as the STT button, but without moving speech models to the top.
    /// </summary>
    private async void LlmFetchModels_Click(object sender, RoutedEventArgs e) =>
        await FetchModelsAsync(ReadLlm(), LlmModel, LlmFetchModels, LlmTestResult, forSpeech: false);

    /// <summary>
    /// Holt die verfügbaren Modelle direkt vom Anbieter und legt sie ins Auswahlfeld.
    /// </summary>
    private async Task FetchModelsAsync(ApiEndpointConfig config, System.Windows.Controls.ComboBox combo,
        System.Windows.Controls.Button button, TextBlock result, bool forSpeech)
    {
        // Lokales Modell: kein Server zu fragen – die Modelle liegen im Ordner aus LocalAiLayout.
        if (LocalAi.RoleOf(config) is { } localRole)
        {
            // Local models are taken from the models folder instead of a server, and the button
            // stays enabled because the lookup runs synchronously.
            var layout = LocalAiLayout.Resolve();
            var models = layout.Models(localRole);
            if (models.Count == 0)
            {
                ShowTestResult(result, false,
                    "Im Ordner " + layout.ModelsDir + " liegt noch kein " +
                    (localRole == LocalAiRole.Text ? "Sprachmodell (*.gguf)." : "Whisper-Modell (ggml-*.bin)."));
                return;
            }
            var current = combo.Text;
            _loading = true;
            try
            {
                combo.ItemsSource = models;
                // The typed model is kept if the folder has it (case ignored), otherwise the first
                // file is chosen.
                combo.Text = models.Contains(current, StringComparer.OrdinalIgnoreCase) ? current : models[0];
            }
            finally { _loading = false; }
            // Marked dirty here, because the _loading guard may have suppressed the change events.
            MarkSettingsDirty();
            ShowTestResult(result, true, $"{models.Count} {(models.Count == 1 ? "Modell" : "Modelle")} im Ordner {layout.ModelsDir}.");
            return;
        }

        // The button is disabled and its caption saved so that finally can restore it on any
        // outcome.
        button.IsEnabled = false;
        var caption = button.Content;
        button.Content = "Lade…";
        try
        {
            // The model list request gets 40 seconds before the token is cancelled.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var models = await _api.ListModelsAsync(config, timeout.Token).ConfigureAwait(true);
            if (models.Count == 0)
            {
                ShowTestResult(result, false, "Der Anbieter hat keine Modelle zurückgegeben.");
                return;
            }

            // Für die Spracherkennung die Sprach-/Transkriptionsmodelle nach vorn ziehen.
            IReadOnlyList<string> speech = forSpeech ? models.Where(OpenAiClientService.LooksLikeSpeechModel).ToList() : [];
            // Speech models move to the top. Example: [a, b, c] where only c matches becomes [c,
            // a, b]; Except also drops repeated names in the remaining part.
            if (speech.Count > 0)
                models = [.. speech, .. models.Except(speech)];

            var current = combo.Text;
            _loading = true;
            try
            {
                combo.ItemsSource = models;
                // The typed model stays even when it is missing from the list, so fetching never
                // silently changes the configured model.
                combo.Text = current;          // bewusst behalten, auch wenn es nicht in der Liste steht
            }
            finally { _loading = false; }
            // The list opens right away so the user can pick from it.
            combo.IsDropDownOpen = true;

            if (!forSpeech)
                ShowTestResult(result, true, $"{models.Count} Modelle geladen – bitte im Dropdown auswählen.");
            else if (speech.Count > 0)
                ShowTestResult(result, true,
                    $"{models.Count} Modelle geladen. Dem Namen nach für Sprache geeignet (stehen oben): " +
                    $"{string.Join(", ", speech.Take(6))}{(speech.Count > 6 ? " und weitere" : string.Empty)}");
            else
                ShowTestResult(result, false,
                    $"{models.Count} Modelle geladen, aber kein Name deutet auf ein Sprachmodell hin (z. B. „whisper“, „asr“, " +
                    "„audio“, „omni“). Ein reines Textmodell kann nicht transkribieren – frag im Zweifel den Betreiber des Servers, " +
                    "welches Modell Audio annimmt.");
        }
        catch (Exception ex)
        {
            // Any failure, including a cancelled request after the timeout, ends here.
            ShowTestResult(result, false, "Modelle konnten nicht abgerufen werden: " + ex.Message);
        }
        finally
        {
            // Restores caption and enabled state on every path, including the early return when no
            // models come back.
            button.Content = caption;
            button.IsEnabled = true;
        }
    }

    // -------- Verbindungstest --------

    private async void SttTest_Click(object sender, RoutedEventArgs e) =>
        await RunTestAsync(SttTestButton, SttTestResult, ct => _api.TestSttAsync(ReadStt(), ct));

    private async void LlmTest_Click(object sender, RoutedEventArgs e) =>
        await RunTestAsync(LlmTestButton, LlmTestResult, ct => _api.TestLlmAsync(ReadLlm(), ct));

    /// <summary>
    /// Shared by both test buttons; the test delegate receives the timeout token.
    /// </summary>
    private async Task RunTestAsync(System.Windows.Controls.Button button, TextBlock result,
        Func<CancellationToken, Task<ConnectionTestResult>> test)
    {
        // Vor dem Test die Einstellungen sofort speichern.
        FlushSave();
        // The button stays disabled until the test ends, so clicking again cannot start a second
        // run.
        button.IsEnabled = false;
        var caption = button.Content;
        button.Content = "Teste…";
        // The old result is hidden while the test runs.
        result.Visibility = Visibility.Collapsed;
        try
        {
            // 90 seconds for the whole test.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            var outcome = await test(timeout.Token).ConfigureAwait(true);
            // Example: status 401 with message "Unauthorized" gives "✗ HTTP 401 – Unauthorized";
            // with no status code it is just "✗ Unauthorized".
            var prefix = outcome.Success ? "✓ " : outcome.StatusCode is { } code ? $"✗ HTTP {code} – " : "✗ ";
            // Meldungen, die schon mit „HTTP “ beginnen, bekommen nur das Kreuz vorangestellt.
            var message = outcome.Message.StartsWith("HTTP ", StringComparison.Ordinal)
                ? "✗ " + outcome.Message
                : prefix + outcome.Message;
            // The result text is coloured from outcome.Success.
            ShowTestResult(result, outcome.Success, message);
        }
        catch (Exception ex)
        {
            // Exceptions thrown by the test show only the cross and the exception message.
            ShowTestResult(result, false, "✗ " + ex.Message);
        }
        finally
        {
            button.Content = caption;
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Brushes are set by resource reference, so they follow a theme change at run time.
    /// </summary>
    private void ShowTestResult(TextBlock target, bool success, string message)
    {
        target.Text = message;
        target.SetResourceReference(TextElement.ForegroundProperty,
            success ? "SuccessTextBrush" : "DangerBrush");
        target.Visibility = Visibility.Visible;
    }

    // -------- Audio-Seite --------

    private void LoadAudio()
    {
        // Fills the audio page from the stored settings.
        var audio = _storage.Settings.Audio;
        // SetSourceRadios already refreshes the hint, and the call below refreshes it again.
        SetSourceRadios(audio.Source);
        PlaySoundsCheck.IsChecked = audio.PlaySounds;
        UpdateSourceHint();
    }

    private void SetSourceRadios(AudioSourceKind kind)
    {
        // Exactly one radio is ticked for each of the three kinds.
        SourceMic.IsChecked = kind == AudioSourceKind.Microphone;
        SourceSystem.IsChecked = kind == AudioSourceKind.System;
        SourceCombined.IsChecked = kind == AudioSourceKind.Combined;
        UpdateSourceHint();
    }

    /// <summary>
    /// When no radio is ticked, Microphone is assumed.
    /// </summary>
    private AudioSourceKind SelectedSource =>
        SourceSystem.IsChecked == true ? AudioSourceKind.System
        : SourceCombined.IsChecked == true ? AudioSourceKind.Combined
        : AudioSourceKind.Microphone;

    private void UpdateSourceHint()
    {
        // Does nothing while the hint block is still null.
        if (SourceHint is null) return;
        // The per-source line comes first, followed by the two notes that hold for every source.
        SourceHint.Text = (SelectedSource switch
        {
            AudioSourceKind.System   => "Zeichnet alles auf, was der PC über das gewählte Wiedergabegerät ausgibt (z. B. die Gegenseite eines Calls).",
            AudioSourceKind.Combined => "Mischt Mikrofon und System-Audio synchron – ideal für Meetings und Calls.",
            _                        => "Zeichnet nur das Mikrofon auf – ideal für Diktate."
        }) + "\n\nModi mit der Option „Meeting-Modus“ nehmen unabhängig von dieser Einstellung immer Mikrofon und System-Audio auf." +
             "\n\nTipp für Calls: Kopfhörer verwenden – sonst nimmt das Mikrofon die Lautsprecher ein zweites Mal auf.";
    }
}
