/*
 * Shows release notes from ReleaseNotes.Recent() and marks the entry for the installed version. It
 * saves that version's three-part string to settings before the window opens. With an owner the
 * window opens as a modal dialog; without one it opens as a separate topmost window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SpeakLord.Services;
using SpeakLord.Updates;

namespace SpeakLord.Views;

/// <summary>Displays release notes and marks them as seen.</summary>
public partial class ReleaseNotesWindow
{
    public sealed record Item(string Heading, string Date, string Notes);

    public ReleaseNotesWindow(IReadOnlyList<ReleaseNote> notes, Version installed)
    {
        InitializeComponent();
        SourceInitialized += delegate { ThemeService.ApplyTitleBar(this); };
        var entries = Items(notes, installed);
        NotesList.ItemsSource = entries;
        // The empty-state text appears only when no entries exist.
        EmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public static void Open(Window? owner, StorageService storage)
    {
        var installed = SpeakLord.Updates.UpdateService.InstalledVersion;
        var window = new ReleaseNotesWindow(SpeakLord.Updates.ReleaseNotes.Recent(), installed);
        // With no owner the window stands alone, so it is centered, shown in the taskbar and kept
        // on top.
        if (owner is null) { window.WindowStartupLocation = WindowStartupLocation.CenterScreen; window.ShowInTaskbar = true; window.Topmost = true; }
        else window.Owner = owner;
        var currentVersion = installed.ToString(3);
        if (storage.Settings.ReleaseNotesSeen != currentVersion)
        {
            storage.Settings.ReleaseNotesSeen = currentVersion;
            storage.SaveSettings();
        }
        if (owner is null) { window.Show(); window.Activate(); }
        else window.ShowDialog();
    }

    internal static IReadOnlyList<Item> Items(IReadOnlyList<ReleaseNote> notes, Version installed)
    {
        // The installed version is normalized first, so the " · installiert" suffix matches only a
        // note whose version equals the normalized value.
        installed = UpdateManifest.Normalize(installed);
        return notes.Select(n => new Item(
            "Version " + n.Version.ToString(3) + (n.Version == installed ? " · installiert" : string.Empty),
            SpeakLord.Updates.ReleaseNotes.FormatDate(n.Date), n.Notes)).ToList();
    }
}
