/*
 * Drives the history detail pane and the audio import panel of the settings window. Selecting a
 * record goes through ShowRecord, which fills the metadata, tech info, speaker list, player and
 * text view, and enables actions depending on whether the audio file still exists and a raw
 * transcript is present. The text-view radio buttons share _rawViewForced and
 * _selectingDetailView, so switches made by code can be told apart from user clicks. An import
 * runs from BrowseImportFile or StartImport through SelectImportFileAsync, which probes the file,
 * and then RunImportAsync, which validates the meeting time and hands the file to the
 * orchestrator. OnProgressChanged and RefreshImportState keep the progress panel and buttons in
 * step with _importProgress, _importRunning and the orchestrator state.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Speakers;

namespace SpeakLord.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Central entry for the detail pane: a null record clears the pane and hides record-specific
    /// actions; otherwise every control is refilled from the record.
    /// </summary>
    private void ShowRecord(SessionRecord? record)
    {
        _selectedRecord = record;
        HistoryDetail.IsEnabled = record != null;
        // The speaker result is collapsed only when a different record id arrives, so showing the
        // same record again (for example after a list refresh) keeps a visible result in place.
        if (_detailSpeakerRecordId != record?.Id)
        {
            DetailSpeakerResult.Visibility = Visibility.Collapsed;
            _detailSpeakerRecordId = record?.Id;
        }
        // LoadDetailSpeakers reads _selectedRecord rather than taking a parameter, so the
        // assignment above must happen first.
        LoadDetailSpeakers();
        ShowDetailTags(record);

        if (record == null)
        {
            DetailMeta.Text = "Eintrag auswählen, um Details zu sehen.";
            DetailTechExpander.Visibility = Visibility.Collapsed;
            DetailText.Text = string.Empty;
            RetryRecordButton.Visibility = Visibility.Collapsed;
            LoadPlayer(null, false);
            return;
        }

        // Audio counts as present only when a path is stored and the file still exists on disk;
        // this one flag feeds the audio text, the player and the retry and retranscribe buttons.
        var hasAudio = !string.IsNullOrEmpty(record.AudioPath) && File.Exists(record.AudioPath);
        var audioState = DescribeAudioState(record, hasAudio);
        var meta = $"{record.CreatedLabel}  ·  {record.ModeName}  ·  {record.WorkflowLabel}  ·  {record.DurationLabel}  ·  {record.AudioSource}";
        meta += "\n" + audioState;
        if (record.IsFailed) meta += "\n⚠ " + record.ErrorMessage;
        DetailMeta.Text = meta;
        // SetResourceReference binds the brush by key, so the colour follows later changes to that
        // resource instead of freezing the current brush.
        DetailMeta.SetResourceReference(TextBlock.ForegroundProperty, record.IsFailed ? "WarningTextBrush" : "TextDimBrush");

        var tech = new List<string>();
        if (!string.IsNullOrEmpty(record.SttModel)) tech.Add($"STT: {record.SttProvider} / {record.SttModel}");
        if (!string.IsNullOrEmpty(record.LlmModel)) tech.Add($"LLM: {record.LlmProvider} / {record.LlmModel}");
        DetailTech.Text = string.Join("\n", tech);
        DetailTechExpander.Visibility = tech.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        LoadPlayer(record, hasAudio);

        // Fehlt der Originaltext, verschwindet dessen Ansicht; war sie gewählt, zeigt die
        // Detailansicht stattdessen das Ergebnis.
        ViewOriginal.Visibility = string.IsNullOrEmpty(record.OriginalText) ? Visibility.Collapsed : Visibility.Visible;
        // Hiding a checked radio button would leave no visible view selected, so the selection
        // moves to the result view.
        if (ViewOriginal.Visibility != Visibility.Visible && ViewOriginal.IsChecked == true) ViewResult.IsChecked = true;

        // Fehlt das Ergebnis (fehlgeschlagene Session ohne Formatierung), wird die Rohtextansicht
        // gezeigt – ein von Hand zurückgestellter Schalter bleibt aber gewählt, sobald eine
        // Formatierung vorhanden ist.
        switch (ResolveRawView(record.IsFailed && string.IsNullOrEmpty(record.ResultText), ViewRaw.IsChecked == true, _rawViewForced))
        {
            // Marking the raw view as forced lets ResolveRawView switch back to the result
            // automatically once a result exists, without overriding a raw view the user chose.
            case RawViewSwitch.ShowRaw:
                SelectDetailView(ViewRaw);
                _rawViewForced = true;
                break;
            case RawViewSwitch.BackToResult:
                SelectDetailView(ViewResult);
                _rawViewForced = false;
                break;
        }
        UpdateDetailText();
        // Reprocessing only needs a raw transcript; a transcript that is only whitespace counts as
        // missing.
        var canReprocess = !string.IsNullOrWhiteSpace(record.RawTranscript);

        OpenMarkdownButton.IsEnabled = !string.IsNullOrEmpty(record.MarkdownPath) && File.Exists(record.MarkdownPath);
        // Copy stays usable without a result because CopyResult_Click falls back to the raw
        // transcript.
        CopyResultButton.IsEnabled = !string.IsNullOrEmpty(record.ResultText) || canReprocess;
        // Retry is offered only for failed records that still have something to work from: either
        // the audio or a transcript.
        RetryRecordButton.Visibility = record.IsFailed && (hasAudio || canReprocess) ? Visibility.Visible : Visibility.Collapsed;
        ReprocessButton.IsEnabled = canReprocess;
        ReprocessMode.IsEnabled = canReprocess;
        // Failed records are excluded here; they go through the retry button instead of
        // retranscription.
        var canRecreateAudio = hasAudio && !record.IsFailed;
        RetranscribeButton.IsEnabled = canRecreateAudio;
        // Speaker identification is also blocked for the Edit workflow, matching the rule in
        // Retranscribe_Click.
        IdentifySpeakersButton.IsEnabled = canRecreateAudio && record.Workflow != Workflows.Edit;
    }

    /// <summary>
    /// Picks one of four texts. With no audio, the text says the audio-based actions are
    /// unavailable. A failed record is checked before the retention setting, so it never shows a
    /// deletion date. Otherwise the retention days decide: negative means kept forever, zero means
    /// the next cleanup, and a positive value is added to AudioKeptSince. For example, 30 days
    /// gives that date plus 30, formatted as dd.MM.yyyy.
    /// </summary>
    private string DescribeAudioState(SessionRecord record, bool hasAudio)
    {
        if (!hasAudio)
            return "Aufnahme: nicht mehr vorhanden – „Neu transkribieren“ und „Sprecher erkennen“ sind dafür nicht möglich.";

        if (record.IsFailed)
            return "Aufnahme: vorhanden (bleibt, bis die Session verarbeitet oder gelöscht wurde).";

        var days = _storage.Settings.EffectiveAudioRetentionDays;
        return days < 0
            ? "Aufnahme: vorhanden (wird dauerhaft aufbewahrt)."
            : days == 0
                ? "Aufnahme: vorhanden (wird beim nächsten Aufräumen gelöscht)."
                : $"Aufnahme: vorhanden bis {OrchestratorService.AudioKeptSince(record).AddDays(days):dd.MM.yyyy}.";
    }

    /// <summary>
    /// Rebuilds the speaker rows for the selected record. Profiles are fetched only when the
    /// session has speakers, because they serve only the name-twin lookup; a load failure is logged
    /// and leaves the lists empty.
    /// </summary>
    private void LoadDetailSpeakers()
    {
        var record = _selectedRecord;
        var speakers = new List<SessionSpeaker>();
        var profiles = new List<SpeakerProfile>();
        // With no record, both lists stay empty, which hides the speaker tab further down.
        if (record != null) try
        {
            speakers = _speakers!.Profiles.GetSessionSpeakers(record.Id);
            if (speakers.Count > 0) profiles = _speakers.Profiles.GetAll();
        }
        catch (Exception ex) { SpeakLord.Infrastructure.Log.Warn("Stimmen der Session konnten nicht geladen werden.", ex); }

        // Names still being edited in the current rows are read before ItemsSource is replaced,
        // and then reapplied to the new rows.
        var pending = PendingSpeakerNames(DetailSpeakers.ItemsSource);
        // Rows are sorted by speaking time in descending order, so the most active voice comes
        // first.
        var rows = speakers.OrderByDescending(s => s.SpeechSeconds).Select(s =>
        {
            // A clip needs the session audio; the same flag also chooses the tooltip text below.
            var hasClip = record != null && SpeakerService.HasClip(s, record.AudioPath);
            return new SpeakerRow
            {
                Id = s.Profile.Id,
                EditName = s.Profile.Name,
                OriginalName = s.Profile.Name,
                FindTwin = (id, name) => FindTwin(profiles, id, name),
                SpeechLabel = TextUtil.FormatDuration(TimeSpan.FromSeconds(s.SpeechSeconds)),
                IsNew = !s.Profile.IsNamed,
                Session = s,
                SessionAudioPath = record!.AudioPath,
                HasClip = hasClip,
                ClipToolTip = hasClip ? "Hörprobe dieser Stimme aus der Aufnahme abspielen" : "Keine Hörprobe verfügbar – die Aufnahme ist nicht mehr vorhanden."
            };
        }).ToList();
        RestorePendingSpeakerNames(rows, pending);
        DetailSpeakers.ItemsSource = rows;
        ViewSpeakers.Content = rows.Count == 0
            ? "Stimmen"
            : $"Stimmen · {rows.Count}";
        // The speaker tab is hidden when there are no rows; if it was selected, the view falls
        // back to the result so a hidden tab is never left checked.
        ViewSpeakers.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (rows.Count == 0 && ViewSpeakers.IsChecked == true) SelectDetailView(ViewResult);
        // _openSpeakersForRecord is a one-shot request: it is cleared as soon as its record loads,
        // and the tab opens only if that record actually has speakers.
        if (record != null && record.Id == _openSpeakersForRecord)
        {
            _openSpeakersForRecord = null;
            if (rows.Count > 0) SelectDetailView(ViewSpeakers);
        }
    }

    /// <summary>
    /// Always asks for speaker separation; the returned task is not awaited, and failures are
    /// reported inside RetranscribeSelectedAsync.
    /// </summary>
    private void IdentifySpeakers_Click(object sender, RoutedEventArgs e) =>
        RetranscribeSelectedAsync(true);

    /// <summary>
    /// Separation is chosen when the session already has speakers or its mode separates speakers,
    /// but never for Edit-workflow sessions.
    /// </summary>
    private void Retranscribe_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRecord == null) return;
        // Hat die Session bereits Stimmen oder trennt ihr Modus Stimmen, wird beim
        // Neu-Transkribieren wieder getrennt – außer bei Sessions im Workflow „edit“.
        var hasSpeakers = _speakers!.Profiles.GetSessionSpeakers(_selectedRecord.Id).Count > 0
            || _storage.FindMode(_selectedRecord.ModeId)?.IdentifySpeakers == true;
        _ = RetranscribeSelectedAsync(hasSpeakers && _selectedRecord.Workflow != Workflows.Edit);
    }

    /// <summary>
    /// The record is captured once at the start, so a selection change while dialogs are open does
    /// not change which record gets retranscribed.
    /// </summary>
    private async Task RetranscribeSelectedAsync(bool identifySpeakers)
    {
        var record = _selectedRecord;
        if (record == null) return;
        // Without the local models, the user is sent to the API settings page instead of starting
        // a run that needs them.
        if (identifySpeakers && !SpeakerService.ModelsInstalled)
        {
            MessageBox.Show(this, "Für die Sprecher-Erkennung fehlen noch die lokalen Modelle. Du kannst sie unter „KI / API“ ganz oben herunterladen.",
                "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Information);
            ShowPage(SettingsPages.Api);
            return;
        }
        var text = (identifySpeakers
            ? "Die Aufnahme wird lokal nach Stimmen getrennt und dafür neu transkribiert."
            : "Die Aufnahme wird mit den aktuellen Einstellungen neu transkribiert.")
            + "\nTranskript und Ergebnis dieses Eintrags werden ersetzt, sobald das neue Ergebnis vorliegt.";
        if (MessageBox.Show(this, text,
                identifySpeakers
                    ? "Sprecher erkennen"
                    : "Neu transkribieren",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // Pending settings edits are flushed and playback is stopped before the orchestrator takes
        // over the record and its audio file.
        FlushSave();
        StopPlayback(false);
        // A false return means the orchestrator declined the run; the message names the possible
        // reasons.
        if (!await _orchestrator!.RetranscribeAsync(record, identifySpeakers))
            MessageBox.Show(this, "Das geht gerade nicht: Entweder läuft eine Aufnahme oder Verarbeitung, oder die Aufnahme dieser Session ist nicht mehr vorhanden.", "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Der Rohtext ersetzt die Ergebnisansicht, wenn das Ergebnis nicht vorhanden ist
    /// (fehlgeschlagene Session). Liegt wieder ein Ergebnis vor, kehrt nur eine so erzwungene
    /// Rohtextansicht zum Ergebnis zurück; eine vom Nutzer gewählte bleibt bestehen.
    /// </summary>
    internal static RawViewSwitch ResolveRawView(bool needsRaw, bool rawSelected, bool rawWasForced) =>
        needsRaw ? (rawSelected ? RawViewSwitch.Keep : RawViewSwitch.ShowRaw)
            : rawWasForced && rawSelected ? RawViewSwitch.BackToResult : RawViewSwitch.Keep;

    /// <summary>Stellt die Detailansicht um, ohne eine Nutzerauswahl zu registrieren.</summary>
    private void SelectDetailView(RadioButton view)
    {
        // The flag tells DetailView_Changed that this check comes from code, so the forced-raw
        // marker survives; finally resets the flag even if a handler throws.
        _selectingDetailView = true;
        try { view.IsChecked = true; }
        finally { _selectingDetailView = false; }
    }

    private void DetailView_Changed(object sender, RoutedEventArgs e)
    {
        // Only a real user click clears the forced marker, which makes a raw view chosen by hand
        // stick.
        if (!_selectingDetailView) _rawViewForced = false;
        UpdateDetailText();
    }

    private void UpdateDetailText()
    {
        // Checked events can fire while the XAML is still loading, before these named elements
        // exist.
        if (DetailText == null || DetailSpeakersView == null) return;
        // Die Sprecheransicht zeigt die zugeordneten Stimmen anstelle des Textes.
        var speakersView = ViewSpeakers.IsChecked == true;
        DetailSpeakersView.Visibility = speakersView ? Visibility.Visible : Visibility.Collapsed;
        DetailText.Visibility = speakersView ? Visibility.Collapsed : Visibility.Visible;
        if (_selectedRecord == null || speakersView) return;
        // Priority is raw, then original, then result; the original text may be null, so it falls
        // back to an empty string.
        DetailText.Text = ViewRaw.IsChecked == true ? _selectedRecord.RawTranscript
            : ViewOriginal.IsChecked == true ? _selectedRecord.OriginalText ?? string.Empty
            : _selectedRecord.ResultText;
        // Jeder Wechsel der Fassung beginnt oben.
        DetailText.ScrollToHome();
    }

    private void OpenMarkdown_Click(object sender, RoutedEventArgs e)
    {
        // The file is checked again at click time because it may have been removed since the
        // button was enabled.
        if (_selectedRecord?.MarkdownPath is { } markdown && File.Exists(markdown)) OpenWithShell(markdown);
    }

    private void CopyResult_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRecord == null) return;
        // An empty result falls back to the raw transcript, the same condition that enabled the
        // button.
        var text = string.IsNullOrEmpty(_selectedRecord.ResultText) ? _selectedRecord.RawTranscript : _selectedRecord.ResultText;
        var ok = ClipboardContextService.CopyToClipboard(text);
        // The button's real content is captured only once, so a second click during the feedback
        // does not store "✓ Kopiert" as the content to restore.
        _copyResultContent ??= CopyResultButton.Content;
        CopyResultButton.Content = ok ? "✓ Kopiert" : "✗ Zwischenablage gesperrt";
        // One timer is created lazily and reused; stopping it before restarting means repeated
        // clicks extend the feedback instead of stacking resets (1.5 s on success, 3 s when the
        // clipboard is locked).
        if (_copyResultReset == null)
        {
            _copyResultReset = new DispatcherTimer();
            _copyResultReset.Tick += (_, __) => { _copyResultReset.Stop(); CopyResultButton.Content = _copyResultContent; };
        }
        _copyResultReset.Stop();
        _copyResultReset.Interval = TimeSpan.FromSeconds(ok ? 1.5 : 3.0);
        _copyResultReset.Start();
    }

    private async void RetryRecord_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRecord == null) return;
        FlushSave();
        // A false return means the orchestrator is busy with a recording or processing run.
        if (!await _orchestrator!.RetryRecordAsync(_selectedRecord))
            MessageBox.Show(this, "Es läuft gerade eine Aufnahme oder Verarbeitung. Bitte anschließend erneut versuchen.", "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void Reprocess_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless a VoiceMode is selected in the combo box; a clone is passed so
        // the orchestrator does not get the list item itself.
        if (_selectedRecord == null || ReprocessMode.SelectedItem is not VoiceMode mode) return;
        FlushSave();
        if (!await _orchestrator!.ReprocessAsync(_selectedRecord, mode.Clone()))
            MessageBox.Show(this, "Es läuft gerade eine Aufnahme oder Verarbeitung. Bitte anschließend erneut versuchen.", "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void DeleteRecord_Click(object sender, RoutedEventArgs e)
    {
        // A multi-selection is used only when it holds more than one record; otherwise the current
        // detail record is deleted. For example, one highlighted row plus a different
        // _selectedRecord deletes the detail record.
        var selected = HistoryList.SelectedItems.OfType<SessionRecord>().ToList();
        if (selected.Count <= 1) selected = _selectedRecord == null ? new List<SessionRecord>() : new List<SessionRecord> { _selectedRecord };
        if (selected.Count == 0) return;
        // Counts only audio files that really exist, for the confirmation text; for example, 3
        // records with 1 existing file give "Die zugehörige Aufnahme (1)".
        var withAudio = selected.Count(r => !string.IsNullOrEmpty(r.AudioPath) && File.Exists(r.AudioPath));
        var suffix = withAudio == 0 ? string.Empty
            : selected.Count == 1 ? "\nDie zugehörige Aufnahme wird ebenfalls gelöscht."
              : withAudio == 1 ? "\nDie zugehörige Aufnahme (1) wird ebenfalls gelöscht."
              : $"\nDie zugehörigen Aufnahmen ({withAudio}) werden ebenfalls gelöscht.";
        var message = (selected.Count == 1 ? "Diesen Verlaufseintrag löschen?" : $"Diese {selected.Count} Verlaufseinträge löschen?") + suffix
            + (selected.Count == 1 ? "\nEine bereits erstellte Markdown-Datei bleibt erhalten." : "\nBereits erstellte Markdown-Dateien bleiben erhalten.");
        if (MessageBox.Show(this, message,
                selected.Count == 1 ? "Eintrag löschen" : "Einträge löschen", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // Playback is stopped and the selection cleared before any files are removed, so the
        // player does not hold a file that is being deleted.
        StopPlayback(true);
        _selectedRecord = null;
        // Null tags become an empty list so every candidate carries a tag collection.
        var candidates = selected.Select(r => new HistoryStore.DeletionCandidate(r.Id, r.AudioPath, r.MarkdownPath, r.Tags ?? [])).ToList();
        try
        {
            // includeMarkdown is false, matching the confirmation text that Markdown files are
            // kept; session speaker links are cleared through the callback for each id.
            HistoryCleanup.Delete(_history!, candidates, includeMarkdown: false, clearSpeakers: id => _speakers!.Profiles.ClearSession(id));
        }
        catch (Exception ex) { SpeakLord.Infrastructure.Log.Error("Verlaufseintrag konnte nicht gelöscht werden.", ex); }
    }

    // ---------- Fortschritt ----------

    private void OnProgressChanged(ProgressInfo info)
    {
        // Progress can arrive before the panel's XAML elements exist.
        if (ImportProgressPanel == null) return;
        var wasImporting = _importProgress != null;
        // Only import progress counts; any other progress, or null, is treated as no import
        // running.
        _importProgress = info?.Imported == true ? info : null;
        // Button state is refreshed only when an import starts or ends, not on every progress
        // tick.
        if (wasImporting != (_importProgress != null)) RefreshImportState();
        if (_importProgress is not { } progress)
        {
            _importClock.Stop();
            ImportProgressPanel.Visibility = Visibility.Collapsed;
            // Passing null removes the running animation, otherwise the direct ScaleX assignment
            // would be hidden by the animated value.
            ImportProgressScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
            ImportProgressScale.ScaleX = 0;
            return;
        }
        ImportProgressPanel.Visibility = Visibility.Visible;
        ImportSteps.ItemsSource = BuildImportSteps(progress);
        ImportProgressStage.Text = progress.StepLabel.Length > 0
            ? progress.StepLabel + "  ·  " + progress.Status
            : progress.Status;
        // The fraction is shown as a whole percentage, for example 0.456 becomes "46 %".
        ImportProgressPercent.Text = $"{progress.Fraction * 100:0} %";
        // The first update of an import jumps straight to its value (0 ms); later updates animate
        // over 350 ms. The fraction is clamped to 0–1 so the bar never overflows.
        ImportProgressScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(Math.Clamp(progress.Fraction, 0.0, 1.0), TimeSpan.FromMilliseconds(wasImporting ? 350 : 0)));
        UpdateImportElapsed();
        // The elapsed-time clock is started only once per import and stopped when progress ends.
        if (!_importClock.IsEnabled) _importClock.Start();
    }

    /// <summary>
    /// Step is 1-based: stages before it get 2 (done), the stage at it gets 1 (current), and later
    /// ones get 0. With three stages and Step 2 the states are 2, 1, 0. Missing stages give an
    /// empty list.
    /// </summary>
    internal static IReadOnlyList<ImportStepItem> BuildImportSteps(ProgressInfo progress) =>
        (progress.Stages ?? [])
        .Select((stage, index) => new ImportStepItem(ProgressInfo.StageLabel(stage),
            index + 1 < progress.Step ? 2 : index + 1 == progress.Step ? 1 : 0)).ToList();

    private void UpdateImportElapsed()
    {
        if (_importProgress is not { } progress) return;
        // Elapsed time is measured against DateTime.UtcNow, so StartedAt must be in the same time
        // base.
        var elapsed = DateTime.UtcNow - progress.StartedAt;
        ImportProgressInfo.Text = "Läuft seit " + TextUtil.FormatDuration(elapsed) + ". Dieses Fenster kannst du währenddessen schließen – der Fortschritt steht auch im Popup am Bildschirmrand.";
    }

    // ---------- Audio importieren ----------

    public void BrowseImportFile()
    {
        // File selection is ignored while an import runs, so the path cannot change mid-run.
        if (_importRunning) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Audiodatei eines Meetings auswählen",
            Filter = AudioImportService.DialogFilter,
            CheckFileExists = true
        };
        // The probe task is not awaited; SelectImportFileAsync handles its own errors and updates
        // the panel itself.
        if (dialog.ShowDialog(this) == true) SelectImportFileAsync(dialog.FileName);
    }

    /// <summary>
    /// Entry point for a path given outside the dialog; because this is async void, every exception
    /// is caught here and shown in the panel instead of escaping.
    /// </summary>
    public async void StartImport(string path)
    {
        try
        {
            // The import runs only if the file was probed successfully.
            if (await SelectImportFileAsync(path)) await RunImportAsync();
        }
        catch (Exception ex)
        {
            SpeakLord.Infrastructure.Log.ErrorWithoutContent("Import über die Kommandozeile fehlgeschlagen.", ex);
            ShowImportResult(ex.Message, "DangerBrush");
        }
    }

    private async Task<bool> SelectImportFileAsync(string path)
    {
        if (_importRunning) return false;
        // The path is cleared first and set only after a successful probe, so the start button
        // stays disabled while probing or after a failure.
        _importPath = null;
        ShowImportResult(null);
        ImportFileText.Text = Path.GetFileName(path);
        ImportFileInfo.Text = "Lese Dateidaten…";
        RefreshImportState();
        try
        {
            // Probing runs on a worker thread so the window stays responsive while the file is
            // read.
            var info = await Task.Run(() => _importProbe.Probe(path));
            _importPath = path;
            // Size is shown in MB with at most one decimal, for example 1,572,864 bytes become
            // "1.5".
            ImportFileInfo.Text = $"{TextUtil.FormatDuration(info.Duration)} Dauer  ·  {info.Bytes / 1024.0 / 1024.0:0.#} MB  ·  {Path.GetDirectoryName(path)}";
            ImportDate.Text = info.RecordedAt.ToString("dd.MM.yyyy", German);
            ImportTime.Text = info.RecordedAt.ToString("HH:mm", German);
            return true;
        }
        catch (Exception ex)
        {
            ImportFileInfo.Text = "Diese Datei lässt sich nicht verarbeiten.";
            ShowImportResult(ex.Message, "DangerBrush");
            return false;
        }
        finally { RefreshImportState(); }
    }

    /// <summary>
    /// Liest Datum und Beginn der Aufnahme. Sind beide Felder leer, gilt das als gültig und
    /// <paramref name="result"/> bleibt <c>null</c>; eine Uhrzeit ohne Datum ist ungültig.
    /// Separat von der WPF-Oberfläche, damit sie testbar bleibt; <paramref name="result"/> ist
    /// im Fehlerfall <c>null</c>.
    /// </summary>
    internal static bool TryReadMeetingTime(string date, string time, out DateTime? result)
    {
        result = null;
        date = date.Trim();
        time = time.Trim();
        // Two empty fields mean no meeting time was given and are accepted with a null result.
        if (date.Length == 0 && time.Length == 0) return true;
        if (date.Length == 0) return false;
        // A date alone is parsed by itself; with a time, both are joined with a space and must
        // match one of MeetingTimeFormats under the German culture.
        if (!DateTime.TryParseExact(time.Length == 0 ? date : date + " " + time, MeetingTimeFormats, German,
                System.Globalization.DateTimeStyles.None, out var parsed))
            return false;
        result = parsed;
        return true;
    }

    /// <summary>
    /// Refuses to start without a probed file or while another import runs; an invalid date or time
    /// stops the run before anything else changes.
    /// </summary>
    private async Task RunImportAsync()
    {
        var path = _importPath;
        if (path == null || _importRunning) return;
        if (!TryReadMeetingTime(ImportDate.Text, ImportTime.Text, out var meetingTime))
        {
            ShowImportResult("Bitte das Datum als TT.MM.JJJJ und den Beginn als HH:MM angeben (oder beide Felder leeren).", "DangerBrush");
            return;
        }
        FlushSave();
        // The running flag is set before the await and cleared in finally, so a failed import
        // never leaves the panel locked.
        _importRunning = true;
        RefreshImportState();
        ShowImportResult(null);
        ImportResult result;
        try { result = await _orchestrator!.ImportAsync(path, (ImportMode.SelectedItem as VoiceMode)?.Id, meetingTime, SessionTags.Parse(ImportTags.Text)); }
        catch (Exception ex) { SpeakLord.Infrastructure.Log.ErrorWithoutContent("Import fehlgeschlagen.", ex); result = new ImportResult(ImportStatus.Rejected, ex.Message, 0); }
        finally { _importRunning = false; }
        // The form is reset only when a history record was created; otherwise the file and times
        // stay so the user can correct and retry.
        if (result.RecordId != 0)
        {
            _importPath = null;
            ImportFileText.Text = "Audiodatei hierher ziehen oder auswählen";
            ImportFileInfo.Text = string.Empty;
            ImportDate.Text = string.Empty;
            ImportTime.Text = string.Empty;
        }
        switch (result.Status)
        {
            case ImportStatus.Completed:
                ShowImportResult("✓ Verarbeitet. Protokoll und Transkript stehen im Verlauf – dort lassen sich auch die Stimmen anhören und benennen.", "SuccessTextBrush");
                break;
            case ImportStatus.Cancelled:
                ShowImportResult(result.RecordId != 0
                    ? "Abgebrochen. Der Eintrag steht unten in der Liste und lässt sich im Verlauf mit „Erneut versuchen“ fortsetzen."
                    : "Abgebrochen.", "WarningTextBrush");
                break;
            // Only a failure that left a record can be resumed with retry; a failure without a
            // record falls to the default branch.
            case ImportStatus.Failed when result.RecordId != 0:
                ShowImportResult("Die Verarbeitung ist fehlgeschlagen"
                    + (string.IsNullOrWhiteSpace(result.Message) ? "." : ": " + TextUtil.Truncate(result.Message, 300))
                    + " Der Eintrag steht unten in der Liste und lässt sich im Verlauf mit „Erneut versuchen“ fortsetzen.", "DangerBrush");
                break;
            default:
                ShowImportResult(result.Message ?? "Die Datei konnte nicht verarbeitet werden.", "DangerBrush");
                break;
        }
        RefreshImportState();
        // The import list is reloaded without awaiting, so it can show the new entry.
        LoadImportsAsync();
    }

    /// <summary>
    /// A null or empty message hides the text; the brush key selects the colour resource.
    /// </summary>
    private void ShowImportResult(string? message, string brushKey = "TextBrush")
    {
        ImportResultText.Text = message ?? string.Empty;
        ImportResultText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        ImportResultText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshImportState()
    {
        if (ImportStartButton == null) return;
        // Error counts as idle too.
        var idle = _orchestrator!.State is AppState.Idle or AppState.Error;
        // Start needs a probed file, no running import and an idle orchestrator.
        ImportStartButton.IsEnabled = _importPath != null && !_importRunning && idle;
        // A tooltip explains a disabled button only when no import is running; while running there
        // is no tooltip.
        ImportStartButton.ToolTip = ImportStartButton.IsEnabled || _importRunning ? null
            : !idle ? "Es läuft gerade eine Aufnahme oder Verarbeitung."
            : "Wähle zuerst eine Audiodatei aus.";
        ImportBrowseButton.IsEnabled = !_importRunning;
        // Cancel also stays visible while progress is reported but the local running flag is not
        // set, for example for an import started elsewhere.
        ImportCancelButton.Visibility = _importRunning || _importProgress != null ? Visibility.Visible : Visibility.Collapsed;
        ImportModelsWarning.Visibility = SpeakerService.ModelsInstalled ? Visibility.Collapsed : Visibility.Visible;
    }
}
