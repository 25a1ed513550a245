/*
 * Runs the general page of the settings window: the update block, the "what's new" line, the
 * hotkey recorder, the folder buttons and the logo easter egg. RefreshUpdateStatus reads the
 * update service's state, the network offline flag and the stored update mode, and turns them into
 * a status line, an info text and a choice of buttons. Ordinary form edits only mark the settings
 * dirty, which leads to a delayed save. Changes to the update mode, the offline switch and the
 * hotkey are saved at once. Installing, downloading and the easter egg are announced through
 * events, and the subscribers do the actual work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Updates;

namespace SpeakLord.Views;

public partial class SettingsWindow : System.Windows.Window
{
    /// <summary>
    /// Raised from two places: the logo click counter here, and the Konami key tracker wired up in
    /// the constructor.
    /// </summary>
    public event System.Action? EasterEggRequested;
    /// <summary>
    /// Raised by UpdateInstall_Click only when the update service is already in the Ready state.
    /// </summary>
    public event System.Action? UpdateInstallRequested;
    /// <summary>
    /// Raised by UpdateInstall_Click in every other state; the button is only visible in those
    /// states while Available and online.
    /// </summary>
    public event System.Action? UpdateDownloadRequested;
    public event System.Action<bool>? WipeDataRequested;

    /// <summary>
    /// Die Statuszeile des Update-Blocks samt Farb-Ressource — eine reine Funktion über den
    /// Zustand des <see cref="UpdateService"/>, ohne WPF.
    /// </summary>
    internal static (string Text, string Brush) ShortUpdateStatus(UpdateState state, string? latest,
        double progress, DateTime? lastChecked, bool offline, UpdateMode mode) => state switch
    {
        UpdateState.Ready => ($"Version {latest} ist bereit", "AiWorkingTextBrush"),
        UpdateState.Available when !offline => ($"Version {latest} ist verfügbar", "AiWorkingTextBrush"),
        UpdateState.Downloading => ($"Lade Version {latest}… {progress * 100:0} %", "TextDimBrush"),
        _ when offline => ("Ohne Internet – keine Updates", "TextFaintBrush"),
        UpdateState.Checking => ("Suche nach Updates…", "TextDimBrush"),
        UpdateState.UpToDate => ("✓ Aktuell" + (lastChecked is { } at ? $" · geprüft {at:HH:mm}" : string.Empty), "SuccessTextBrush"),
        UpdateState.Failed => ("Update-Prüfung fehlgeschlagen", "WarningTextBrush"),
        _ when mode == UpdateMode.Off => ("Updates sind aus", "TextFaintBrush"),
        _ => ("Noch nicht geprüft", "TextFaintBrush"),
    };

    /// <summary>Zeigt die Statuszeile (<see cref="ShortUpdateStatus"/>), den Infotext und die
    /// passenden Knöpfe des Update-Blocks.</summary>
    private void RefreshUpdateStatus()
    {
        // The state is read once, and this one value drives the status text, the age warning and
        // every button rule below.
        var state = _updates.State;
        var offline = NetworkGuard.IsOffline;
        // The last argument is true whenever no update can be fetched, either offline or with
        // updates turned off. A non-null result adds an age warning to both the status line and
        // the info text.
        var ageNotice = UpdateService.AgeNotice(UpdateService.BuildDate, DateTime.Today,
            offline || _storage.Settings.UpdateMode == SpeakLord.Models.UpdateMode.Off);
        // The arms of the switch are checked in order. Ready and Downloading win even offline, and
        // Available counts only online. After those, offline beats Checking, UpToDate and Failed,
        // and "Updates sind aus" appears only when none of these match. Example: UpToDate while
        // offline gives "Ohne Internet – keine Updates" with TextFaintBrush.
        var (text, brushKey) = ShortUpdateStatus(state, _updates.Latest?.Version, _updates.Progress,
            _updates.LastChecked, offline, _storage.Settings.UpdateMode);
        UpdateStatus.Text = text;
        // SetResourceReference binds the brush by key rather than copying it, so the colour
        // follows a theme switch.
        UpdateStatus.SetResourceReference(TextElement.ForegroundProperty, brushKey);
        // The age warning replaces the colour with WarningTextBrush in every state except Ready
        // and Downloading.
        if (ageNotice is not null && state is not (UpdateState.Ready or UpdateState.Downloading))
        {
            UpdateStatus.Text += "\nDiese Version ist über ein halbes Jahr alt.";
            UpdateStatus.SetResourceReference(TextElement.ForegroundProperty, "WarningTextBrush");
        }
        // The info text is the service's own description, the optional age notice, and then the
        // fixed explanation of what the update check sends.
        UpdateInfo.Text = _updates.Describe() + (ageNotice is null ? string.Empty : "\n\n" + ageNotice)
            + "\n\nSpeakLord fragt dafür beim Update-Server (downloads.example) nach der neuesten Version. "
            + "Übertragen werden nur die Abfrage selbst und die installierte Versionsnummer – keine Aufnahmen, Texte oder Einstellungen."
            + "\n\nJedes Update ist signiert und wird vor der Installation geprüft. "
            + "Startet eine neue Version nicht, kehrt SpeakLord von selbst zur vorherigen zurück."
            + "\n\nGanz ohne Internet: KI / API → „Wo arbeitet die KI?“ → „Ohne Internet arbeiten“.";
        // While offline, the mode combo is both disabled and hidden.
        UpdateModeCombo.IsEnabled = !offline;
        UpdateModeCombo.Visibility = offline ? Visibility.Collapsed : Visibility.Visible;
        // The check button is disabled while a check or a download is running, so no second check
        // can be started from here.
        UpdateCheckButton.IsEnabled = !offline && state != UpdateState.Checking && state != UpdateState.Downloading;
        // This condition matches the status line: Ready always offers installing, while Available
        // offers it only online.
        var installOffered = state == UpdateState.Ready || (state == UpdateState.Available && !offline);
        UpdateInstallButton.Visibility = installOffered ? Visibility.Visible : Visibility.Collapsed;
        // The check and install buttons are never shown together. Offline hides the check button
        // completely, so only a Ready update stays actionable.
        UpdateCheckButton.Visibility = installOffered || offline ? Visibility.Collapsed : Visibility.Visible;
        // In Ready the update is already downloaded, so the label says install. Otherwise the same
        // button first starts a download.
        UpdateInstallButton.Content = state == UpdateState.Ready ? "Jetzt installieren" : "Laden und installieren";
        UpdateInstallButton.ToolTip = state == UpdateState.Ready
            ? "Installiert Version " + _updates.Latest?.Version + " und startet SpeakLord neu."
            : "Lädt Version " + _updates.Latest?.Version + ", prüft sie und startet SpeakLord damit neu.";
    }

    /// <summary>
    /// Die Zeile unter dem Logo: hervorgehoben mit Hinweis, solange nach einem Update die
    /// Neuigkeiten noch nicht gelesen wurden, sonst gedämpft.
    /// </summary>
    private void RefreshWhatsNew()
    {
        var settings = _storage.Settings;
        var installed = UpdateService.InstalledVersion;
        // ShowUpdatedNotice decides from the stored update record, whether the notes were seen,
        // the installed version and the current time. When it returns false, the link is simply
        // shown dimmed.
        var shown = ReleaseNotes.ShowUpdatedNotice(settings.UpdatedToVersion, settings.UpdatedAt,
            settings.ReleaseNotesSeen, installed, DateTime.Now);
        // The prefix shows the installed version with three components, for example "Aktualisiert
        // auf 2.4.1 · ".
        WhatsNewPrefix.Text = shown ? "Aktualisiert auf " + installed.ToString(3) + " · " : string.Empty;
        WhatsNewLink.SetResourceReference(TextElement.ForegroundProperty, shown ? "TextBrush" : "TextDimBrush");
    }

    private void WhatsNew_Click(object sender, RoutedEventArgs e)
    {
        // _selfSaving is set only for the duration of the Open call; the finally block clears it
        // even if Open throws.
        _selfSaving = true;
        try { ReleaseNotesWindow.Open(this, _storage); }
        finally { _selfSaving = false; }
        // The highlight is recomputed afterwards, because opening the notes can change whether
        // they count as seen.
        RefreshWhatsNew();
    }

    // ---------------------------------------------------------------- Updates

    private void UpdateMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // _loading is true while the constructor fills the controls, so selection changes caused
        // by that filling are ignored.
        if (_loading) return;
        MarkSettingsDirty();
        // The change is saved at once instead of waiting for the 400 ms debounce timer.
        FlushSave();
        // The stored mode is checked after the flush. Switching to Off throws away any update that
        // is already staged.
        if (_storage.Settings.UpdateMode == UpdateMode.Off) _updates.DiscardStaged();
        RefreshUpdateStatus();
    }

    /// <summary>
    /// Der Offline-Schalter wird sofort gespeichert, nicht erst mit dem Debounce-Timer.
    /// </summary>
    private void OfflineMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        MarkSettingsDirty();
        // The flush happens before logging and refreshing, so both see the new offline value.
        FlushSave();
        Log.Info(_storage.Settings.OfflineMode ? "Ohne Internet arbeiten: eingeschaltet." : "Ohne Internet arbeiten: ausgeschaltet.");
        RefreshUpdateStatus();
        UpdateUrlHints();
    }

    private async void UpdateCheck_Click(object sender, RoutedEventArgs e)
    {
        // Pending form edits are saved before the check runs.
        FlushSave();
        await _updates.CheckAsync(manual: true);
        // await resumes on the WPF dispatcher, so refreshing the controls after the check is
        // allowed here.
        RefreshUpdateStatus();
    }

    private void UpdateInstall_Click(object sender, RoutedEventArgs e)
    {
        if (_updates.State == UpdateState.Ready) UpdateInstallRequested?.Invoke();
        else UpdateDownloadRequested?.Invoke();
    }

    // ---------------------------------------------------------------- Form state

    private void General_Changed(object sender, RoutedEventArgs e) => MarkSettingsDirty();

    /// <summary>
    /// Text, toggle and combo edits on the general page all go only through MarkSettingsDirty and
    /// the debounced save.
    /// </summary>
    private void General_TextChanged(object sender, TextChangedEventArgs e) => MarkSettingsDirty();

    private void General_ComboChanged(object sender, SelectionChangedEventArgs e) => MarkSettingsDirty();

    /// <summary>
    /// Normalisiert den Zusatz: Zeilenenden vereinheitlicht, Rand getrimmt.
    /// </summary>
    internal static string NormalizeEditPromptAddition(string? text) =>
        (text ?? string.Empty).ReplaceLineEndings("\n").Trim();

    // ---------------------------------------------------------------- Hotkey

    private void OnHotkeyRecordingChanged(bool recording)
    {
        // While recording, the registered hotkeys are suspended so that the combination being
        // pressed does not trigger them.
        if (recording)
        {
            _hotkeys.Suspend();
            SetHotkeyStatus("Neue Tastenkombination drücken…", false);
        }
        else
        {
            _hotkeys.Resume();
            // _hotkeyHint is the status text the markup started with, saved in the constructor.
            SetHotkeyStatus(_hotkeyHint, false);
        }
    }

    /// <summary>
    /// Returns whether the new combination was registered; the reset button uses the result to
    /// decide whether to update the recorder.
    /// </summary>
    private bool OnHotkeyCaptured(HotkeyDefinition hotkey)
    {
        // If registration fails, nothing is stored and the message says the previous combination
        // stays active.
        if (!_hotkeys.TryRegister(hotkey, out var message))
        {
            SetHotkeyStatus(message + " Die bisherige Tastenkombination bleibt aktiv.", true);
            return false;
        }

        _storage.Settings.Hotkey = hotkey.Clone();
        // The hotkey is saved right away rather than through the debounce timer, with _selfSaving
        // set around the save.
        _selfSaving = true;
        try { _storage.SaveSettings(); }
        finally { _selfSaving = false; }
        SetHotkeyStatus($"✓ Tastenkombination „{hotkey}“ ist ab sofort aktiv.", false, success: true);
        return true;
    }

    private void HotkeyReset_Click(object sender, RoutedEventArgs e)
    {
        // A default-constructed definition is the reset value. The recorder shows it only if
        // registering it succeeds.
        var defaultHotkey = new HotkeyDefinition();
        if (OnHotkeyCaptured(defaultHotkey))
            HotkeyRecorder.Hotkey = defaultHotkey;
    }

    private void SetHotkeyStatus(string message, bool isError, bool success = false)
    {
        HotkeyStatus.Text = message;
        // An empty message collapses the status line instead of leaving an empty gap.
        HotkeyStatus.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        // Error takes priority over success; otherwise the text uses the faint hint colour.
        HotkeyStatus.SetResourceReference(TextElement.ForegroundProperty,
            isError ? "DangerBrush" :
            success ? "SuccessTextBrush" :
            "TextFaintBrush");
    }

    // ---------------------------------------------------------------- Paths

    private void BrowseExport_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the typed folder only if it exists; otherwise InitialDirectory is
        // empty.
        var dialog = new OpenFolderDialog
        {
            Title = "Export-Ordner für Markdown-Dateien wählen",
            InitialDirectory = Directory.Exists(ExportDirBox.Text) ? ExportDirBox.Text : string.Empty,
        };
        // ShowDialog returns bool?, so cancelling (false or null) leaves the text box unchanged.
        if (dialog.ShowDialog(this) == true)
            ExportDirBox.Text = dialog.FolderName;
    }

    private void OpenExport_Click(object sender, RoutedEventArgs e)
    {
        // Pending edits are saved before the export folder is read from storage.
        FlushSave();
        TrayService.OpenFolder(_storage.ExportDirectory);
    }

    private void OpenData_Click(object sender, RoutedEventArgs e) => TrayService.OpenFolder(AppPaths.DataDir);

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        var logFile = Path.Combine(AppPaths.LogDir, "speaklord.log");
        // The log file is opened if it exists; otherwise its folder is opened.
        if (File.Exists(logFile)) OpenWithShell(logFile);
        else TrayService.OpenFolder(AppPaths.LogDir);
    }

    private void OpenLicenses_Click(object sender, RoutedEventArgs e)
    {
        // WriteFile returns the path it wrote. Any exception while writing or opening is only
        // logged.
        try { OpenWithShell(LicenseNotices.WriteFile(AppPaths.DataDir)); }
        catch (Exception ex) { Log.Warn("Die Lizenzhinweise konnten nicht geöffnet werden.", ex); }
    }

    private static void OpenWithShell(string path)
    {
        // UseShellExecute lets the shell open the path with its associated program; a failure is
        // logged and not thrown.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn(path + " konnte nicht geöffnet werden.", ex); }
    }

    /// <summary>
    /// Erst fünf schnelle Klicks auf das Logo lösen das Easter Egg aus.
    /// </summary>
    private void Logo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The counter is created with 5 clicks and 450 ms in the field declaration. Push returns
        // true when that threshold is reached.
        if (_logoClicks.Push(System.DateTime.UtcNow))
            EasterEggRequested?.Invoke();
    }
}
