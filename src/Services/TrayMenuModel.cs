/*
 * Builds a platform-neutral tray menu as a flat list of entries from the app state, settings,
 * available voice modes, whether a last result exists, and an update label/action pair. TrayEntry
 * is an immutable record whose init properties mark separators, headers, captions and submenus, as
 * well as enabled, checked and bold state. Build assembles the list from top to bottom and hands
 * the audio-source submenu to CreateSourceGroup. Selection entries put the chosen id or enum name
 * in Argument, so a renderer can dispatch on Action plus Argument.
 */
namespace SpeakLord.Services;

using SpeakLord.Models;
using System.Linq;

/// <summary>
/// Plattformneutrales Tray-Menue-Modell: der Bauplan des Tray-Menues wohnt hier
/// (Name + Hotkey-Anzeige als Hinweis).
/// </summary>
internal sealed record TrayEntry(string Text, TrayAction Action = TrayAction.None)
{
    /// <summary>
    /// One shared instance is reused for every separator, so the built list holds the same
    /// reference several times.
    /// </summary>
    public static readonly TrayEntry Separator = new(string.Empty) { IsSeparator = true };
    public bool Enabled { get; init; } = true;
    public bool Checked { get; init; }
    public bool Bold { get; init; }
    public string? Hint { get; init; }
    public string? Argument { get; init; }
    public IReadOnlyList<TrayEntry>? Children { get; init; }
    public bool IsSeparator { get; init; }
    public bool IsHeader { get; init; }
    public bool IsCaption { get; init; }
}

internal static class TrayMenuModel
{
    /// <summary>
    /// Up to six modes are listed inline under a caption; seven or more move into an "Aktiver
    /// Modus" submenu.
    /// </summary>
    internal const int InlineModeLimit = 6;

    public static string StatusText(AppState state) => state switch
    {
        AppState.Recording  => "Aufnahme läuft",
        AppState.Processing => "KI verarbeitet",
        AppState.Error      => "Fehler – Details im Popup",
        _                   => "Bereit",
    };

    public static List<TrayEntry> Build(AppState state, AppSettings settings,
        IReadOnlyList<VoiceMode> modes, bool hasLastResult,
        (string Text, TrayService.UpdateMenuAction Action) update)
    {
        // Error counts as idle, so recording, import and update install stay available after a
        // failure.
        bool idle = state is AppState.Idle or AppState.Error;
        // The setup prompt appears only in Idle, not in Error. When shown, it replaces the status
        // in the header and takes the bold emphasis away from the toggle entry.
        bool ownVoiceSetupAi = state == AppState.Idle && AiSetup.IsNeeded(settings);

        List<TrayEntry> items =
        [
            new(ownVoiceSetupAi ? "SpeakLord  ·  KI einrichten" : $"SpeakLord  ·  {StatusText(state)}") { IsHeader = true },
            TrayEntry.Separator,
        ];
        if (ownVoiceSetupAi)
            items.Add(new TrayEntry("KI einrichten…", TrayAction.SetupAi) { Bold = true, Hint = "online oder offline" });
        // Toggle is disabled only while Processing; in Recording its text switches to stopping.
        items.Add(new TrayEntry(
            state == AppState.Recording ? "Aufnahme stoppen" : "Aufnahme starten", TrayAction.Toggle)
            { Enabled = state != AppState.Processing, Bold = !ownVoiceSetupAi,
              Hint = settings.Hotkey.ToString() });
        // The meeting entry is left out entirely, not just disabled, unless the app is idle and at
        // least one mode has MeetingMode set.
        if (idle && modes.Any(m => m.MeetingMode))
            items.Add(new TrayEntry("Meeting aufnehmen", TrayAction.Meeting) { Hint = "Mikrofon + System-Audio" });
        items.Add(new TrayEntry("Externes Meeting verarbeiten…", TrayAction.Import) { Enabled = idle, Hint = "Audiodatei" });
        items.Add(new TrayEntry("Letztes Ergebnis kopieren", TrayAction.CopyLastResult) { Enabled = hasLastResult });
        items.Add(TrayEntry.Separator);

        // The mode whose Id equals LastModeId is checked; if no Id matches, no mode is checked.
        List<TrayEntry> modeEntries = modes
            .Select(mode => new TrayEntry(mode.Name, TrayAction.SelectMode)
                { Checked = mode.Id == settings.LastModeId, Argument = mode.Id })
            .ToList();
        if (modeEntries.Count <= InlineModeLimit)
        {
            items.Add(new TrayEntry("Aktiver Modus", TrayAction.None) { IsCaption = true });
            items.AddRange(modeEntries);
        }
        else
            items.Add(new TrayEntry("Aktiver Modus", TrayAction.None) { Children = modeEntries });

        items.Add(CreateSourceGroup(state, settings));

        items.Add(TrayEntry.Separator);
        items.Add(new TrayEntry("Markdown-Ordner öffnen", TrayAction.OpenFolder));
        items.Add(new TrayEntry("Einstellungen & Verlauf", TrayAction.Settings));
        items.Add(TrayEntry.Separator);
        // A None action disables the entry, and Install is enabled only when idle. For example,
        // Install during Recording is disabled, while any other non-None action during Recording
        // stays enabled.
        items.Add(new TrayEntry(update.Text, TrayAction.Update)
        {
            Enabled = update.Action != TrayService.UpdateMenuAction.None && (update.Action != TrayService.UpdateMenuAction.Install || idle),
            Bold = update.Action == TrayService.UpdateMenuAction.Install,
        });
        items.Add(new TrayEntry("Beenden", TrayAction.Exit));
        return items;
    }

    /// <summary>
    /// The group is disabled during Recording. Each child carries the enum name, such as
    /// "Combined", in Argument, and the child matching settings.Audio.Source is checked.
    /// </summary>
    private static TrayEntry CreateSourceGroup(AppState state, AppSettings settings) => new("Audio-Quelle", TrayAction.None)
    {
        Enabled = state != AppState.Recording,
        Children = new[]
            {
                (AudioSourceKind.Microphone, "Mikrofon"),
                (AudioSourceKind.System, "System-Audio (Loopback)"),
                (AudioSourceKind.Combined, "Kombi (Mikrofon + System-Audio)"),
            }.Select(s => new TrayEntry(s.Item2, TrayAction.SetSource)
            {
                Checked = settings.Audio.Source == s.Item1,
                Argument = s.Item1.ToString(),
            }).ToList(),
    };
}
