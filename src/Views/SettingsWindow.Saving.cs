/*
 * Saves the settings window's edits with a delay: edits mark modes or settings as dirty and
 * restart a timer, and FlushSave then writes whatever is pending through the storage. While it
 * writes, a flag makes the storage change handlers ignore the window's own saves. External changes
 * reload the modes or reselect the audio source, with marking suppressed during the reload.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Vormerken statt sofort schreiben: Der Zeitgeber wird bei jeder Änderung neu
    /// gestartet, <see cref="FlushSave"/> schreibt danach.
    /// </summary>
    private void MarkModesDirty()
    {
        // Changes made while values are being filled in are not user edits and must not schedule a
        // save.
        if (_loading)
            return;
        _modesDirty = true;
        // Stopping first restarts the countdown, so a burst of edits leads to a single write.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void FlushSave()
    {
        _saveTimer.Stop();
        if (!_settingsDirty && !_modesDirty)
            return;
        // Set before writing so the change events raised by this save are ignored by the handlers
        // below.
        _selfSaving = true;
        try
        {
            if (_modesDirty)
            {
                _modesDirty = false;
                _storage.Modes.Clear();
                _storage.Modes.AddRange(_modes);
                _storage.SaveModes();
                // If the last used mode was deleted, the first mode becomes the selection, and
                // settings are marked dirty so the same flush also writes them.
                if (_storage.Modes.All(m => m.Id != _storage.Settings.LastModeId))
                {
                    _storage.Settings.LastModeId = _storage.Modes[0].Id;
                    _settingsDirty = true;
                }
            }
            if (_settingsDirty)
            {
                _settingsDirty = false;
                ApplyAudio();
                ApplyApi();
                ApplyGeneral();
                _storage.SaveSettings();
            }
            // Passing null puts the standing hint back.
            ShowSaveState(null);
        }
        catch (Exception ex)
        {
            Log.Error("Einstellungen konnten nicht gespeichert werden.", ex);
            ShowSaveState("Speichern fehlgeschlagen: " + ex.Message, isError: true);
        }
        finally
        {
            // Cleared even after a failed save, so later external changes are still handled.
            _selfSaving = false;
        }
    }

    /// <summary>Speicherstatus: Hinweis oder eine Rückmeldung.</summary>
    private void ShowSaveState(string? message, bool isError = false)
    {
        SaveState.Text = message ?? _saveStateHint;
        SaveState.SetResourceReference(TextElement.ForegroundProperty,
            isError ? "DangerBrush" : "TextFaintBrush");
    }

    /// <summary>
    /// Eigenes Speichern löst kein Neueinlesen der Audioquelle aus.
    /// </summary>
    private void OnExternalSettingsChanged()
    {
        // Einrichtungskarte und Neuigkeiten bei jedem Ereignis auffrischen,
        // auch nach einem eigenen Speichern.
        Dispatcher.InvokeAsync(RefreshAiSetupCard);
        Dispatcher.InvokeAsync(RefreshWhatsNew);
        if (_selfSaving)
            return;
        Dispatcher.InvokeAsync(() =>
        {
            // The previous value is restored rather than cleared, so a reload that is already
            // running stays marked as loading.
            var wasLoading = _loading;
            _loading = true;
            try
            {
                SetSourceRadios(_storage.Settings.Audio.Source);
            }
            finally
            {
                _loading = wasLoading;
            }
        });
    }

    private void OnExternalModesChanged()
    {
        if (_selfSaving)
            return;
        Dispatcher.InvokeAsync(LoadModes);
    }

    /// <summary>
    /// Während der Aufnahme sind die Vorschau-Knöpfe gesperrt.
    /// </summary>
    private void OnOrchestratorStateChanged(AppState state)
    {
        RefreshImportState();
        UpdatePlayerForState(state);
        // Previews need loaded chimes, so the buttons stay disabled while _chimes is null.
        var ready = _chimes != null && state != AppState.Recording;
        PreviewStartButton.IsEnabled = PreviewStopButton.IsEnabled = PreviewDoneButton.IsEnabled = ready;
    }
}
