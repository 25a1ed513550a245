/*
 * Fills the settings window's list of imported meetings, takes import files by drag-and-drop or
 * browsing, and switches transcription and text editing between cloud providers and the AI on this
 * PC. Going offline runs through GoOfflineAsync, which checks programs and models on disk, may
 * load a catalog, confirm a download, install it and then store the cloud choice before applying
 * the local AI. GoOnline puts the stored cloud choice back. The field _localAiInstallCts doubles
 * as the marker that an install is running, and AiPlace_Checked and RefreshLocalAiCard both check
 * it. _settingPlace and _loading keep handlers from treating programmatic control changes as user
 * input. The static helpers build the German texts for the status lines, the confirmation dialog
 * and the download progress.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Speakers;

namespace SpeakLord.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// The whole projection, including ToList, runs inside Task.Run, so the history and speaker
    /// lookups stay off the UI thread. ConfigureAwait(true) brings the continuation back to the UI
    /// thread, where ItemsSource may be assigned. On any exception the failure is only logged as a
    /// warning, and the list keeps whatever it showed before.
    /// </summary>
    private async Task LoadImportsAsync()
    {
        try
        {
            var rows = await Task.Run(() => _history.GetImported(100).Select(record =>
            {
                var info = $"{record.CreatedLabel}  ·  {record.DurationLabel}  ·  {record.ModeName}";
                // A failed record gets the warning suffix instead of speaker counts, and
                // InfoIsWarning carries the same flag to the row.
                if (record.IsFailed)
                {
                    info += "  ·  ⚠ noch nicht abgeschlossen";
                }
                else
                {
                    // Wer in dem Meeting mitgesprochen hat, steht an den Stimm-Typen – also direkt an der Aufnahme.
                    var voices = _speakers.Profiles.GetSessionSpeakers(record.Id);
                    // Example: three voices with one unnamed appends "  ·  3 Stimmen, 1 noch ohne
                    // Namen". With no voices, nothing is appended.
                    var unnamed = voices.Count(v => !v.Profile.IsNamed);
                    if (voices.Count > 0)
                    {
                        info += $"  ·  {voices.Count} Stimmen"
                                + (unnamed > 0 ? $", {unnamed} noch ohne Namen" : string.Empty);
                    }
                }
                return new ImportRow
                {
                    Id = record.Id,
                    Title = record.ImportFileName,
                    Info = info,
                    InfoIsWarning = record.IsFailed
                };
            }).ToList()).ConfigureAwait(true);

            ImportList.ItemsSource = rows;
            // The empty placeholder is visible only when zero rows came back.
            ImportListEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Warn("Liste der externen Meetings konnte nicht geladen werden.", ex);
        }
    }

    /// <summary>
    /// Only file drops are handled. While an import runs, the cursor shows no drop effect,
    /// otherwise Copy. Other data leaves the event unhandled.
    /// </summary>
    private void Import_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = _importRunning ? DragDropEffects.None : DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void Import_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        e.Handled = true;
        // Only the first path of a multi-file drop is used. The task is discarded, so nothing here
        // awaits it or observes its exceptions.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
        {
            _ = SelectImportFileAsync(files[0]);
        }
    }

    private void ImportBrowse_Click(object sender, RoutedEventArgs e) => BrowseImportFile();

    private void ImportStart_Click(object sender, RoutedEventArgs e) => RunImportAsync();

    private void ImportCancel_Click(object sender, RoutedEventArgs e) => _orchestrator.RequestCancel();

    private void ImportOpenRecord_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must hold a boxed long. An int or any other type does not match, and the click
        // does nothing.
        if ((sender as FrameworkElement)?.Tag is long id)
        {
            ShowRecordInHistory(id);
        }
    }

    /// <summary>
    /// This is a pure mapping from disk and provider flags to the card text. ready needs the
    /// programs and both kinds of model. offline needs both roles local, and mixed needs at least
    /// one. Because offline is tested first, the mixed branch only sees exactly one local role.
    /// Example: SttLocal true and LlmLocal false gives the mixed text that starts with the
    /// transcription half. SpeakerModels only changes the two "ready" texts.
    /// </summary>
    internal static OfflineView DescribeOffline(OfflineState s)
    {
        var ready = s.ProgramsReady && s.SttModel && s.TextModel;
        var offline = s.SttLocal && s.LlmLocal;
        var mixed = s.SttLocal || s.LlmLocal;

        string status;
        if (offline)
        {
            status = ready
                ? "Offline – Transkription und Textbearbeitung laufen auf diesem PC. Aufnahmen und Texte verlassen den Rechner nicht."
                  + (s.SpeakerModels ? string.Empty : " Für die Sprecher-Erkennung fehlen noch die Modelle – „Nach neuen Fassungen suchen“ lädt sie.")
                : "Offline gewählt, aber es fehlen noch Programme oder Modelle – „Nach neuen Fassungen suchen“ lädt sie.";
        }
        else if (mixed)
        {
            // Which role is named as local depends on SttLocal, and both variants end with the
            // same cloud sentence.
            status = (s.SttLocal
                         ? "Gemischt: Die Transkription läuft auf diesem PC, die Textbearbeitung"
                         : "Gemischt: Die Textbearbeitung läuft auf diesem PC, die Transkription")
                     + " über einen Cloud-Anbieter. „Offline“ stellt beides auf diesen PC um.";
        }
        else if (ready)
        {
            status = "Online – über die Cloud-Anbieter unten. Die KI für diesen PC ist schon geladen: Der Wechsel auf „Offline“ geht sofort"
                     + (s.SpeakerModels ? "." : ". Für die Sprecher-Erkennung fehlen dann noch Modelle (rund 118 MB) – „Nach neuen Fassungen suchen“ lädt sie.");
        }
        else
        {
            status = "Online – über die Cloud-Anbieter unten. Beim ersten Wechsel auf „Offline“ lädt SpeakLord einmalig die KI für diesen PC – je nach Grafikkarte rund 4 bis 9 GB. Vorher siehst du die genaue Größe.";
        }

        return new OfflineView(status, offline, mixed, offline);
    }

    private void RefreshLocalAiCard()
    {
        // If either card element is missing, nothing is updated.
        if (LocalAiCard == null || FallbackCard == null)
        {
            return;
        }

        var layout = LocalAiLayout.Resolve();
        // The state is read fresh from the files on disk and from the current provider ids. The
        // last argument passes whether a cloud snapshot is stored.
        var view = DescribeOffline(new OfflineState(
            File.Exists(layout.LlamaServer) && (File.Exists(layout.WhisperCpuServer) || File.Exists(layout.WhisperCudaServer)),
            layout.Models(LocalAiRole.Transcription).Count > 0,
            layout.Models(LocalAiRole.Text).Count > 0,
            SpeakerModels.AreInstalled,
            _sttProviderId == LocalAi.PresetId,
            _llmProviderId == LocalAi.PresetId,
            _storage.Settings.LocalAi.CloudBeforeLocal != null));

        // While the download panel is visible, the status text is left alone, so the downloading
        // text set by GoOfflineAsync stays.
        if (LocalAiProgressPanel.Visibility != Visibility.Visible)
        {
            LocalAiStatus.Text = view.Status;
        }

        // The radio buttons are synced only when no install runs. GoOfflineAsync calls this again
        // in its finally block after clearing the field, and that is when a declined or failed
        // switch snaps the buttons back.
        if (_localAiInstallCts == null)
        {
            // With _settingPlace set, AiPlace_Checked ignores these programmatic checks. The
            // finally block resets it even if setting IsChecked throws.
            _settingPlace = true;
            try
            {
                ModeOffline.IsChecked = view.Offline;
                ModeOnline.IsChecked = !view.Offline;
            }
            finally
            {
                _settingPlace = false;
            }
        }

        // Roles that use the local preset need no API key, so their key label and row are hidden.
        var sttKeyVisibility = _sttProviderId == LocalAi.PresetId ? Visibility.Collapsed : Visibility.Visible;
        var llmKeyVisibility = _llmProviderId == LocalAi.PresetId ? Visibility.Collapsed : Visibility.Visible;
        SttKeyLabel.Visibility = SttKeyRow.Visibility = sttKeyVisibility;
        LlmKeyLabel.Visibility = LlmKeyRow.Visibility = llmKeyVisibility;
        LocalAiDetails.Visibility = view.ShowDetails ? Visibility.Visible : Visibility.Collapsed;
        FallbackCard.Visibility = view.HideFallback ? Visibility.Collapsed : Visibility.Visible;
        // The null-conditional calls yield nulls when _localAi is null, and DescribeLocalAi then
        // reports that nothing is loaded.
        LocalAiFolderInfo.Text = DescribeLocalAi(layout,
            _localAi?.RunningModel(LocalAiRole.Transcription),
            _localAi?.RunningModel(LocalAiRole.Text));
    }

    /// <summary>
    /// This is async void because it is an event handler. It does nothing during loading, during
    /// programmatic radio changes or while an install runs. The sender decides the direction.
    /// </summary>
    private async void AiPlace_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || _settingPlace || _localAiInstallCts != null)
        {
            return;
        }

        if (sender == ModeOffline)
        {
            await GoOfflineAsync(false);
        }
        else
        {
            GoOnline();
        }
    }

    /// <summary>
    /// Passing true forces a catalog check even when everything is already on disk, which is how
    /// updates are found.
    /// </summary>
    private async void LocalAiUpdate_Click(object sender, RoutedEventArgs e) => await GoOfflineAsync(true);

    /// <summary>
    /// Cancelling the token ends GoOfflineAsync through its OperationCanceledException branch.
    /// </summary>
    private void LocalAiCancel_Click(object sender, RoutedEventArgs e) => _localAiInstallCts?.Cancel();

    /// <summary>
    /// Joins four lines with "\n": folder, programs, model counts and loaded models. The whisper
    /// server counts as present when either the CPU or the CUDA build exists, and the NVIDIA note
    /// appears only if the CUDA build exists. Example: runningStt "a" and runningLlm null gives
    /// "Geladen: a.".
    /// </summary>
    internal static string DescribeLocalAi(LocalAiLayout layout, string? runningStt, string? runningLlm)
    {
        var lines = new List<string> { "Ordner: " + layout.Root };

        var missing = new List<string>();
        if (!File.Exists(layout.LlamaServer))
        {
            missing.Add("llama-server (Textbearbeitung)");
        }
        if (!File.Exists(layout.WhisperCpuServer) && !File.Exists(layout.WhisperCudaServer))
        {
            missing.Add("whisper-server (Transkription)");
        }

        lines.Add(missing.Count == 0
            ? "Programme: vorhanden" + (File.Exists(layout.WhisperCudaServer) ? " (Transkription auch für NVIDIA-Grafikkarten)." : ".")
            : "Es fehlt: " + string.Join(", ", missing) + ".");

        var sttModels = layout.Models(LocalAiRole.Transcription).Count;
        var textModels = layout.Models(LocalAiRole.Text).Count;
        lines.Add($"Modelle: {sttModels} für die Transkription, {textModels} für die Textbearbeitung.");

        lines.Add(runningStt == null && runningLlm == null
            ? "Geladen: nichts – die KI startet mit der nächsten Aufnahme."
            : "Geladen: " + string.Join(", ", new[] { runningStt, runningLlm }.Where(m => m != null)) + ".");

        return string.Join("\n", lines);
    }

    private void LocalAi_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // The device is read before the page is saved and compared afterwards. Only a real device
        // change stops both running servers.
        var device = _storage.Settings.LocalAi.Device;
        MarkSettingsDirty();
        FlushSave();

        if (_storage.Settings.LocalAi.Device != device && _localAi != null)
        {
            _localAi.Stop(LocalAiRole.Text);
            _localAi.Stop(LocalAiRole.Transcription);
        }

        RefreshLocalAiCard();
    }

    /// <summary>
    /// An empty text collapses the line. success picks the brush: true gives success, false gives
    /// warning, null gives dim. SetResourceReference keeps the brush following the resource if it
    /// changes.
    /// </summary>
    private void LocalAiStatusLine(string text, bool? success = null)
    {
        LocalAiInstallStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        LocalAiInstallStatus.Text = text;

        var brush = success switch
        {
            true => "SuccessTextBrush",
            false => "WarningTextBrush",
            null => "TextDimBrush"
        };
        LocalAiInstallStatus.SetResourceReference(TextElement.ForegroundProperty, brush);
    }

    private double DetectVramGb()
    {
        // VRAM is detected only when the device mode isn't Cpu. CPU mode yields 0.0, which
        // GoOfflineAsync passes on to Choose and ApplyAsDefault.
        if (_storage.Settings.LocalAi.Device != LocalAiDeviceMode.Cpu)
        {
            return LocalAiInstaller.DedicatedVramGb(LocalAiInstaller.DetectGraphics());
        }

        return 0.0;
    }

    /// <summary>
    /// Converts bytes to bits and divides by the line rate. Example: 4,294,967,296 bytes at 100
    /// Mbit/s gives 34,359,738,368 / 100,000,000 ≈ 343.6 s, which becomes "etwa 6 Min.".
    /// </summary>
    internal static string EstimateDuration(long bytes, double megabitPerSecond)
        => FormatDuration(bytes * 8L / (megabitPerSecond * 1_000_000.0));

    /// <summary>
    /// Anything under 60 seconds reads "unter einer Minute". Otherwise minutes are rounded, and
    /// values below 90 stay in minutes. Example: 5400 s → 90 min → "etwa 1 Std. 30 Min."; 7200 s →
    /// 120 min → "etwa 2 Std.".
    /// </summary>
    internal static string FormatDuration(double seconds)
    {
        if (seconds < 60.0)
        {
            return "unter einer Minute";
        }

        var minutes = (long)Math.Max(1.0, Math.Round(seconds / 60.0));
        if (minutes < 90)
        {
            return $"etwa {minutes} Min.";
        }

        var rest = minutes % 60;
        if (rest != 0)
        {
            return $"etwa {minutes / 60} Std. {rest} Min.";
        }

        return $"etwa {minutes / 60} Std.";
    }

    internal static string DescribeDownload(long done, long total, double bytesPerSecond)
    {
        var amount = FormatSize(done) + " von " + FormatSize(total);
        // A speed of zero or less means no sample yet, so no speed or remaining time is shown.
        if (bytesPerSecond <= 0.0)
        {
            return amount + " · Geschwindigkeit wird ermittelt…";
        }

        // From 1 MiB/s the speed is shown in MB/s with one decimal, below that in whole KB/s and
        // never under 1.
        var speed = bytesPerSecond >= 1_048_576.0
            ? $"{bytesPerSecond / 1_048_576.0:0.0} MB/s"
            : $"{Math.Max(1.0, bytesPerSecond / 1024.0):0} KB/s";
        // If done exceeds total, the clamp to 0 gives "unter einer Minute". Example: 512 MiB of 1
        // GiB at 2 MiB/s reads "512 MB von 1.0 GB · 2.0 MB/s · noch etwa 4 Min." (the decimal
        // separator follows the current culture).
        var remaining = FormatDuration(Math.Max(0L, total - done) / bytesPerSecond);
        return $"{amount} · {speed} · noch {remaining}";
    }

    private void GoOnline()
    {
        // Pending page edits are saved first, so they cannot later overwrite the restored
        // providers.
        FlushSave();
        var settings = _storage.Settings;
        RestoreCloud(settings, settings.LocalAi.CloudBeforeLocal);
        // The snapshot is cleared once used, so the next RememberCloud starts from a new
        // CloudSelection.
        settings.LocalAi.CloudBeforeLocal = null;
        _storage.SaveSettings();
        Log.Info("Umgestellt auf die Cloud-Anbieter.");

        _localAi?.Stop(LocalAiRole.Text);
        _localAi?.Stop(LocalAiRole.Transcription);
        ReloadApiPage();

        // Even with the providers restored, the cloud stays blocked while NetworkGuard reports
        // offline mode. This warning takes precedence over the missing-key hint.
        if (NetworkGuard.IsOffline)
        {
            LocalAiStatusLine("Online eingestellt – solange „Ohne Internet arbeiten“ an ist, sind die Cloud-Anbieter aber gesperrt.", false);
            return;
        }

        if (string.IsNullOrWhiteSpace(settings.Stt.ApiKey) || string.IsNullOrWhiteSpace(settings.Llm.ApiKey))
        {
            LocalAiStatusLine("Online eingestellt. Trag unten noch den API-Key deines Anbieters ein.", false);
            return;
        }

        LocalAiStatusLine(string.Empty);
    }

    /// <summary>
    /// Only roles that are not on a local role are copied, and their key is also stored per
    /// provider through RememberKey. An existing snapshot is reused, so a role that is already
    /// local keeps the cloud values saved earlier. Example: Stt on cloud and Llm local refreshes
    /// only the Stt fields.
    /// </summary>
    internal static void RememberCloud(AppSettings settings)
    {
        var cloud = settings.LocalAi.CloudBeforeLocal ?? new CloudSelection();

        if (!LocalAi.RoleOf(settings.Stt).HasValue)
        {
            StorageService.RememberKey(settings, settings.Stt.ProviderPreset, settings.Stt.ApiKey);
            cloud.SttPreset = settings.Stt.ProviderPreset;
            cloud.SttBaseUrl = settings.Stt.BaseUrl;
            cloud.SttModel = settings.Stt.ModelName;
            cloud.SttTransport = settings.Stt.TransportMode;
        }

        if (!LocalAi.RoleOf(settings.Llm).HasValue)
        {
            StorageService.RememberKey(settings, settings.Llm.ProviderPreset, settings.Llm.ApiKey);
            cloud.LlmPreset = settings.Llm.ProviderPreset;
            cloud.LlmBaseUrl = settings.Llm.BaseUrl;
            cloud.LlmModel = settings.Llm.ModelName;
            cloud.LlmTemperature = settings.Llm.Temperature;
        }

        settings.LocalAi.CloudBeforeLocal = cloud;
    }

    /// <summary>
    /// Puts back what <see cref="RememberCloud"/> saved, for the roles that run on this PC now; their
    /// keys come from the keys remembered per provider. Without a snapshot those roles get the
    /// endpoints of a new installation.
    /// </summary>
    internal static void RestoreCloud(AppSettings settings, CloudSelection? cloud)
    {
        if (cloud is null)
        {
            var fresh = new AppSettings();
            RememberCloud(fresh);
            // The null-forgiving operator holds because RememberCloud always assigns
            // CloudBeforeLocal.
            cloud = fresh.LocalAi.CloudBeforeLocal!;
        }

        // Only roles running locally now are changed. The key is looked up by preset and is empty
        // when none was remembered.
        if (LocalAi.RoleOf(settings.Stt).HasValue)
        {
            settings.Stt.ProviderPreset = cloud.SttPreset;
            settings.Stt.BaseUrl = cloud.SttBaseUrl;
            settings.Stt.ModelName = cloud.SttModel;
            settings.Stt.TransportMode = cloud.SttTransport;
            settings.Stt.ApiKey = settings.ProviderKeys.GetValueOrDefault(cloud.SttPreset, string.Empty);
        }

        if (LocalAi.RoleOf(settings.Llm).HasValue)
        {
            settings.Llm.ProviderPreset = cloud.LlmPreset;
            settings.Llm.BaseUrl = cloud.LlmBaseUrl;
            settings.Llm.ModelName = cloud.LlmModel;
            settings.Llm.Temperature = cloud.LlmTemperature;
            settings.Llm.ApiKey = settings.ProviderKeys.GetValueOrDefault(cloud.LlmPreset, string.Empty);
        }
    }

    /// <summary>
    /// Switches transcription and text editing to the AI on this PC. What is missing – with
    /// <paramref name="startInstall"/> also what the catalog has newer – is downloaded first: the
    /// size is shown and confirmed, the download shows its progress, can be cancelled and resumes
    /// at the same place the next time. The cloud choice is remembered for the way back.
    /// </summary>
    private async Task GoOfflineAsync(bool startInstall)
    {
        // A second call while one runs returns at once. The field set on the next line is the
        // shared running marker.
        if (_localAiInstallCts != null)
        {
            return;
        }

        var cts = _localAiInstallCts = new CancellationTokenSource();
        // Disables the setup card's offline button while this runs.
        RefreshAiSetupCard();
        var layout = LocalAiLayout.Resolve();
        try
        {
            var vramGb = DetectVramGb();
            var downloaded = false;
            // These are the same disk checks that RefreshLocalAiCard feeds into the card state.
            var ready = File.Exists(layout.LlamaServer)
                        && (File.Exists(layout.WhisperCpuServer) || File.Exists(layout.WhisperCudaServer))
                        && layout.Models(LocalAiRole.Transcription).Count > 0 && layout.Models(LocalAiRole.Text).Count > 0;
            if (!ready || startInstall)
            {
                LocalAiStatusLine("Prüfe, was für diesen PC zu laden ist…");
                var catalog = await LocalAiInstaller.Create().LoadCatalogAsync(LocalAiInstaller.CatalogUrl, cts.Token);
                // The plan combines the catalog, what is installed, the choice for the detected
                // VRAM and the app version. The sizes of its items are summed below.
                var items = LocalAiInstaller.Plan(catalog, LocalAiInstaller.LoadInstalled(layout),
                    LocalAiInstaller.Choose(catalog, vramGb), Updates.UpdateService.InstalledVersion);
                // The speaker models come along unless their own download is already running.
                var speakerModels = !SpeakerModels.AreInstalled && _downloadCts == null;
                long aiBytes = items.Sum(i => i.Size);
                var total = aiBytes + (speakerModels ? SpeakerModels.TotalBytes : 0);
                // With nothing to load, there is no dialog and no download. The switch goes ahead
                // with downloaded still false, so an update request reports "neuesten Stand".
                if (total > 0)
                {
                    var titles = items.Select(i => i.Title).Concat(speakerModels ? ["Sprecher-Erkennung"] : []);
                    // OK is the default button. Any other result clears the status and returns,
                    // and the finally block still runs and resets the radio buttons.
                    if (MessageBox.Show(this,
                            "Für die KI auf diesem PC lädt SpeakLord jetzt " + FormatSize(total) + " herunter:\n\n• "
                            + string.Join("\n• ", titles)
                            + "\n\nBei 100 Mbit/s dauert das " + EstimateDuration(total, 100) + ". Ein abgebrochener Download geht "
                            + "beim nächsten Mal an derselben Stelle weiter. Danach verlassen Aufnahmen und Texte diesen PC nicht mehr."
                            + "\n\nJetzt herunterladen?",
                            "KI für diesen PC laden", MessageBoxButton.OKCancel, MessageBoxImage.Question,
                            MessageBoxResult.OK) != MessageBoxResult.OK)
                    {
                        LocalAiStatusLine(string.Empty);
                        return;
                    }

                    LocalAiStatus.Text = DownloadingStatus;
                    LocalAiStatusLine(string.Empty);
                    LocalAiProgressBar.Value = 0;
                    LocalAiProgressPercent.Text = "0 %";
                    LocalAiProgressText.Text = string.Empty;
                    LocalAiProgressPanel.Visibility = Visibility.Visible;
                    var meter = new DownloadMeter();
                    void Show(InstallProgress p)
                    {
                        // The fraction is clamped to 0..1, and a Total of 0 shows 0 %.
                        // meter.Sample receives the byte count, and its result is used as bytes
                        // per second.
                        var fraction = p.Total > 0 ? Math.Clamp(p.Done / (double)p.Total, 0, 1) : 0;
                        LocalAiProgressBar.Value = fraction;
                        LocalAiProgressPercent.Text = $"{fraction * 100:0} %";
                        LocalAiProgressText.Text = p.Title + " · " + DescribeDownload(p.Done, p.Total, meter.Sample(p.Done));
                    }

                    // Running servers hold the files that are about to be replaced.
                    _localAi?.Stop(LocalAiRole.Text);
                    _localAi?.Stop(LocalAiRole.Transcription);
                    // Each installer report has its Total replaced by the overall total, so one
                    // bar spans the AI download and the speaker download. Speaker progress is
                    // offset by aiBytes. Example: with 4 GB of AI data, 50 MB of speaker data done
                    // shows as 4 GB plus 50 MB.
                    await LocalAiInstaller.Create().InstallAsync(layout, items,
                        new LatestOnUi<InstallProgress>(Dispatcher, p => Show(p with { Total = total })), cts.Token);
                    if (speakerModels)
                    {
                        await SpeakerModels.DownloadAsync(new LatestOnUi<long>(Dispatcher,
                            done => Show(new InstallProgress("Sprecher-Erkennung", aiBytes + done, total))), cts.Token);
                    }
                    downloaded = true;
                }
            }

            // Pending edits are saved first, so a later save of the old page state cannot undo
            // the switch.
            FlushSave();
            var settings = _storage.Settings;
            // RememberCloud reads the current roles, so it runs before ApplyAsDefault receives the
            // settings.
            RememberCloud(settings);
            // On failure the snapshot is already in the in-memory settings, but SaveSettings is
            // not called on this path.
            if (!LocalAi.ApplyAsDefault(settings, layout, vramGb))
            {
                LocalAiStatusLine("Für die KI auf diesem PC fehlen noch Programme oder Modelle – der Katalog bietet für diesen PC keine an.", false);
                return;
            }

            _storage.SaveSettings();
            Log.Info("Umgestellt auf die KI auf diesem PC.");
            ReloadApiPage();
            // The "neuesten Stand" text appears only for an update request that downloaded
            // nothing.
            LocalAiStatusLine(startInstall && !downloaded ? "✓ Die KI auf diesem PC ist auf dem neuesten Stand." : "✓ Die KI läuft jetzt auf diesem PC.", true);
        }
        catch (OperationCanceledException)
        {
            LocalAiStatusLine("Download angehalten – beim nächsten Wechsel auf „Offline“ geht es an derselben Stelle weiter.", false);
        }
        catch (Exception ex)
        {
            Log.Error("Die KI für diesen PC ließ sich nicht einrichten.", ex);
            LocalAiStatusLine("Die KI für diesen PC ließ sich nicht laden: " + ex.Message, false);
        }
        finally
        {
            // The marker is cleared before RefreshLocalAiCard, because that method skips the radio
            // sync while an install is marked running.
            cts.Dispose();
            _localAiInstallCts = null;
            LocalAiProgressPanel.Visibility = Visibility.Collapsed;
            RefreshLocalAiCard();
            RefreshAiSetupCard();
            UpdateSpeakerModelStatus();
            UpdateModeModelsWarning();
        }
    }

    /// <summary>
    /// LoadApi changes controls whose handlers check _loading and return early. The previous value
    /// is restored rather than false, so a call made during the initial load keeps _loading set.
    /// </summary>
    private void ReloadApiPage()
    {
        var wasLoading = _loading;
        _loading = true;
        try
        {
            LoadApi();
        }
        finally
        {
            _loading = wasLoading;
        }

        UpdateFallbackInfo();
    }

    /// <summary>
    /// Sizes below 1 GiB are shown in whole MB, and any positive size shows at least 1 MB. Zero or
    /// negative sizes give "0 MB". Example: 500 bytes → "1 MB"; 1.5 GiB → "1.5 GB" (separator per
    /// current culture).
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        if (bytes < 1_073_741_824L)
        {
            if (bytes > 0L)
            {
                return $"{Math.Max(1.0, bytes / 1_048_576.0):0} MB";
            }

            return "0 MB";
        }

        return $"{bytes / 1_073_741_824.0:0.0} GB";
    }

    private void LocalAiFolder_Click(object sender, RoutedEventArgs e)
    {
        var layout = LocalAiLayout.Resolve();
        try
        {
            // CreateDirectory also creates missing parent folders. A failure is only logged, and
            // opening the root folder is still attempted.
            Directory.CreateDirectory(layout.ModelsDir);
        }
        catch (Exception ex)
        {
            Log.Warn("Ordner der lokalen KI ließ sich nicht anlegen.", ex);
        }

        TrayService.OpenFolder(layout.Root);
    }
}
