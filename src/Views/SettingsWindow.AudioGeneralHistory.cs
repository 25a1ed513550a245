/*
 * Backs the audio, general and history pages of the settings window: Load methods fill controls
 * from the stored settings, Apply methods copy control values back into `_storage.Settings`, and
 * event handlers react to user changes. The `_loading` flag stops change handlers from marking
 * settings dirty while controls are set from code. Code that sets controls saves and restores that
 * flag rather than clearing it. Shortening retention runs a confirm, save and purge sequence
 * guarded by `_retentionPending`. History loads run the search on a pool task, drop results whose
 * filters changed meanwhile, then rebuild a grouped view and restore the selection.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Views;

public partial class SettingsWindow
{
    private async Task LoadDevicesAsync()
    {
        try
        {
            // Device enumeration runs on the thread pool. The await resumes on the UI thread,
            // where the combos are filled.
            var (inputs, outputs) = await Task.Run(() => (AudioCaptureService.GetInputDevices(), AudioCaptureService.GetOutputDevices()));
            // The previous flag is restored instead of being reset to false. A call made during
            // the initial load therefore still sees `_loading` as true when it returns.
            var wasLoading = _loading;
            _loading = true;
            try
            {
                var audio = _storage.Settings.Audio;
                MicCombo.ItemsSource = inputs;
                // Falls back to the first device when the stored id is not in the list. If the
                // list is empty, `inputs[0]` throws and the outer catch logs it.
                MicCombo.SelectedItem = inputs.FirstOrDefault(d => d.Id == audio.MicrophoneDeviceId) ?? inputs[0];
                OutputCombo.ItemsSource = outputs;
                OutputCombo.SelectedItem = outputs.FirstOrDefault(d => d.Id == audio.OutputDeviceId) ?? outputs[0];
            }
            finally
            {
                _loading = wasLoading;
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged. The combos keep whatever they showed before.
            Log.Warn("Geräteliste konnte nicht geladen werden.", ex);
        }
    }

    private void RefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        // The task can be discarded because `LoadDevicesAsync` catches its own exceptions.
        _ = LoadDevicesAsync();
    }

    private void Audio_Changed(object sender, RoutedEventArgs e)
    {
        // The hint is updated before the `_loading` check, so it also follows changes made from
        // code during loading.
        UpdateSourceHint();
        if (_loading) return;
        // A running level test keeps the device choice it started with, so any audio change stops
        // it.
        if (_levelTestRunning) StopLevelTest(null);
        MarkSettingsDirty();
    }

    private void ApplyAudio()
    {
        var audio = _storage.Settings.Audio;
        audio.Source = SelectedSource;
        audio.PlaySounds = PlaySoundsCheck.IsChecked == true;
        // When nothing is selected, the pattern checks leave the stored device id unchanged.
        if (MicCombo.SelectedItem is AudioDeviceInfo mic) audio.MicrophoneDeviceId = mic.Id;
        if (OutputCombo.SelectedItem is AudioDeviceInfo output) audio.OutputDeviceId = output.Id;
    }

    private async void LevelTest_Click(object sender, RoutedEventArgs e)
    {
        if (_levelTestRunning)
        {
            StopLevelTest(null);
            return;
        }

        // This temporary `AudioSettings` is built from the current controls. The test can then use
        // unsaved selections without writing to `_storage`.
        var audio = new AudioSettings
        {
            Source = SelectedSource,
            MicrophoneDeviceId = (MicCombo.SelectedItem as AudioDeviceInfo)?.Id,
            OutputDeviceId = (OutputCombo.SelectedItem as AudioDeviceInfo)?.Id
        };
        // The button is disabled while `Start` runs on the pool, so a second click cannot start a
        // second test.
        LevelTestButton.IsEnabled = false;
        try
        {
            await Task.Run(() => _testAudio.Start(audio, null));
            // The running flag is set only after `Start` returns without throwing. On failure the
            // flag stays false and the status shows the exception message.
            _levelTestRunning = true;
            _testLevels.Reset();
            TestMeter.Reset();
            _levelTimer.Start();
            LevelTestButton.Content = "Pegeltest stoppen";
            SetLevelTestStatus("Test läuft – sprich etwas bzw. spiele etwas ab. Die Balken sollten deutlich ausschlagen.");
        }
        catch (Exception ex)
        {
            SetLevelTestStatus("Pegeltest nicht möglich: " + ex.Message);
        }
        finally
        {
            LevelTestButton.IsEnabled = true;
        }
    }

    private void StopLevelTest(string? message = null)
    {
        // The early return lets both the button and `Audio_Changed` call this repeatedly without
        // effect.
        if (!_levelTestRunning) return;
        _levelTestRunning = false;
        _levelTimer.Stop();
        // Asynchron: der Stopp des Geräts soll die Oberfläche nicht einfrieren.
        _ = Task.Run(() => _testAudio.Cancel());
        LevelTestButton.Content = "Pegeltest starten";
        // Passing null collapses the status line through `SetLevelTestStatus`.
        SetLevelTestStatus(message);
        TestMeter.Reset();
    }

    private void SetLevelTestStatus(string? text)
    {
        LevelTestStatus.Text = text ?? string.Empty;
        LevelTestStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ChimePreview_Click(object sender, RoutedEventArgs e)
    {
        // The sender's `Tag` must hold a `ChimeCue` name. A missing tag, an unparsable value or a
        // null `_chimes` does nothing.
        if (_chimes != null && sender is FrameworkElement { Tag: string tag } && Enum.TryParse(tag, out ChimeCue cue))
        {
            _chimes.Preview(cue);
        }
    }

    // ── Allgemein ──────────────────────────────────────────────────────────────

    private void LoadGeneral()
    {
        var s = _storage.Settings;
        HotkeyRecorder.Hotkey = s.Hotkey;
        EscCancelsCheck.IsChecked = s.EscCancelsRecording;
        MarkdownCheck.IsChecked = s.MarkdownEnabled;
        ExportDirBox.Text = _storage.ExportDirectory;
        SelectRetention(s.EffectiveAudioRetentionDays);
        UpdateModeCombo.SelectedIndex = (int)s.UpdateMode;
        // A flag file forces offline mode on. The box shows as checked and disabled, and
        // `ApplyGeneral` then leaves `OfflineMode` untouched.
        OfflineModeCheck.IsChecked = s.OfflineMode || NetworkGuard.ForcedByFile;
        OfflineModeCheck.IsEnabled = !NetworkGuard.ForcedByFile;
        if (NetworkGuard.ForcedByFile)
            OfflineModeHint.Text = "Fest eingeschaltet – durch die Datei offline.flag neben SpeakLord.exe.\n\nSpeakLord baut keine Verbindung auf, die diesen PC verlässt. Erlaubt sind nur KI-Dienste auf diesem PC.";
        RefreshUpdateStatus();
        DetectSelectionCheck.IsChecked = s.DetectSelection;
        // Index 1 means CtrlC and every other index means CtrlInsert. This must match ApplyGeneral.
        CopyKeyCombo.SelectedIndex = s.SelectionCopyKey == SelectionCopyKey.CtrlC ? 1 : 0;
        ExcludedProcessesBox.Text = string.Join(", ", s.SelectionExcludedProcesses);
        RestoreClipboardCheck.IsChecked = s.RestoreClipboardAfterPaste;
        EditPromptAdditionBox.Text = s.EditPromptAddition;
        AutostartCheck.IsChecked = IsAutostartEnabled();
        ReadyNoticeCheck.IsChecked = s.ShowReadyNotice;
        DataDirText.Text = "Datenordner: " + AppPaths.DataDir;
        // Aussehen: ohne gespeichertes Feld gilt der Standardwert.
        var theme = s.Theme.GetValueOrDefault();
        ThemeLight.IsChecked = theme == AppTheme.Light;
        ThemeDark.IsChecked = theme == AppTheme.Dark;
        ThemeSystem.IsChecked = theme == AppTheme.System;
    }

    /// <summary>
    /// Light wins if several boxes are checked. With neither Light nor Dark checked, the result is
    /// System.
    /// </summary>
    private AppTheme SelectedTheme() =>
        ThemeLight.IsChecked == true ? AppTheme.Light
        : ThemeDark.IsChecked == true ? AppTheme.Dark
        : AppTheme.System;

    private void Theme_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // The theme is stored and applied at once, as a live preview. `ApplyGeneral` writes the
        // same value again later.
        _storage.Settings.Theme = SelectedTheme();
        ThemeService.Apply(SelectedTheme());
        MarkSettingsDirty();
    }

    private void ApplyGeneral()
    {
        var s = _storage.Settings;
        s.EscCancelsRecording = EscCancelsCheck.IsChecked == true;
        s.MarkdownEnabled = MarkdownCheck.IsChecked == true;
        var folder = ExportDirBox.Text.Trim();
        // A folder equal to the default path, ignoring case, is stored as empty. The setting then
        // keeps following the default instead of pinning today's path.
        s.ExportDirectory = string.Equals(folder, AppPaths.DefaultExportDir, StringComparison.OrdinalIgnoreCase) ? string.Empty : folder;
        // Während einer offenen Verkürzungsfrage gilt das bisher gespeicherte Maß (nach dem
        // Bestätigen speichert Retention_Changed selbst). Sonst würde das zwischenzeitliche
        // Speichern vor der Entscheidung schon unbeantwortete Aufnahmen löschen.
        if (!_retentionPending && SelectedRetention() is { } retention) s.AudioRetentionDays = retention;
        // An index of -1 (no selection) keeps the stored mode. Otherwise the index is cast
        // straight to `UpdateMode`, so the item order must match the enum values, as in
        // `LoadGeneral`.
        if (UpdateModeCombo.SelectedIndex >= 0) s.UpdateMode = (UpdateMode)UpdateModeCombo.SelectedIndex;
        if (!NetworkGuard.ForcedByFile) s.OfflineMode = OfflineModeCheck.IsChecked == true;
        s.DetectSelection = DetectSelectionCheck.IsChecked == true;
        s.SelectionCopyKey = CopyKeyCombo.SelectedIndex == 1 ? SelectionCopyKey.CtrlC : SelectionCopyKey.CtrlInsert;
        // Splits on comma, semicolon or newline, trims entries and drops blanks. Duplicates are
        // removed ignoring case, keeping the first spelling. For example, "a.exe; A.EXE,,b.exe"
        // becomes [a.exe, b.exe].
        s.SelectionExcludedProcesses = ExcludedProcessesBox.Text
            .Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        s.RestoreClipboardAfterPaste = RestoreClipboardCheck.IsChecked == true;
        s.EditPromptAddition = NormalizeEditPromptAddition(EditPromptAdditionBox.Text);
        s.ShowReadyNotice = ReadyNoticeCheck.IsChecked == true;
        s.Theme = SelectedTheme();
    }

    private void SelectRetention(int days)
    {
        // Items are matched by their `Tag` string against the days value in invariant culture.
        // With no match, the selection becomes null and the combo shows nothing.
        RetentionCombo.SelectedItem = RetentionCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (string)item.Tag == days.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns null when nothing is selected or the tag is not an integer. Both callers treat null
    /// as no new value.
    /// </summary>
    private int? SelectedRetention() =>
        RetentionCombo.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days)
            ? days
            : null;

    /// <summary>Ist die neue Aufbewahrung kürzer als die bisherige? Dann wird vor dem Löschen gefragt.
    /// 0 entfernt alle Aufnahmen, ein negativer Wert heißt unbegrenzt behalten.</summary>
    internal static bool IsShorterRetention(int previousDays, int newDays)
    {
        // Examples: (7, -1) is false because unlimited deletes nothing. (-1, 30) is true. (30, 7)
        // is true. (7, 7) is false. (7, 0) is true.
        if (newDays < 0) return false;
        if (previousDays < 0) return true;
        return newDays < previousDays;
    }

    /// <summary>Text der Rückfrage: was wird gelöscht und wie viele Aufnahmen sind betroffen.</summary>
    internal static string RetentionQuestion(int newDays, int? affected)
    {
        var when = newDays == 0 ? "Aufnahmen werden künftig nicht mehr aufbewahrt."
            : "Aufnahmen werden künftig nur noch " + (newDays == 1 ? "1 Tag" : $"{newDays} Tage") + " aufbewahrt.";
        // A null count means counting failed, so generic wording is used. A count of 0 would fall
        // into the plural branch, but `Retention_Changed` does not ask in that case.
        var how = affected switch
        {
            1 => "1 bereits aufbewahrte Aufnahme wird jetzt gelöscht.",
            null => newDays == 0 ? "Alle bisher aufbewahrten Aufnahmen werden jetzt gelöscht." : "Ältere aufbewahrte Aufnahmen werden jetzt gelöscht.",
            _ => $"{affected} bereits aufbewahrte Aufnahmen werden jetzt gelöscht."
        };
        return when + " " + how + "\n\nGelöscht werden nur die Aufnahmen (Audio) – Transkripte, Ergebnisse und Markdown-Dateien bleiben erhalten. Für die betroffenen Einträge sind „Neu transkribieren“ und „Sprecher erkennen“ danach nicht mehr möglich.";
    }

    private int? CountAudioExpiringWith(int days)
    {
        try
        {
            // Returning null instead of rethrowing keeps the confirmation in place with generic
            // wording; the question is not skipped.
            return _orchestrator.CountExpiringAudio(days);
        }
        catch (Exception ex)
        {
            Log.Warn("Betroffene Aufnahmen konnten nicht gezählt werden.", ex);
            return null;
        }
    }

    private void Retention_Changed(object sender, SelectionChangedEventArgs e)
    {
        // `_retentionPending` also blocks the nested `SelectionChanged` that
        // `SelectRetention(previous)` raises when the user cancels.
        if (_loading || _retentionPending) return;
        var previous = _storage.Settings.EffectiveAudioRetentionDays;
        if (SelectedRetention() is { } days && IsShorterRetention(previous, days))
        {
            // Verkürzung löscht bereits aufgenommene Aufnahmen.
            _retentionPending = true;
            try
            {
                // The drop-down is closed before the modal box appears.
                RetentionCombo.IsDropDownOpen = false;
                var affected = CountAudioExpiringWith(days);
                // Only a count of exactly 0 skips the question; null or a positive count asks.
                // Cancel is the default button. Any answer other than OK restores the previous
                // value and returns before anything is saved.
                if (affected != 0 && MessageBox.Show(this, RetentionQuestion(days, affected), "Aufbewahrung verkürzen",
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                {
                    SelectRetention(previous);
                    return;
                }
            }
            finally
            {
                // Cleared in `finally`, so the revert path and exceptions both release the guard
                // before the next selection change.
                _retentionPending = false;
            }
        }
        // Reached when retention is lengthened, when shortening is confirmed, or when no
        // recordings are affected. The new value is flushed to storage before `PurgeExpiredAudio`
        // runs.
        MarkSettingsDirty();
        FlushSave();
        var removed = _orchestrator.PurgeExpiredAudio();
        if (removed > 0)
        {
            ShowSaveState(removed == 1 ? "1 abgelaufene Aufnahme gelöscht" : $"{removed} abgelaufene Aufnahmen gelöscht", false);
            // The selected record is read again from history so the detail pane matches its state
            // after the purge. With no selection, null is passed.
            ShowRecord(_selectedRecord is null ? null : _history.Get(_selectedRecord.Id));
        }
    }

    private static bool IsAutostartEnabled()
    {
        return SpeakLord.Infrastructure.Autostart.IsEnabled();
    }

    private void Autostart_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        try
        {
            SpeakLord.Infrastructure.Autostart.Set(AutostartCheck.IsChecked == true);
        }
        catch (Exception ex)
        {
            Log.Error("Autostart konnte nicht geändert werden.", ex);
            var wasLoading = _loading;
            // Resets the checkbox to the actual autostart state under `_loading`, so the reset
            // does not re-enter this handler and retry the change.
            _loading = true;
            try
            {
                AutostartCheck.IsChecked = IsAutostartEnabled();
            }
            finally
            {
                _loading = wasLoading;
            }
            MessageBox.Show(this, "Autostart konnte nicht geändert werden:\n" + ex.Message, "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void WipeData_Click(object sender, RoutedEventArgs e)
    {
        // Pending setting changes are saved before the wipe dialog opens.
        FlushSave();
        var dialog = new WipeDataWindow(_history, _storage.ExportDirectory) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            // The wipe is only requested on confirmation. The deletion itself is left to
            // subscribers of `WipeDataRequested`.
            WipeDataRequested?.Invoke(dialog.IncludeMarkdown);
        }
    }

    // ── Verlauf ────────────────────────────────────────────────────────────────

    private void OnHistoryChanged()
    {
        // Das Ereignis kann aus einem Hintergrund-Thread kommen.
        Dispatcher.InvokeAsync(() =>
        {
            // Restarting the timer merges bursts of history events into one reload, the same way
            // typing does.
            _searchTimer.Stop();
            _searchTimer.Start();
            // Die Import-Seite zieht ebenfalls nach, wenn sie gerade offen ist.
            if (CurrentPage == SettingsPages.Import) LoadImportsAsync();
        });
    }

    private void HistorySearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        HistorySearchHint.Visibility = string.IsNullOrEmpty(HistorySearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Every keystroke restarts the timer, so the search runs only once typing pauses.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    /// <summary>Zeigt einen konkreten Verlaufssatz – von außen, ohne Neuladen des Fensters. Die Suche wird
    /// dafür geleert, sonst fehlte der Satz genau dann, wenn man ihn sehen will. Mit
    /// <paramref name="showSpeakers"/> geht es direkt in die Sprecher-Transkription dieses Satzes
    /// (Menü → Sprecher).</summary>
    public void ShowRecordInHistory(long recordId, bool showSpeakers = false)
    {
        // `_pendingRecordId` makes the next load select this record instead of the previous
        // selection.
        _pendingRecordId = recordId;
        _openSpeakersForRecord = showSpeakers ? recordId : null;
        HistorySearch.Text = string.Empty;
        // Tag, untagged and workflow filters are all reset, so none of them can hide the requested
        // record.
        _tagFilter.Clear();
        _untaggedFilter = false;
        HistoryFilterAll.IsChecked = true;
        ShowPage(SettingsPages.History);
        LoadHistoryAsync();
    }

    private async Task LoadHistoryAsync()
    {
        try
        {
            // Filter values are read on the UI thread before the pool task starts, and the task
            // only uses these copies.
            var query = HistorySearch.Text;
            var workflow = SelectedHistoryWorkflow();
            var tags = ActiveTagFilter();
            var untagged = _untaggedFilter;
            var records = await Task.Run(() => _history.Search(query, 300, workflow, tags, untagged));
            // If any filter differs from its captured value, this result is dropped. The same
            // change restarts the timer or calls `LoadHistoryAsync` again, so a newer load
            // follows.
            if (query != HistorySearch.Text || workflow != SelectedHistoryWorkflow() || untagged != _untaggedFilter || !tags.SequenceEqual(ActiveTagFilter())) return; // Eingabe hat sich inzwischen geändert
            LoadTagFilterAsync(); // Tag-Leiste folgt eventuellen Änderungen aus den Aktionsleisten
            var selectedId = _pendingRecordId ?? _selectedRecord?.Id;
            // The pending id is used once; later loads fall back to the current selection.
            _pendingRecordId = null;
            var view = new ListCollectionView(records);
            var today = DateTime.Today;
            // Records are grouped by `CreatedAt` through `HistoryGroupConverter`, which receives
            // today's date taken once per load.
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SessionRecord.CreatedAt), new HistoryGroupConverter(today)));
            HistoryList.ItemsSource = view;
            // 300 matches the limit passed to `Search`, so exactly 300 results are described as
            // possibly cut off rather than as a full count.
            HistoryCount.Text = records.Count switch
            {
                0 => string.Empty,
                1 => "1 Session",
                300 => $"die neuesten {records.Count} Sessions – Suche oder Filter grenzen ein",
                _ => $"{records.Count} Sessions"
            };
            // The empty message tells "no sessions at all" apart from "no matches" by checking
            // whether any search or filter is active.
            HistoryEmpty.Text = string.IsNullOrWhiteSpace(query) && workflow == null && tags.Count == 0 && !untagged ? "Noch keine Sessions vorhanden." : "Keine Treffer.";
            HistoryEmpty.Visibility = records.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Trefferzahl der laufenden Suche – Grundlage für „Treffer löschen".
            UpdateDeleteMatchesButtonAsync(query, workflow, tags, untagged, records.Count);
            // Falls back to the first record when the wanted id is not among the results.
            HistoryList.SelectedItem = records.FirstOrDefault(r => r.Id == selectedId) ?? records.FirstOrDefault();
            // With no results the selection is null; `ShowRecord(null)` clears the detail pane
            // explicitly.
            if (records.Count == 0)
                ShowRecord(null);
        }
        catch (Exception ex)
        {
            Log.Warn("Verlauf konnte nicht geladen werden.", ex);
        }
    }

    private void HistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateBulkTagBar();
        var record = HistoryList.SelectedItem as SessionRecord;
        // Selecting the same instance again skips re-rendering. Null always passes, so the detail
        // pane clears.
        if (!ReferenceEquals(record, _selectedRecord) || record == null)
            ShowRecord(record);
    }

    /// <summary>
    /// The null-conditional checks treat a filter button that does not exist yet as unchecked. With
    /// none checked, the result is null, meaning all workflows.
    /// </summary>
    private string SelectedHistoryWorkflow() =>
        HistoryFilterDictation?.IsChecked == true ? Workflows.Dictation
        : HistoryFilterMeeting?.IsChecked == true ? Workflows.Meeting
        : HistoryFilterEdit?.IsChecked == true ? Workflows.Edit
        : null;

    private void HistoryFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _ = LoadHistoryAsync();
    }

    private void HistoryDetail_LayoutChanged(object sender, SizeChangedEventArgs e)
    {
        // Breit: Bedienleiste rechts neben der Titelzeile. Schmal: die Leiste rutscht darunter.
        bool wide = HistoryDetail.ActualWidth >= 640d;
        var topActionDock = wide ? Dock.Right : Dock.Bottom;
        // Dock and margin change only when the width crosses 640, not on every resize.
        if (DockPanel.GetDock(DetailTopActions) != topActionDock)
        {
            DockPanel.SetDock(DetailTopActions, topActionDock);
            DetailTopActions.Margin = wide ? new Thickness(12d, 0, 0, 0) : new Thickness(0, 10d, 0, 0);
        }

        // The text height is the detail height minus the outer heights of the other five parts,
        // floored, then clamped between `MinDetailTextHeight` and `PreferredDetailTextHeight`. For
        // example, 180.7 left over becomes 180 before clamping.
        var wanted = Math.Clamp(Math.Floor(HistoryDetail.ActualHeight - OuterHeight(DetailTopBar) - OuterHeight(PlayerRow) - OuterHeight(DetailViewSwitch) - OuterHeight(DetailActions) - OuterHeight(DetailReprocess)), MinDetailTextHeight, PreferredDetailTextHeight);
        // Zeile, in der die Transkript-Vorschau liegt.
        var row = HistoryDetail.RowDefinitions[Grid.GetRow((UIElement)DetailText.Parent)];
        // The 0.5 tolerance skips writes for sub-pixel differences. Each change of `MinHeight`
        // triggers another layout pass.
        if (Math.Abs(row.MinHeight - wanted) > 0.5) row.MinHeight = wanted;
    }

}
