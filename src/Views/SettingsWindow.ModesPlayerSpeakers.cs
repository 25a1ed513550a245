/*
 * Handles three parts of the settings window: editing and ordering the voice modes, playing back
 * the selected recording with a seek slider and waveform peaks, and showing speaker profiles along
 * with the download of the speaker-recognition models. Each mode in _modes is subscribed to
 * Mode_PropertyChanged, so any edit marks the whole list dirty. Playback goes through _player, and
 * an 80 ms DispatcherTimer moves the slider; _updatingPlayerSlider stops those programmatic slider
 * moves from being taken as user seeks. Speaker rows are rebuilt from the profile store, and
 * unsaved renames are carried over by profile id. _downloadCts and _localAiInstallCts keep the
 * model download and the local AI installation from running at the same time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Speakers;

namespace SpeakLord.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Rebuilds _modes from storage. The previous _loading value is saved and restored instead of
    /// being reset to false, so a reload nested inside another load doesn't end the outer load's
    /// flag early.
    /// </summary>
    private void LoadModes()
    {
        bool wasLoading = _loading;
        _loading = true;
        try
        {
            // The selected id is read before Clear(), because clearing the collection drops the
            // selection. Without a current selection, the stored LastModeId is used.
            string? selectedId = (ModesList.SelectedItem as VoiceMode)?.Id ?? _storage.Settings.LastModeId;
            // Old instances are unsubscribed so that stale objects no longer mark the list dirty
            // and reused instances don't get the handler twice.
            foreach (VoiceMode old in _modes) old.PropertyChanged -= Mode_PropertyChanged;
            _modes.Clear();
            foreach (VoiceMode mode in _storage.Modes)
            {
                mode.PropertyChanged += Mode_PropertyChanged;
                _modes.Add(mode);
            }
            ModesList.ItemsSource = _modes;
            // If the remembered id no longer exists, the first mode is selected. With an empty
            // list the selection stays null.
            ModesList.SelectedItem = _modes.FirstOrDefault(m => m.Id == selectedId) ?? _modes.FirstOrDefault();
            ReprocessMode.ItemsSource = _modes;
            ImportMode.ItemsSource = _modes;
            EnsureModeChoices();
        }
        finally { _loading = wasLoading; }
    }

    /// <summary>
    /// Fills only empty choices. The import picker prefers the first mode with MeetingMode: with
    /// modes [Diktat, Meeting*], import gets Meeting* and reprocess gets Diktat.
    /// </summary>
    private void EnsureModeChoices()
    {
        if (ReprocessMode.SelectedItem == null) ReprocessMode.SelectedItem = _modes.FirstOrDefault();
        if (ImportMode.SelectedItem == null)
            ImportMode.SelectedItem = _modes.FirstOrDefault(m => m.MeetingMode) ?? _modes.FirstOrDefault();
    }

    /// <summary>Jede Änderung an einem Modus nimmt die ganze Liste mit in den Speicher.</summary>
    private void Mode_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        MarkModesDirty();
        // The models warning depends on these flags, so it is re-evaluated when they change.
        if (e.PropertyName is "IdentifySpeakers" or "MeetingMode") UpdateModeModelsWarning();
    }

    /// <summary>
    /// MoveMode also calls this directly with null event args, so the method must not read e.
    /// </summary>
    private void ModesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var mode = ModesList.SelectedItem as VoiceMode;
        ModeEditor.DataContext = mode;
        ModeEditor.IsEnabled = mode != null;
        int index = ModesList.SelectedIndex;
        ModeUpButton.IsEnabled = index > 0;
        // Down is enabled only when the selection isn't the last item. Delete needs more than one
        // mode, so at least one mode always remains.
        ModeDownButton.IsEnabled = index >= 0 && index < _modes.Count - 1;
        ModeDeleteButton.IsEnabled = mode != null && _modes.Count > 1;
        UpdateModeModelsWarning();
    }

    /// <summary>
    /// Compares ids case-insensitively. An empty slug falls back to "modus". If the base id is
    /// taken, it tries base-2, base-3 and so on, and returns the first free one.
    /// </summary>
    private string UniqueModeId(string name)
    {
        var taken = new HashSet<string>(_modes.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
        string baseId = TextUtil.Slugify(name);
        if (string.IsNullOrEmpty(baseId)) baseId = "modus";
        if (!taken.Contains(baseId)) return baseId;
        int n = 2;
        while (taken.Contains($"{baseId}-{n}")) n++;
        return $"{baseId}-{n}";
    }

    /// <summary>
    /// Subscribes before inserting so later edits are tracked. Example: with index 2 selected, the
    /// new mode goes to index 3; with nothing selected, it goes to the end.
    /// </summary>
    private void AddMode(VoiceMode mode)
    {
        mode.PropertyChanged += Mode_PropertyChanged;
        // Direkt hinter dem gerade gewählten Modus einsortieren.
        int index = ModesList.SelectedIndex < 0 ? _modes.Count : ModesList.SelectedIndex + 1;
        _modes.Insert(index, mode);
        // Selecting the new item raises SelectionChanged, which binds the editor and refreshes the
        // buttons.
        ModesList.SelectedItem = mode;
        ModesList.ScrollIntoView(mode);
        MarkModesDirty();
    }

    private void ModeNew_Click(object sender, RoutedEventArgs e)
    {
        AddMode(new VoiceMode
        {
            Id = UniqueModeId("Neuer Modus"),
            Name = "Neuer Modus",
            ShortLabel = "Neu",
            SystemPrompt = "Beschreibe hier, wie die KI das Transkript verarbeiten soll.",
        });
    }

    private void ModeDuplicate_Click(object sender, RoutedEventArgs e)
    {
        if (ModesList.SelectedItem is not VoiceMode mode) return;
        // The copy gets its own id, derived from the new name, so two modes never share an id.
        var copy = mode.Clone();
        copy.Name = mode.Name + " (Kopie)";
        copy.Id = UniqueModeId(copy.Name);
        AddMode(copy);
    }

    private void ModeDelete_Click(object sender, RoutedEventArgs e)
    {
        // Checks again here that the last remaining mode can't be deleted, on top of the disabled
        // button.
        if (ModesList.SelectedItem is not VoiceMode mode || _modes.Count <= 1) return;
        MessageBoxResult result = MessageBox.Show(this, $"Modus „{mode.Name}“ wirklich löschen?",
            "Modus löschen", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (result != MessageBoxResult.OK) return;

        int index = ModesList.SelectedIndex;
        mode.PropertyChanged -= Mode_PropertyChanged;
        _modes.Remove(mode);
        // Selects the neighbour. Deleting index 1 of 4 selects the item now at index 1. Deleting
        // the last item (index 3) selects index 2.
        ModesList.SelectedIndex = Math.Min(index, _modes.Count - 1);
        // The reprocess and import pickers may have pointed at the removed mode, so any empty one
        // is filled again.
        EnsureModeChoices();
        MarkModesDirty();
    }

    private void ModeUp_Click(object sender, RoutedEventArgs e) => MoveMode(-1);
    private void ModeDown_Click(object sender, RoutedEventArgs e) => MoveMode(1);

    /// <summary>
    /// Does nothing if there is no selection or the target would fall outside the list.
    /// </summary>
    private void MoveMode(int delta)
    {
        int index = ModesList.SelectedIndex;
        int target = index + delta;
        if (index < 0 || target < 0 || target >= _modes.Count) return;
        _modes.Move(index, target);
        ModesList.SelectedIndex = target;
        // Called directly so the up/down button states match the new position.
        ModesList_SelectionChanged(ModesList, null!);
        MarkModesDirty();
    }

    // ---- Wiedergabe der ausgewählten Aufnahme ----

    private void LoadPlayer(SessionRecord? record, bool hasAudio)
    {
        // The same file is already open, so playback position and state are kept.
        if (record != null && hasAudio && _player.Path != null
            && string.Equals(_player.Path, record.AudioPath, StringComparison.OrdinalIgnoreCase))
            return; // dieselbe Session bleibt stehen, wenn nur die Liste neu geladen wird
        // Closes the previous file, cancels its peak computation and clears the old peak array
        // held in Tag.
        StopPlayback(close: true);
        _peaksCts?.Cancel();
        PlayerSlider.Tag = null;
        if (record == null || !hasAudio || string.IsNullOrEmpty(record.AudioPath))
        {
            PlayerRow.Visibility = Visibility.Collapsed; // keine Audiodatei -> keine Abspielzeile
            return;
        }
        PlayerRow.Visibility = Visibility.Visible;
        WirePlayerEvents();
        // If the file can't be opened, the player is disabled and the error text is shown.
        if (!_player.Open(record.AudioPath, out string? error))
        {
            SetPlayerEnabled(false, error);
            return;
        }
        // While a recording is running, the player opens but stays disabled.
        SetPlayerEnabled(_orchestrator.State != AppState.Recording,
            _orchestrator.State == AppState.Recording ? "Während einer Aufnahme lässt sich nichts abspielen." : null!);
        // Maximum is at least 0.1, so a zero-length file still gives a valid slider range. The
        // flag keeps Value = 0 from causing a seek.
        _updatingPlayerSlider = true;
        PlayerSlider.Maximum = Math.Max(0.1, _player.Duration.TotalSeconds);
        PlayerSlider.Value = 0;
        _updatingPlayerSlider = false;
        UpdatePlayerTime();
        // The source is stored so the next LoadPlayer call can cancel this computation.
        var cts = _peaksCts = new CancellationTokenSource();
        _ = LoadPeaksAsync(record.AudioPath, cts.Token);
    }

    private async Task LoadPeaksAsync(string path, CancellationToken cancel)
    {
        try
        {
            // Computes 1024 peak values for the file.
            float[] peaks = await WaveformPeaks.ComputeAsync(path, 1024, cancel);
            // The result is applied only if it wasn't cancelled and the player still has the same
            // path, so a late result can't overwrite the current recording's peaks.
            if (!cancel.IsCancellationRequested && _player.Path == path) PlayerSlider.Tag = peaks;
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.Warn("Wellenform der Aufnahme konnte nicht berechnet werden.", e); }
    }

    /// <summary>
    /// LoadPlayer runs for every selection, so the flag makes sure the handlers are attached only
    /// once. They switch to the UI thread through the Dispatcher.
    /// </summary>
    private void WirePlayerEvents()
    {
        if (_playerEventsWired) return;
        _playerEventsWired = true;
        _player.Ended += () => Dispatcher.InvokeAsync(() =>
        {
            _playerTimer?.Stop();
            SetPlayIcon(false);
            // Stopping within 250 ms of the end counts as finished, so the player rewinds to the
            // start. An earlier stop keeps its position.
            if (_player.Position >= _player.Duration - TimeSpan.FromMilliseconds(250)) // bis zum Schluss durchgelaufen
            {
                _player.Seek(TimeSpan.Zero);
                _updatingPlayerSlider = true;
                PlayerSlider.Value = 0;
                _updatingPlayerSlider = false;
            }
            UpdatePlayerTime();
        });
        _player.Failed += message => Dispatcher.InvokeAsync(() =>
        {
            _playerTimer?.Stop();
            SetPlayIcon(false);
            PlayerTime.Text = message;
        });
        // On window close: stop the timer, cancel the peak computation and release the player.
        Closed += (_, _) => { _playerTimer?.Stop(); _peaksCts?.Cancel(); _player.Dispose(); };
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_player.Path == null) return;
        if (_player.IsPlaying)
        {
            _player.Pause();
            _playerTimer?.Stop();
            SetPlayIcon(false);
            return;
        }
        // Stops the speaker clip player first, so only one sound plays at a time.
        _clipPlayer?.Stop(); // nur eine Wiedergabe gleichzeitig
        _player.Play();
        // If Play() didn't start playback, the icon and timer stay unchanged.
        if (!_player.IsPlaying) return;
        SetPlayIcon(true);
        // The timer is created once and reused. Position is clamped to Maximum, so a position past
        // Duration can't push the slider over its range.
        _playerTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(80), DispatcherPriority.Render, (_, _) =>
        {
            _updatingPlayerSlider = true;
            PlayerSlider.Value = Math.Min(PlayerSlider.Maximum, _player.Position.TotalSeconds);
            _updatingPlayerSlider = false;
            UpdatePlayerTime();
        }, Dispatcher);
        _playerTimer.Start();
    }

    private void PlayerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only user changes lead to a seek. Timer and reset updates set _updatingPlayerSlider
        // first.
        if (_updatingPlayerSlider || _player.Path == null) return;
        _player.Seek(TimeSpan.FromSeconds(e.NewValue));
        UpdatePlayerTime();
    }

    /// <summary>
    /// With close, the file is released. Without it, the player only pauses and keeps its position.
    /// </summary>
    private void StopPlayback(bool close = false)
    {
        _playerTimer?.Stop();
        if (close) _player.Close();
        else if (_player.IsPlaying) _player.Pause();
        // Guard for when PlayIcon isn't available.
        if (PlayIcon != null) SetPlayIcon(false);
    }

    private void SetPlayerEnabled(bool enabled, string? reason)
    {
        // The button and the slider are always switched together. The reason appears in the time
        // display only when it is non-null.
        PlayButton.IsEnabled = PlayerSlider.IsEnabled = enabled;
        PlayButton.ToolTip = enabled ? "Aufnahme abspielen" : reason;
        if (!enabled && reason != null) PlayerTime.Text = reason;
    }

    private void SetPlayIcon(bool playing)
    {
        PlayIcon.Icon = (System.Windows.Media.Geometry)FindResource(playing ? "Icon.Pause" : "Icon.Play");
        PlayIcon.Margin = playing ? new Thickness(0) : new Thickness(2, 0, 0, 0);
        AutomationProperties.SetName(PlayButton, playing ? "Wiedergabe anhalten" : "Aufnahme abspielen");
    }

    private void UpdatePlayerTime() => PlayerTime.Text = FormatClock(_player.Position) + " / " + FormatClock(_player.Duration);

    /// <summary>
    /// Examples: 5 s gives "0:05", 75 s gives "1:15", and 1 h 2 min 5 s gives "1:02:05". Minutes
    /// are not zero-padded below one hour.
    /// </summary>
    internal static string FormatClock(TimeSpan time) => time.TotalHours >= 1 ? ((int)time.TotalHours).ToString() + $":{time:mm\\:ss}" : $"{(int)time.TotalMinutes}:{time:ss}";

    /// <summary>Der Aufnahme-Slot überschreibt dieselbe Audiodatei – während einer Aufnahme
    /// lässt sich deshalb nichts abspielen, danach wieder.</summary>
    private void UpdatePlayerForState(AppState state)
    {
        // Acts only when a recording is loaded and its row is visible.
        if (PlayerRow.Visibility != Visibility.Visible || _player.Path == null) return;
        if (state == AppState.Recording)
        {
            // Pauses without closing, so playback can continue from the same point after the
            // recording.
            StopPlayback();
            SetPlayerEnabled(false, "Während einer Aufnahme lässt sich nichts abspielen.");
            return;
        }
        SetPlayerEnabled(true, null);
        UpdatePlayerTime();
    }

    /// <summary>Hinweiskarte, solange keine KI eingerichtet ist: Der empfohlene Weg
    /// bekommt die Akzentfarbe, die Empfehlung folgt aus der Grafikkarte.</summary>
    private void RefreshAiSetupCard()
    {
        // Guard for when the card isn't available.
        if (AiSetupCard is null) return;
        bool needed = AiSetup.IsNeeded(_storage.Settings);
        AiSetupCard.Visibility = needed ? Visibility.Visible : Visibility.Collapsed;
        if (!needed)
        {
            // The done card appears only if the setup card was shown earlier in this window, so it
            // doesn't show up when AI was already set up at the start.
            if (_aiSetupShown)
            {
                AiSetupDoneText.Text = $"KI eingerichtet – SpeakLord ist bereit. Drück {_storage.Settings.Hotkey}, sprich, "
                    + "und drück die Tasten noch einmal: Der Text landet dort, wo der Cursor steht.";
                AiSetupDoneCard.Visibility = Visibility.Visible;
            }
            return;
        }
        _aiSetupShown = true;
        AiSetupDoneCard.Visibility = Visibility.Collapsed;
        // The recommendation is computed once and cached. If graphics detection fails, the
        // fallback recommends online and has empty text, which hides the advice line.
        if (_aiSetupAdvice == null)
        {
            try { _aiSetupAdvice = AiSetup.Recommend(LocalAiInstaller.DetectGraphics()); }
            catch (Exception e) { Log.Warn("Grafikkarte für die Empfehlung nicht ermittelt.", e); _aiSetupAdvice = new AiSetupAdvice(false, string.Empty); }
        }
        AiSetupAdviceText.Text = _aiSetupAdvice.Text;
        AiSetupAdviceText.Visibility = _aiSetupAdvice.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Both styles are cleared first so that only the recommended button carries the accent
        // style.
        AiSetupOnlineButton.ClearValue(FrameworkElement.StyleProperty);
        AiSetupOfflineButton.ClearValue(FrameworkElement.StyleProperty);
        (_aiSetupAdvice.Offline ? AiSetupOfflineButton : AiSetupOnlineButton)
            .SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        AiSetupOfflineButton.IsEnabled = _localAiInstallCts == null; // während des Downloads keine zweite Installation
    }

    /// <summary>Online-Modus wählen und das Schlüsselfeld in den Blick und in den Fokus rücken.</summary>
    private void AiSetupOnline_Click(object sender, RoutedEventArgs e)
    {
        if (ModeOnline.IsChecked != true) ModeOnline.IsChecked = true;
        // Targets whichever key box is currently visible, the plain one or the masked one.
        FrameworkElement key = SttKeyPlain.Visibility == Visibility.Visible ? SttKeyPlain : SttKey;
        // The rectangle reaches 120 px above and below the field, so some of its surroundings
        // scroll into view too.
        key.BringIntoView(new Rect(0, -120, key.ActualWidth, key.ActualHeight + 240));
        // Focus is queued at Input priority so it happens after the current click has been
        // handled.
        Dispatcher.InvokeAsync(() => Keyboard.Focus(key), DispatcherPriority.Input);
    }

    private async void AiSetupOffline_Click(object sender, RoutedEventArgs e)
    {
        LocalAiCard.BringIntoView();
        // If offline is already checked, setting it again would raise no change, so GoOfflineAsync
        // is called directly without starting an install.
        if (ModeOffline.IsChecked == true) await GoOfflineAsync(startInstall: false);
        else ModeOffline.IsChecked = true;
        RefreshAiSetupCard();
    }

    /// <summary>
    /// Called from outside the UI thread's flow, so it switches to the Dispatcher and reloads both
    /// the list and the detail speakers.
    /// </summary>
    private void OnSpeakersChanged() => Dispatcher.InvokeAsync(() => { LoadSpeakers(); LoadDetailSpeakers(); });

    /// <summary>Voller Name einer ANDEREN namentlich bekannten Stimme mit demselben Namen.</summary>
    internal static string? FindTwin(IEnumerable<SpeakerProfile> profiles, long id, string name) =>
        profiles.FirstOrDefault(p => p.Id != id && p.IsNamed && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Name;

    /// <summary>Noch nicht gespeicherte Umbenennungen: vor jedem Neuaufbau der Liste eingesammelt
    /// und danach über die Datensatz-Id wieder eingetragen, damit sie nicht verloren gehen.</summary>
    internal static Dictionary<long, string> PendingSpeakerNames(IEnumerable? rows) =>
        (rows?.OfType<SpeakerRow>() ?? Enumerable.Empty<SpeakerRow>())
            .Where(r => r.IsDirty)
            .GroupBy(r => r.Id)
            .ToDictionary(g => g.Key, g => g.First().EditName);

    /// <summary>
    /// A saved rename is applied again only if SpeakerNameProblem finds no problem with it against
    /// the original name. Otherwise the row keeps the stored name.
    /// </summary>
    internal static void RestorePendingSpeakerNames(IEnumerable<SpeakerRow> rows, IReadOnlyDictionary<long, string> pending)
    {
        foreach (SpeakerRow row in rows)
        {
            if (pending.TryGetValue(row.Id, out string? name) && SpeakerNameProblem(name, row.OriginalName) == null)
                row.EditName = name;
        }
    }

    /// <summary>
    /// If loading the profiles fails, the error is logged and the current list is left as it is.
    /// </summary>
    private void LoadSpeakers()
    {
        UpdateSpeakerModelStatus();
        List<SpeakerProfile> profiles;
        try { profiles = _speakers.Profiles.GetAll(); }
        catch (Exception e) { Log.Warn("Stimmprofile konnten nicht geladen werden.", e); return; }
        // Collected from the current ItemsSource before it is replaced. When one id appears in
        // several dirty rows, the first row's name wins.
        Dictionary<long, string> pending = PendingSpeakerNames(SpeakerList.ItemsSource); // vor dem Rebuild sichern
        // Every row's FindTwin looks up duplicates in this same profiles snapshot.
        List<SpeakerRow> rows = profiles.Select(p => new SpeakerRow
        {
            Id = p.Id,
            EditName = p.Name,
            OriginalName = p.Name,
            FindTwin = (id, name) => FindTwin(profiles, id, name),
            Info = (p.SessionCount == 1 ? "1 Session" : $"{p.SessionCount} Sessions")
                   + $"  ·  zuletzt gehört am {p.LastSeenAt:dd.MM.yyyy HH:mm}",
            Sample = string.IsNullOrWhiteSpace(p.SampleText) ? string.Empty : "„" + p.SampleText + "“",
            SampleVisibility = string.IsNullOrWhiteSpace(p.SampleText) ? Visibility.Collapsed : Visibility.Visible,
            BadgeVisibility = p.IsNamed ? Visibility.Collapsed : Visibility.Visible,
            ClipVisibility = !p.IsNamed && File.Exists(SpeakerProfileStore.ClipPath(p.Id)) ? Visibility.Visible : Visibility.Collapsed,
        }).ToList();
        RestorePendingSpeakerNames(rows, pending); // nach dem Rebuild wieder eintragen
        SpeakerList.ItemsSource = rows;
        SpeakersEmpty.Visibility = profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Der Massen-Löschknopf nur, wenn es gespeicherte Stimmen gibt.
        SpeakerDeleteAllButton.Visibility = profiles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Stand der Sprecher-Modelle: Hinweistext, Download-Knopf und Fertig-Anzeige.</summary>
    private void UpdateSpeakerModelStatus()
    {
        bool installed = SpeakerService.ModelsInstalled;
        // Bytes are converted to MiB (divided by 1048576) for the hint text below.
        bool ready = installed && _downloadCts == null; // waehrend eines Downloads "gerade fertig" ausblenden
        double totalMb = SpeakerModels.TotalBytes / 1048576.0;
        SpeakerModelStatus.Text = installed
            ? "✓ Die Modelle sind installiert. Die Sprecher-Erkennung arbeitet vollständig offline."
            : $"Erkennt in Aufnahmen, wer spricht, und merkt sich Stimmen über mehrere Sessions – online wie offline auf "
              + $"diesem PC. Dafür lädt SpeakLord einmalig zwei Modelle (rund {totalMb:0} MB) in den Datenordner.";
        SpeakerModelStatus.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty,
            installed ? "SuccessTextBrush" : "TextBrush");
        SpeakerModelBody.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        SpeakerModelReady.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        // Fertig-Zustand: nur der Kartenkopf, die Karte bekommt ein schmaleres Polster.
        SpeakerModelHeader.Margin = ready ? new Thickness(0) : new Thickness(0, 0, 0, 12);
        SpeakerModelCard.Padding = ready ? new Thickness(18, 10, 18, 10) : new Thickness(18, 16, 18, 16);
        SpeakerModelsHint.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
        // While a download runs, this button is the cancel button, so its visibility and text are
        // left alone.
        if (_downloadCts == null)
        {
            SpeakerDownloadButton.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
            if (installed) SpeakerDownloadText.Text = string.Empty; // Stand der letzten Installation weg
        }
    }

    private async void SpeakerDownload_Click(object sender, RoutedEventArgs e)
    {
        // The same button starts the download and cancels a running one.
        if (_downloadCts != null) { _downloadCts.Cancel(); return; } // ein laufender Download lässt sich abbrechen
        await DownloadSpeakerModelsAsync();
    }

    /// <summary>Vom Hinweis: zur Seite "Sprecher-Erkennung".</summary>
    private void SpeakerModelsHint_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(SettingsPages.Api);
    }

    /// <summary>Lädt die Modelle (mit Bestätigung), sofern sie fehlen und kein Download läuft.</summary>
    public void StartSpeakerModelDownload()
    {
        // Does nothing if a download is running or the models are already there.
        if (_downloadCts != null || SpeakerService.ModelsInstalled) return;
        _ = DownloadSpeakerModelsAsync();
    }

    /// <summary>Zwei Modelle in den Datenordner laden.</summary>
    private async Task DownloadSpeakerModelsAsync()
    {
        // Not started while the local AI is being installed.
        if (_localAiInstallCts != null) return; // nicht parallel zur Installation der lokalen KI
        if (MessageBox.Show(this, SpeakerModels.ConfirmationText(),
                "Sprecher-Erkennung herunterladen", MessageBoxButton.OKCancel, MessageBoxImage.Question,
                MessageBoxResult.OK) != MessageBoxResult.OK) return;
        // Checked again, because a download or installation may have started while the dialog was
        // open.
        if (_downloadCts != null || _localAiInstallCts != null) return; // inzwischen anderweitig gestartet
        _downloadCts = new CancellationTokenSource();
        var originalContent = SpeakerDownloadButton.Content;
        string originalName = AutomationProperties.GetName(SpeakerDownloadButton);
        SpeakerDownloadButton.Content = "Abbrechen";
        AutomationProperties.SetName(SpeakerDownloadButton, "Download abbrechen");
        SpeakerDownloadTrack.Visibility = Visibility.Visible;
        long total = SpeakerModels.TotalBytes;
        // Progress<long> runs its callback on the UI thread that created it. Example: 50 of 200 MB
        // sets the bar to 25 % of the track width; the fraction is clamped to 0..1.
        var progress = new Progress<long>(done =>
        {
            SpeakerDownloadBar.Width = SpeakerDownloadTrack.Width * Math.Clamp(done / (double)total, 0, 1);
            SpeakerDownloadText.Text = $"{done / 1048576.0:0} / {total / 1048576.0:0} MB";
        });
        try
        {
            await SpeakerModels.DownloadAsync(progress, _downloadCts.Token);
            SpeakerDownloadText.Text = "Fertig.";
        }
        catch (OperationCanceledException) { SpeakerDownloadText.Text = "Abgebrochen."; }
        catch (Exception ex) { Log.Error("Download der Sprecher-Modelle fehlgeschlagen.", ex); SpeakerDownloadText.Text = "Fehlgeschlagen: " + ex.Message; }
        finally
        {
            // Always resets _downloadCts so a new download is possible, restores the button and
            // refreshes every view that depends on the models.
            _downloadCts.Dispose(); _downloadCts = null;
            SpeakerDownloadButton.Content = originalContent;
            AutomationProperties.SetName(SpeakerDownloadButton, originalName);
            SpeakerDownloadTrack.Visibility = Visibility.Collapsed;
            UpdateSpeakerModelStatus();
            UpdateModeModelsWarning();
            ImportModelsWarning.Visibility = SpeakerService.ModelsInstalled ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Je nach Modus und Schalter: "Sprecher-Erkennung" braucht die Modelle.</summary>
    private void UpdateModeModelsWarning()
    {
        if (ModeModelsWarning == null) return;
        var mode = ModesList.SelectedItem as VoiceMode;
        // Warns only when the selected mode wants speaker identification and the models are
        // missing.
        bool needsModels = mode?.IdentifySpeakers == true && !SpeakerService.ModelsInstalled;
        ModeModelsWarning.Visibility = needsModels ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ModeModelsDownload_Click(object sender, RoutedEventArgs e)
    {
        ShowPage(SettingsPages.Api); // zur Seite der Sprecher-Erkennung
        // Moves to the page with the download and starts it; StartSpeakerModelDownload checks for
        // itself whether anything is left to do.
        StartSpeakerModelDownload(); // prueft selbst, ob es noch etwas zu tun gibt
    }

    /// <summary>
    /// Finds the speaker row behind a clicked element through its DataContext, or returns null.
    /// </summary>
    private static SpeakerRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as SpeakerRow;
}
