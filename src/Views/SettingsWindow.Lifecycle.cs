/*
 * Builds and tears down the settings window. The constructor stores the services, wires up
 * keyboard, mouse, timer and service events, and loads each page while _loading is true. Only
 * after that does it clear the flag and start the asynchronous loads. The window size is restored
 * from settings before the window is shown and saved again on close. Closing asks for confirmation
 * while a download runs, then saves, unsubscribes and disposes. Navigation items carry page ids in
 * their Tag, and those ids select which page is visible. Form edits restart a 400 ms timer whose
 * tick calls FlushSave.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Updates;
using SpeakLord.Views.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace SpeakLord.Views;

public partial class SettingsWindow : Window
{
    private string _lastSttKey = string.Empty;
    private string _lastLlmKey = string.Empty;
    private readonly AudioImportService _importProbe = new();
    private readonly RecordingPlayer _player = new();

    private readonly Dictionary<string, string> _tagFilter = new();
    private List<string> _knownTags = new();
    private string _llmProviderId = "custom";
    private readonly ObservableCollection<VoiceMode> _modes = new();
    private readonly AudioCaptureService _testAudio = new();
    /// <summary>
    /// Stays true until every page has been loaded in the constructor. Change handlers check it so
    /// that filling the controls is not taken for user edits.
    /// </summary>
    private bool _loading = true;
    private string _sttProviderId = "custom";
    private readonly LevelAccumulator _testLevels = new();
    private readonly SpeakLord.Infrastructure.EasterEgg.KonamiTracker _konami = new();
    /// <summary>
    /// Five clicks within a 450 ms window trigger the logo easter egg.
    /// </summary>
    private readonly SpeakLord.Infrastructure.EasterEgg.ClickCounter _logoClicks =
        new(5, System.TimeSpan.FromMilliseconds(450));

    public SettingsWindow(StorageService storage, HistoryStore history, OrchestratorService orchestrator,
        OpenAiClientService api, HotkeyService hotkeys, SpeakerService speakers, UpdateService updates,
        LocalAiService? localAi = null, ChimeService? chimes = null)
    {
        _localAi = localAi;
        _chimes = chimes;
        _updates = updates;
        _speakers = speakers;
        _storage = storage;
        _history = history;
        _orchestrator = orchestrator;
        _api = api;
        _hotkeys = hotkeys;
        // RestoreWindowSize reads MinWidth and MinHeight, so it runs after InitializeComponent.
        InitializeComponent();
        RestoreWindowSize();

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so the Konami
        // tracker sees the actual key.
        PreviewKeyDown += (_, e) => { if (_konami.Push(e.Key == Key.System ? e.SystemKey : e.Key)) EasterEggRequested?.Invoke(); };
        PreviewMouseWheel += OnPreviewMouseWheel;
        KeyDown += OnWindowKeyDown;
        HistoryList.KeyDown += OnHistoryListKeyDown;
        // The starting texts of the save state and hotkey status are kept so they can be shown
        // again later.
        _saveStateHint = SaveState.Text;
        _hotkeyHint = HotkeyStatus.Text;
        // Debounce timer for saving: MarkSettingsDirty restarts it on each edit, and its tick
        // calls FlushSave.
        _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
        _saveTimer.Tick += (_, _) => FlushSave();
        _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        // The search timer stops itself on its first tick, so a pause of 250 ms in typing triggers
        // exactly one history load.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); LoadHistoryAsync(); };
        // Every 20 ms at Render priority, the levels collected from the capture callback are taken
        // out of the accumulator and pushed to the meter.
        _levelTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(20) };
        _levelTimer.Tick += (_, _) => TestMeter.Push(_testLevels.Take());
        _testAudio.LevelChanged += _testLevels.Push;
        // The failure is passed through Dispatcher.InvokeAsync so that StopLevelTest runs on the
        // UI thread.
        _testAudio.CaptureFailed += ex => Dispatcher.InvokeAsync(() => StopLevelTest(ex.Message));
        HotkeyRecorder.RecordingChanged += OnHotkeyRecordingChanged;
        HotkeyRecorder.HotkeyCaptured += OnHotkeyCaptured;
        HotkeyRecorder.ValidationFailed += message => SetHotkeyStatus(message, true);
        // These four subscriptions are removed in OnClosing. The update, state and progress
        // subscriptions below are removed on Closed instead.
        _storage.SettingsChanged += OnExternalSettingsChanged;
        _storage.ModesChanged += OnExternalModesChanged;
        _history.Changed += OnHistoryChanged;
        _speakers.Profiles.Changed += OnSpeakersChanged;
        _updates.Changed += OnUpdatesChanged;
        Closed += (_, _) => _updates.Changed -= OnUpdatesChanged;
        _orchestrator.StateChanged += OnOrchestratorStateChanged;
        Closed += (_, _) => _orchestrator.StateChanged -= OnOrchestratorStateChanged;
        _importClock = new() { Interval = TimeSpan.FromSeconds(1) };
        _importClock.Tick += (_, _) => UpdateImportElapsed();
        _orchestrator.ProgressChanged += OnProgressChanged;
        Closed += (_, _) => { _orchestrator.ProgressChanged -= OnProgressChanged; _importClock.Stop(); };

        // The version comes from the assembly with three components. "1.0.0" is used when the
        // assembly has no version.
        VersionText.Text = "Version " + (typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0")
                           + (AppPaths.IsPortable ? " · Portable" : string.Empty);
        RefreshWhatsNew();
        LoadModes();
        LoadAudio();
        LoadApi();
        // The pages load while _loading is true, so change events raised while filling them
        // neither mark the settings dirty nor save.
        LoadGeneral();
        _loading = false;
        // These loads run after _loading is cleared, so page refreshes driven by their results are
        // not suppressed.
        LoadDevicesAsync();
        LoadHistoryAsync();
        LoadSpeakers();
        // The handlers are called once with the current values so the window starts in the
        // orchestrator's present state.
        OnProgressChanged(_orchestrator.CurrentProgress);
        OnOrchestratorStateChanged(_orchestrator.State);
    }

    public void ShowPage(int page)
    {
        // Unbekannte Seite: die erste.
        var target = Nav.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is int id && id == page);
        // Only items with an int Tag equal to the page count as a match; any unknown id selects
        // the first item.
        Nav.SelectedItem = target ?? Nav.Items[0];
    }

    /// <summary>
    /// Any selection without an int Tag counts as page 0.
    /// </summary>
    public int CurrentPage => Nav.SelectedItem is ListBoxItem { Tag: int id } ? id : 0;

    // Strg+F auf der Verlaufsseite springt in die Suche.
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Keys already handled elsewhere are left alone.
        if (e.Handled || CurrentPage != SettingsPages.History) return;
        // Only Ctrl alone counts; Ctrl+Shift+F or Ctrl+Alt+F is ignored.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            HistorySearch.Focus();
            HistorySearch.SelectAll();
            e.Handled = true;
        }
    }

    private void OnHistoryListKeyDown(object sender, KeyEventArgs e)
    {
        // Delete and Ctrl+C reuse the toolbar click handlers, and only while a record is selected.
        // Marking the event handled keeps it from being processed further.
        if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && _selectedRecord is not null)
        {
            DeleteRecord_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && _selectedRecord is not null)
        {
            CopyResult_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A wheel over a closed combo box scrolls the page instead of changing the selection.
    /// </summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        RedirectWheelFromClosedComboBox(e);
    }

    /// <summary>
    /// A wheel over a *closed* combo box is cancelled and replayed on the combo's parent.
    /// Returns whether that happened.
    /// </summary>
    internal static bool RedirectWheelFromClosedComboBox(MouseWheelEventArgs e)
    {
        // OriginalSource is the innermost element under the mouse, so the walk starts inside the
        // combo's template.
        var combo = ClosedComboBoxAt(e.OriginalSource as DependencyObject);
        if (combo is null) return false;

        // Marking the event handled keeps the combo from changing its selection. The copy raised
        // on the parent uses the bubbling MouseWheelEvent with the same Delta, so an enclosing
        // scroll viewer scrolls as usual. If the combo has no UIElement parent, the wheel is
        // swallowed and nothing scrolls.
        e.Handled = true;
        (VisualTreeHelper.GetParent(combo) as UIElement)?.RaiseEvent(new MouseWheelEventArgs(
            e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = combo,
        });
        return true;
    }

    /// <summary>The closed <see cref="ComboBox"/> on or above <paramref name="source"/> — or null when
    /// there is none or the nearest one is open.</summary>
    internal static ComboBox? ClosedComboBoxAt(DependencyObject? source)
    {
        // The nearest combo above the source decides: an open one returns null, so the wheel keeps
        // scrolling its drop-down list.
        for (var at = source; at is not null; at = ParentOf(at))
            if (at is ComboBox combo)
                return combo.IsDropDownOpen ? null : combo;
        return null;
    }

    // Visual parent where there is one, the logical parent otherwise.
    private static DependencyObject? ParentOf(DependencyObject element) =>
        element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    // ------------------------------------------------------------ Window size memory

    protected override void OnSourceInitialized(EventArgs e)
    {
        // OnSourceInitialized is the first point where the window has a native handle, which
        // tinting the title bar needs.
        base.OnSourceInitialized(e);
        // Tint the title bar with the theme.
        ThemeService.ApplyTitleBar(this);
        // The handler is kept in a local variable so the same delegate can be removed on Closed.
        // Otherwise the static event would keep the closed window alive.
        Action<bool> onTheme = _ => ThemeService.ApplyTitleBar(this);
        ThemeService.AppThemeChanged += onTheme;
        Closed += (_, _) => ThemeService.AppThemeChanged -= onTheme;
    }

    /// <summary>
    /// The saved size, fitted into the work area — and never below the window's own minimum.
    /// Unusable saved values (missing, NaN, infinite, not positive) fall back to the default size.
    /// </summary>
    internal static Size FitWindowSize(double? savedWidth, double? savedHeight, Size workArea, Size minimum)
    {
        // Usable rejects null, NaN, infinite, zero and negative values; any of these falls back to
        // DefaultWidth or DefaultHeight.
        static bool Usable(double? value) => value is { } number && !double.IsNaN(number) && !double.IsInfinity(number) && number > 0;
        var width = Usable(savedWidth) ? savedWidth!.Value : DefaultWidth;
        // Example: saved 2000×500, work area 1600×900, minimum 800×600 gives a width of max(800,
        // min(2000, 1600)) = 1600 and a height of max(600, min(500, 900)) = 600. With a work area
        // only 700 wide, the width is still 800.
        var height = Usable(savedHeight) ? savedHeight!.Value : DefaultHeight;
        // Upper bound: the work area; the minimum wins over it.
        return new Size(Math.Max(minimum.Width, Math.Min(width, workArea.Width)),
            Math.Max(minimum.Height, Math.Min(height, workArea.Height)));
    }

    private void RestoreWindowSize()
    {
        var settings = _storage.Settings;
        var size = FitWindowSize(
            settings.SettingsWindowWidth,
            settings.SettingsWindowHeight,
            SystemParameters.WorkArea.Size,
            new Size(MinWidth, MinHeight));
        Width = size.Width;
        Height = size.Height;
        // Maximized state last, after Width/Height.
        if (settings.SettingsWindowMaximized)
            WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Failures are only logged, so closing never fails because of this step.
    /// </summary>
    private void SaveWindowSize()
    {
        try
        {
            // RestoreBounds, not ActualWidth/Height, unless the window is in its normal state:
            // while maximized those would be the screen size.
            var restore = WindowState == WindowState.Normal
                ? new Rect(0, 0, ActualWidth, ActualHeight)
                : RestoreBounds;
            // An empty or non-positive size is never written, so FitWindowSize would not have to
            // reject it later.
            if (restore.IsEmpty || restore.Width <= 0 || restore.Height <= 0) return;
            // Sizes are rounded to whole units, which also makes the unchanged check below
            // tolerant of fractional jitter.
            var (width, height) = (Math.Round(restore.Width), Math.Round(restore.Height));
            var maximized = WindowState == WindowState.Maximized;
            var settings = _storage.Settings;
            // If the size and state are unchanged, nothing is written.
            if (settings.SettingsWindowWidth == width && settings.SettingsWindowHeight == height
                && settings.SettingsWindowMaximized == maximized) return;
            settings.SettingsWindowWidth = width;
            settings.SettingsWindowHeight = height;
            settings.SettingsWindowMaximized = maximized;
            _selfSaving = true;
            try { _storage.SaveSettings(); }
            finally { _selfSaving = false; }
        }
        catch (Exception ex) { Log.Warn("Fenstergröße konnte nicht gespeichert werden.", ex); }
    }

    /// <summary>
    /// The two prompts default to No. Cancelling returns before any cleanup, so the window stays
    /// fully subscribed and working.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // A running model download is only abandoned when the user confirms.
        if (_localAiInstallCts is not null
            && LocalAiProgressPanel.Visibility == Visibility.Visible
            && MessageBox.Show(this,
                "Der Download der Offline-KI läuft noch (" + LocalAiProgressPercent.Text + "). Wenn du das Fenster schließt, "
                + "wird er angehalten – beim nächsten Wechsel auf „Offline“ geht es an derselben Stelle weiter.\n\nTrotzdem schließen?",
                "Download läuft",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        if (_downloadCts is not null &&
            MessageBox.Show(this,
                "Die Modelle für die Sprecher-Erkennung werden noch geladen (" + SpeakerDownloadText.Text + "). "
                + "Wenn du das Fenster schließt, wird der Download abgebrochen.\n\nTrotzdem schließen?",
                "Download läuft",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        // The local AI download is cancelled; the prompt above tells the user it resumes on the
        // next switch to offline.
        _localAiInstallCts?.Cancel();
        // Pending edits are saved before the subscriptions are removed and the timers are stopped.
        FlushSave();
        SaveWindowSize();
        StopLevelTest();
        // Hotkeys are resumed in case the window closes while the recorder has them suspended.
        _hotkeys.Resume();
        _storage.SettingsChanged -= OnExternalSettingsChanged;
        _storage.ModesChanged -= OnExternalModesChanged;
        _history.Changed -= OnHistoryChanged;
        _speakers.Profiles.Changed -= OnSpeakersChanged;
        // Each mode's PropertyChanged handler is detached so the mode objects do not keep the
        // window referenced.
        foreach (var mode in _modes) mode.PropertyChanged -= Mode_PropertyChanged;
        _saveTimer.Stop();
        _searchTimer.Stop();
        _levelTimer.Stop();
        _downloadCts?.Cancel();
        _clipPlayer?.Dispose();
        _testAudio.Dispose();
        base.OnClosing(e);
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the window.
        // PageImport is the last page created, so a null value means the pages are not all there
        // yet.
        if (PageImport is null) return; // not built yet
        // Page ids are used as indexes into this array, so its order must match the SettingsPages
        // ids and the Nav item Tags.
        FrameworkElement[] pages = { PageModes, PageAudio, PageApi, PageGeneral, PageSpeakers, PageHistory, PageImport };
        var pageId = CurrentPage;
        for (var i = 0; i < pages.Length; i++)
            pages[i].Visibility = i == pageId ? Visibility.Visible : Visibility.Collapsed;
        // Leaving the audio page stops the microphone level test.
        if (pageId != SettingsPages.Audio) StopLevelTest();   // leaving the audio page
        // These reloads run only after construction, because the constructor already loads every
        // page itself.
        if (pageId == SettingsPages.Speakers && !_loading) LoadSpeakers();
        if (pageId == SettingsPages.Api && !_loading) UpdateSpeakerModelStatus();
        if (pageId == SettingsPages.History && !_loading) LoadHistoryAsync();
        if (pageId == SettingsPages.Import && !_loading) { RefreshImportState(); LoadImportsAsync(); }
    }

    // ---------------------------------------------------------------- Save

    private void MarkSettingsDirty()
    {
        // Edits during loading are ignored, so no save is scheduled for values that were only just
        // read.
        if (_loading) return;
        _settingsDirty = true;
        // Stop followed by Start restarts the 400 ms interval on every edit. When typing with 300
        // ms gaps, the save happens only 400 ms after the last keystroke.
        _saveTimer.Stop();
        _saveTimer.Start();
    }
}
