/*
 * Lists every tag from the history store with its entry count and lets the user rename, merge,
 * remove or delete entries by tag. Rename and remove both go through Run, which changes the store,
 * rewrites the Markdown files of the affected sessions, and then rebuilds the list. Only a rename
 * asks first about touching many files, through ConfirmFiles. Deleting the entries of a tag goes
 * to the callback the caller passes in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Views;

public partial class TagManagerWindow : Window {
    /// <summary>Eine Zeile der Liste – Name und Anzahl unveränderlich, der Anzeigename bearbeitbar.</summary>
    public sealed class TagRow
    {
        /// <summary>
        /// The stored tag as loaded, which store calls and the rename comparison use; EditName
        /// starts as a copy of it.
        /// </summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>Der Name zum Bearbeiten.</summary>
        public string EditName { get; set; } = string.Empty;

        public int Count { get; init; }

        public string CountLabel => Count == 1 ? "1 Eintrag" : Count + " Einträge";

        /// <summary>„Den Eintrag löschen …“ hinter einem Einzeltreffer statt „Alle 1 Einträge löschen …“.</summary>
        public string DeleteEntriesToolTip => Count == 1 ? "Den Eintrag löschen …" : "Alle " + Count + " Einträge löschen …";
    }

    /// <summary>
    /// Up to 20 affected Markdown files go ahead without asking; 21 or more bring up a
    /// confirmation.
    /// </summary>
    internal const int ConfirmFileCount = 20;
    private readonly HistoryStore _history;
    private readonly string _exportRoot;
    /// <summary>
    /// Gets the owner window and the tag name and returns true when entries were deleted; when it
    /// is null, DeleteEntries_Click does nothing.
    /// </summary>
    private readonly Func<Window, string, bool> _deleteEntries;

    public TagManagerWindow(HistoryStore history, string exportRoot, Func<Window, string, bool> deleteEntries = null)
    {
        _history = history;
        _exportRoot = exportRoot;
        _deleteEntries = deleteEntries;
        InitializeComponent();
        SourceInitialized += (_, _) => {
            ThemeService.ApplyTitleBar(this);
        };
        Load();
    }

    private void Load()
    {
        // Load builds new rows each time, so any unsaved text in other rows' name boxes is dropped
        // after every change.
        List<TagRow> rows = _history.GetTagCounts()
            .Select(static t => new TagRow { Name = t.Tag, EditName = t.Tag, Count = t.Count })
            .ToList();
        TagList.ItemsSource = rows;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Gives null when the sender is not a FrameworkElement or its DataContext is not a TagRow, and
    /// callers then do nothing.
    /// </summary>
    private static TagRow RowOf(object sender) => (sender as FrameworkElement)?.DataContext as TagRow;

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) {
            Rename(row);
        }
    }

    private void Name_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter renames; other keys reach the text box as usual.
        if (e.Key != Key.Enter || RowOf(sender) is not { } row) {
            return;
        }
        e.Handled = true;
        Rename(row);
    }

    private void Rename(TagRow row)
    {
        string target = SessionTags.Clean(row.EditName);
        // The check is ordinal, so a change of case only, such as "work" to "Work", still counts
        // as a rename.
        if (target.Length == 0 || string.Equals(target, row.Name, StringComparison.Ordinal)) {
            return;
        }
        if (!ConfirmFiles(row.Name)) {
            return;
        }
        // This is worked out before the rename, while both tags still exist. The second condition
        // leaves out the row's own tag, so a new spelling that Key maps to the same value is a
        // plain rename, not a merge.
        bool merge = _history.GetTagCounts().Any(t =>
            SessionTags.Key(t.Tag) == SessionTags.Key(target) && SessionTags.Key(t.Tag) != SessionTags.Key(row.Name));
        // Run returns -1 when the store change failed, and ShowResult then clears the line.
        int changed = Run(() => _history.RenameTag(row.Name, target));
        ShowResult(merge
            ? $"„{row.Name}“ mit „{target}“ zusammengeführt."
            : $"„{row.Name}“ heißt jetzt „{target}“.", changed);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) {
            return;
        }
        string scope = row.Count == 1 ? "einem Eintrag" : $"{row.Count} Einträgen";
        // Any answer but OK leaves the tag in place.
        if (MessageBox.Show(this, $"Das Schlagwort „{row.Name}“ aus {scope} entfernen?\nDie Einträge selbst bleiben erhalten.",
            "Schlagwort entfernen", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) {
            return;
        }
        int changed = Run(() => _history.DeleteTag(row.Name));
        ShowResult("„" + row.Name + "“ entfernt.", changed);
    }

    private void DeleteEntries_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row || _deleteEntries is null) {
            return;
        }
        if (!_deleteEntries(this, row.Name)) {
            return;
        }
        // The message uses the count of the row from before the reload.
        Load();
        ResultText.Text = row.Count == 1
            ? "Der Eintrag mit „" + row.Name + "“ wurde gelöscht."
            : $"{row.Count} Einträge mit „{row.Name}“ gelöscht.";
        // A resource reference, so the colour follows the resource when it changes.
        ResultText.SetResourceReference(ForegroundProperty, "SuccessTextBrush");
    }

    /// <summary>Vor der Änderung fragen, wie viele Markdown-Dateien angefasst werden – das darf keine Überraschung sein.</summary>
    private bool ConfirmFiles(string tag)
    {
        // Entries that Get no longer finds, or that have an empty path, add nothing to the count.
        // Whether the files exist on disk is not checked.
        int files = _history.SessionsWithTag(tag)
            .Select(id => _history.Get(id)?.MarkdownPath)
            .Count(path => !string.IsNullOrEmpty(path));
        return files <= ConfirmFileCount
            || MessageBox.Show(this, $"Dabei werden {files} Markdown-Dateien angepasst (Schlagwörter im Kopf, ggf. anderer Unterordner). Fortfahren?",
                "Schlagwörter verwalten", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Applies a store change and then rewrites the Markdown files of the returned sessions.
    /// The result is the number of files that could not be updated, not the number changed, or
    /// -1 when the change itself failed.
    /// </summary>
    private int Run(Func<List<long>> change)
    {
        try {
            // The cursor is set inside the try, so finally always resets it.
            Mouse.OverrideCursor = Cursors.Wait;
            List<long> changed = change();
            return SessionTags.UpdateFiles(_history, _exportRoot, changed);
        } catch (Exception ex) {
            Log.Warn("Schlagwort konnte nicht geändert werden.", ex);
            MessageBox.Show(this, "Das ging nicht: " + ex.Message, "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Warning);
            return -1;
        } finally {
            Mouse.OverrideCursor = null;
            // The list reloads in finally, so after a failure it still shows what the store now
            // holds.
            Load();
        }
    }

    /// <summary>
    /// failedFiles greater than zero turns the success line into a warning that points to the
    /// log. A failed change (-1) clears the line, as its message box has already said so.
    /// </summary>
    private void ShowResult(string message, int failedFiles)
    {
        if (failedFiles < 0) { ResultText.Text = string.Empty; return; }
        // For example, failedFiles 2 adds a sentence naming two files to the message and switches
        // it to the warning brush.
        ResultText.Text = failedFiles == 0
            ? message
            : $"{message} {failedFiles} Markdown-Datei(en) ließen sich nicht anpassen (gesperrt?) – Details im Protokoll.";
        ResultText.SetResourceReference(ForegroundProperty,
            failedFiles == 0 ? "SuccessTextBrush" : "WarningTextBrush");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
