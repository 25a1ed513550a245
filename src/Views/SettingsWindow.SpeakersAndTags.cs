/*
 * Handles the settings window's speaker profiles, history tags and bulk deletion: playing voice
 * samples, renaming or deleting profiles, the tag chip filter bar, tag editing on the selected
 * history entry, bulk tagging and deleting everything a search or filter matches. Shared window
 * state carries the work: _clipPlayer holds the one sample player, _tagFilter maps tag keys to
 * display labels, _untaggedFilter marks the "Ohne Schlagwort" chip, _knownTags lists existing
 * spellings, and _selectedRecord is the entry shown in the detail pane. Most changes end by
 * calling LoadSpeakers or LoadHistoryAsync so lists, chips and details are rebuilt from storage.
 * Deleting entries requires the orchestrator to be idle or in error, checked both before and after
 * the confirmation dialog.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;
using SpeakLord.Speakers;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using TabControl = System.Windows.Controls.TabControl;
using UserControl = System.Windows.Controls.UserControl;

namespace SpeakLord.Views;

/// <summary>
/// Einstellungen — Sprecherprofile, Schlagwörter und Löschen im Verlauf.
/// </summary>
public partial class SettingsWindow : Window
{
    // Hörprobe jedes Sprechers per Klick.
    private void SpeakerPlay_Click(object sender, RoutedEventArgs e)
    {
        // Nothing plays when there is no row or no sample file on disk; read or playback errors
        // are only logged.
        var row = RowOf(sender);
        if (row == null) return;
        var path = SpeakerProfileStore.ClipPath(row.Id);
        if (!File.Exists(path)) return;
        try { PlayClip(File.ReadAllBytes(path)); }
        catch (Exception ex) { Log.Warn("Hörprobe konnte nicht abgespielt werden.", ex); }
    }

    /// <summary>
    /// History rows use the session's own audio through SpeakerService.LoadClip; a null result
    /// plays nothing.
    /// </summary>
    private void SessionSpeakerPlay_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row?.Session is not { } sessionSpeaker) return;
        var wav = SpeakerService.LoadClip(sessionSpeaker, row.SessionAudioPath);
        if (wav != null) PlayClip(wav);
    }

    // Eigener SoundPlayer; eine laufende Wiedergabe wird vorher angehalten.
    private void PlayClip(byte[] wav)
    {
        try
        {
            StopPlayback();                       // Diktat-Ton nicht überlagern
            // The previous player is stopped and disposed before it is replaced, so at most one
            // sample plays at a time.
            _clipPlayer?.Stop();
            _clipPlayer?.Dispose();
            // The player reads from an in-memory copy of the bytes, and Play returns at once while
            // audio continues; keeping it in _clipPlayer lets later calls stop it.
            _clipPlayer = new SoundPlayer(new MemoryStream(wav));
            _clipPlayer.Play();
        }
        catch (Exception ex)
        {
            Log.Warn("Hörprobe konnte nicht abgespielt werden.", ex);
        }
    }

    // Das Namensfeld ist direkt bearbeitbar. Enter und das Verlassen des
    // Feldes speichern still; Übereinstimmung wird zusammengeführt, ein
    // neuer Name überall nachgetragen.
    private void SpeakerName_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Return saves here; marking the event handled keeps the key from being processed
        // further.
        if (e.Key != Key.Return) return;
        e.Handled = true;
        SaveSpeaker(RowOf(sender));
    }

    private void SpeakerSave_Click(object sender, RoutedEventArgs e) => SaveSpeaker(RowOf(sender));

    // Leerer Name → zurück, nichts passiert; unveränderter Name → stiller
    // No-op. Ohne Bestätigungsdialog.
    private void SpeakerName_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;
        // A name of only whitespace counts as empty and restores the original name instead of
        // saving.
        if (row.EditName.Trim().Length == 0)
        {
            row.EditName = row.OriginalName;   // leer → zurück, nichts ist weg
            return;
        }
        // Unchanged rows and rows with a merge target are not saved automatically on focus loss.
        if (!row.IsDirty || row.HasMergeTarget) return;
        // Erst nachsehen, wenn der Fokus wirklich gewandert ist — ein Klick
        // auf „✓ Übernehmen“ darf nicht doppelt speichern.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // The conditions are checked again when the queued callback runs, because a save done
            // in the meantime may already have settled the row.
            if (row.IsDirty && !row.HasMergeTarget) SaveSpeaker(row);
        });
    }

    // Die Profilanzahl vor und nach dem Umbenennen zeigt, ob zusammengeführt wurde.
    private void SaveSpeaker(SpeakerRow? row)
    {
        if (row == null) return;
        // Rows tied to a session come from the history tab, which decides which label receives the
        // result message.
        var fromHistory = row.Session is not null;
        var name = row.EditName.Trim();
        // With original "Anna", typing "  Anna " trims to "Anna" and returns a message shown
        // dimmed; an empty name returns a message shown in the danger brush.
        var problem = SpeakerNameProblem(name, row.OriginalName);
        if (problem is not null)
        {
            ShowSpeakerResult(problem, name.Length == 0 ? "DangerBrush" : "TextDimBrush", fromHistory);
            return;
        }
        try
        {
            // The sample player is released before renaming so the sample file is not held while
            // the rename works on it.
            _clipPlayer?.Stop();                  // Hörprobe-Datei gleich löschen
            _clipPlayer?.Dispose();
            _clipPlayer = null;
            // Comparing profile counts detects a merge: with 5 profiles before and 4 after, Rename
            // joined the row into an existing profile.
            var count = _speakers.Profiles.GetAll().Count;
            // The name returned by Rename is the one reported, which can differ from what was
            // typed when merging into an existing profile.
            var applied = _speakers.Rename(row.Id, name);
            var merged = _speakers.Profiles.GetAll().Count < count;
            ShowSpeakerResult(
                merged
                    ? $"✓ „{row.OriginalName}“ wurde mit dem vorhandenen Profil „{applied}“ zusammengeführt."
                    : $"✓ „{row.OriginalName}“ heißt jetzt „{applied}“ – in bisherigen Sessions nachgetragen.",
                fromHistory: fromHistory);
        }
        catch (Exception ex)
        {
            Log.Error("Sprecher konnte nicht umbenannt werden.", ex);
            ShowSpeakerResult("Umbenennen fehlgeschlagen: " + ex.Message, "DangerBrush", fromHistory);
        }
        // The speaker list is reloaded after both success and failure, but not when the name was
        // rejected.
        LoadSpeakers();
    }

    // Leerer Name → Rücksetzen (niemals versehentlich „jemand" speichern),
    // unveränderter Name → stiller No-op.
    internal static string? SpeakerNameProblem(string name, string originalName)
    {
        // The static check trims itself so callers may pass raw text; the comparison is ordinal,
        // so "anna" against "Anna" counts as a new name.
        name = name.Trim();
        if (name.Length == 0) return "Bitte zuerst einen Namen eintragen.";
        if (name == originalName) return "„" + originalName + "“ heißt bereits so – nichts geändert.";
        return null;     // neuer Name → Auto-Save erlaubt
    }

    // Ergebnishinweis unter der Listenkarte, aus der die Taste kam —
    // die Verlaufs-Schaltflächen liegen im Verlaufstab.
    private void ShowSpeakerResult(string message, string brushKey = "SuccessTextBrush", bool fromHistory = false)
    {
        // The message goes to the detail pane label for history rows, otherwise to the label under
        // the speaker list.
        var label = fromHistory ? DetailSpeakerResult : SpeakerActionResult;
        label.Text = message;
        // A resource reference is used so the foreground follows the named brush resource instead
        // of a fixed colour.
        label.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, brushKey);
        label.Visibility = Visibility.Visible;
    }

    private void SpeakerDelete_Click(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (row == null) return;
        if (MessageBox.Show(this,
                $"Stimmprofil „{row.OriginalName}“ löschen?\n" +
                "Die Person wird künftig nicht mehr wiedererkannt. " +
                "Bereits erstellte Transkripte bleiben unverändert.",
                "Stimmprofil löschen", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // The sample player is released before the profile is deleted, since that profile's sample
        // file may be playing.
        _clipPlayer?.Stop();
        _clipPlayer?.Dispose();
        _clipPlayer = null;
        _speakers.Profiles.Delete(row.Id);
    }

    private void SpeakerDeleteAll_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Wirklich alle Stimmprofile löschen?\nAlle gemerkten Stimmen und Hörproben werden entfernt. " +
                "Bereits erstellte Transkripte bleiben unverändert.",
                "Alle Stimmprofile löschen", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        // All players are released first, because every sample file goes with DeleteAll.
        _clipPlayer?.Stop();
        _clipPlayer?.Dispose();
        _clipPlayer = null;
        _speakers.Profiles.DeleteAll();
        ShowSpeakerResult("✓ Alle Stimmprofile wurden gelöscht.");
    }

    // Schlagwort-Leiste ---------------------------------------------------

    private IReadOnlyCollection<string> ActiveTagFilter()
        => _tagFilter.Values.ToList();

    /// <summary>
    /// Schlagwörter mit ihren Zählungen einmal im Hintergrund laden und daraus
    /// die Filterleiste bauen.
    /// </summary>
    private async Task LoadTagFilterAsync()
    {
        try
        {
            // Both queries run on the thread pool; after the await the code continues on the UI
            // thread, where the chips are built.
            var (counts, untagged) = await Task.Run(
                () => (_history.GetTagCounts(), _history.CountUntagged()));
            // Original spellings are kept for suggestions and for MatchKnownSpelling.
            _knownTags = counts.Select(c => c.Tag).ToList();

            // Groß-/Kleinschreibung zählt nicht, „Ausstieg" ist dieselbe
            // Etikette wie „ausstieg" — also auch derselbe Filter.
            var existing = counts.Select(c => SessionTags.Key(c.Tag)).ToHashSet();
            // Filter keys with no matching tag any more are dropped, for example a selected tag
            // whose last entry just lost it.
            var removed = _tagFilter.Keys.Where(k => !existing.Contains(k)).ToList();
            foreach (var gone in removed)
                _tagFilter.Remove(gone);

            // A chip shows as selected when its tag's key is in the active filter.
            var chips = counts
                .Select(c => new TagFilterItem(c.Tag, c.Count, _tagFilter.ContainsKey(SessionTags.Key(c.Tag)), false))
                .ToList();
            // The untagged chip also stays while its filter is active, even at count zero, so the
            // filter can still be switched off.
            if (untagged > 0 || _untaggedFilter)
                chips.Add(new TagFilterItem("Ohne Schlagwort", untagged, _untaggedFilter, true));

            HistoryTagFilter.ItemsSource = chips;
            // Managing tags is only offered when at least one tag exists.
            ManageTagsButton.IsEnabled = counts.Count > 0;
            // Ein eben verschwundenes Schlagwort darf den Filter nicht leer
            // hängenlassen.
            if (removed.Count > 0)
                _ = LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            // On failure only a warning is logged and the previous chips stay as they are.
            Log.Warn("Schlagwörter konnten nicht geladen werden.", ex);
        }
    }

    // Klick schaltet den Filter des Bausteins um; „Ohne Schlagwort“ schließt
    // die übrigen Schlagwort-Filter aus.
    private void TagFilter_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TagFilterItem item) return;
        // The untagged filter and the tag filters exclude each other: turning either on clears the
        // other.
        if (item.IsUntagged)
        {
            _untaggedFilter = !_untaggedFilter;
            if (_untaggedFilter) _tagFilter.Clear();
        }
        else
        {
            var key = SessionTags.Key(item.Label);
            // Remove returns false when the key was not selected, and then the tag is added, so
            // one click toggles it.
            if (!_tagFilter.Remove(key)) _tagFilter[key] = item.Label;
            if (_tagFilter.Count > 0) _untaggedFilter = false;
        }
        // The history reload is started without awaiting it.
        _ = LoadHistoryAsync();
    }

    // Bausteine dürfen horizontal scrollen, das Mausrad soll genügen.
    private void HistoryTagScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // When the chips fit, the event is left unhandled so the wheel keeps its normal effect.
        if (HistoryTagScroller.ScrollableWidth <= 0) return;
        // The wheel delta is halved: one notch reported as +120 moves the chips 60 pixels to the
        // left, and -120 moves them right.
        HistoryTagScroller.ScrollToHorizontalOffset(HistoryTagScroller.HorizontalOffset - e.Delta / 2.0);
        e.Handled = true;
    }

    /// <summary>Schlagwörter des gewählten Eintrags neu zeichnen.</summary>
    private void ShowDetailTags(SessionRecord? record)
    {
        // A record with no tags, or no record, yields an empty list.
        var tags = record?.Tags ?? [];
        // The second argument is true only for the first tag and only when there are at least two
        // tags.
        DetailTags.ItemsSource = tags
            .Select((tag, i) => new DetailTagItem(tag, i == 0 && tags.Count > 1)).ToList();
        DetailTagHint.Text = "Schlagwort hinzufügen…";
        // Meeting entries get a tooltip with an example of what to enter as a tag.
        DetailTagInput.ToolTip = record?.Workflow == Workflows.Meeting
            ? "Zum Beispiel den Kunden oder das Projekt. Das erste Schlagwort bestimmt den Ordner der Markdown-Datei."
            : "Das erste Schlagwort bestimmt den Ordner der Markdown-Datei.";
        // Redrawing also clears the input and closes the suggestion popup.
        DetailTagInput.Text = string.Empty;
        DetailTagSuggestions.IsOpen = false;
    }

    /// <summary>Schlagwörter des gewählten Eintrags speichern und die Dateien nachziehen.</summary>
    private void ApplyDetailTags(IEnumerable<string> tags)
    {
        var record = _selectedRecord;
        if (record == null) return;
        // The cleaned list is what gets stored and what is put on the record, so memory and
        // storage agree.
        var clean = SessionTags.CleanList(tags);
        try
        {
            SessionTags.Apply(_history, _storage.ExportDirectory, record.Id, clean);
            // The in-memory record changes only after Apply succeeded; on an exception it keeps
            // its old tags.
            record.Tags = clean;
            ShowDetailTags(record);
        }
        catch (Exception ex)
        {
            Log.Warn("Schlagwörter konnten nicht gespeichert werden.", ex);
            MessageBox.Show(this, "Die Schlagwörter ließen sich nicht speichern: " + ex.Message,
                "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns a fresh list, so callers can reorder or filter it without changing the record's own
    /// tags.
    /// </summary>
    private List<string> CurrentDetailTags() => [.. _selectedRecord?.Tags ?? []];

    private void AddDetailTags(string input)
    {
        // The input may yield several tags; if it yields none nothing changes.
        var adding = SessionTags.Parse(input);
        if (adding.Count == 0) return;
        // New tags follow the existing ones, each mapped to an existing spelling with the same
        // key, so typing "ausstieg" when "Ausstieg" is known adds "Ausstieg".
        ApplyDetailTags(CurrentDetailTags().Concat(adding.Select(MatchKnownSpelling)));
    }

    // Wer ein Schlagwort erkennbar meint und es dann anders schreibt, macht
    // daraus ein zweites Schlagwort mit allem, was daran hängt — Ordner in
    // Obsidian, Filter in der Leiste.  Bekannte Schreibweisen gehen vor.
    private string MatchKnownSpelling(string tag)
        => _knownTags.FirstOrDefault(k => SessionTags.Key(k) == SessionTags.Key(tag)) ?? tag;

    private void DetailTagRemove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string name) return;
        // Removal compares keys, so every spelling that shares the clicked tag's key is removed.
        ApplyDetailTags(CurrentDetailTags().Where(t => SessionTags.Key(t) != SessionTags.Key(name)));
    }

    // Das Erstschlagwort bestimmt den Ordner.
    private void DetailTagMain_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string name) return;
        var tags = CurrentDetailTags();
        // The matched tag moves to the front: with tags A, B, C, clicking C gives C, A, B.
        var match = tags.FirstOrDefault(t => SessionTags.Key(t) == SessionTags.Key(name));
        if (match == null) return;
        tags.Remove(match);
        tags.Insert(0, match);
        ApplyDetailTags(tags);
    }

    private void DetailTagInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Return or a comma commits the typed text; handling the event keeps the comma out of the
        // box.
        if (e.Key is Key.Return or Key.OemComma)
        {
            e.Handled = true;
            AddDetailTags(DetailTagInput.Text);
        }
        else if (e.Key == Key.Down && DetailTagSuggestions.IsOpen
                 && DetailTagSuggestionList.Items.Count > 0)
        {
            e.Handled = true;
            // Down moves keyboard focus into the popup's first suggestion so arrow keys go on in
            // the list.
            DetailTagSuggestionList.SelectedIndex = 0;
            (DetailTagSuggestionList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
        }
        else if (e.Key == Key.Escape) DetailTagSuggestions.IsOpen = false;
    }

    // Tippen bringt sofort die Vorschläge der bekannten Schlagwörter.
    private void DetailTagInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint shows only while the box is empty.
        DetailTagHint.Visibility = DetailTagInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var suggestions = TagSuggestions(DetailTagInput.Text, _knownTags, CurrentDetailTags());
        DetailTagSuggestionList.ItemsSource = suggestions;
        // The popup opens only while the box still has keyboard focus, so text set in code does
        // not open it.
        DetailTagSuggestions.IsOpen = suggestions.Count > 0 && DetailTagInput.IsKeyboardFocused;
    }

    /// <summary>Bekannte, noch nicht vergebene Schlagwörter, die das Getippte enthalten — Präfixtreffer zuerst, höchstens acht.</summary>
    internal static List<string> TagSuggestions(
        string input, IEnumerable<string> known, IEnumerable<string> already)
    {
        // Matching compares keys. With known keys "ausstieg", "haus", "messe" and typed "aus":
        // "ausstieg" starts with it and ranks first, "haus" only contains it and ranks second,
        // "messe" is left out. Empty input keeps every tag not yet taken.
        var typed = SessionTags.Key(input);
        var taken = already.Select(SessionTags.Key).ToHashSet();
        return known
            .Where(k => !taken.Contains(SessionTags.Key(k))
                        && (typed.Length == 0 || SessionTags.Key(k).Contains(typed)))
            .OrderBy(k => SessionTags.Key(k).StartsWith(typed) ? 0 : 1)
            .Take(8)
            .ToList();
    }

    private void DetailTagInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Wer die Liste anklickt, gibt das Feld nicht sofort auf.
        if (e.NewFocus is DependencyObject next
            && DetailTagSuggestionList.IsAncestorOf(next)) return;
        // The popup closes only when focus moves to something outside the suggestion list.
        DetailTagSuggestions.IsOpen = false;
    }

    private void DetailTagSuggestion_Click(object sender, MouseButtonEventArgs e)
    {
        // The click adds whatever item the list has selected at that moment.
        if (DetailTagSuggestionList.SelectedItem is string tag) AddDetailTags(tag);
    }

    private void DetailTagSuggestionList_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter adds the selected suggestion and returns focus to the input for further typing.
        if (e.Key == Key.Enter && DetailTagSuggestionList.SelectedItem is string tag)
        {
            e.Handled = true;
            AddDetailTags(tag);
            DetailTagInput.Focus();
        }
        else if (e.Key == Key.Escape) { DetailTagSuggestions.IsOpen = false; DetailTagInput.Focus(); }
    }

    /// <summary>Massenleiste — eingeblendet bei mehr als einer Auswahl.</summary>
    private void UpdateBulkTagBar()
    {
        var count = HistoryList.SelectedItems.Count;
        // The bar shows from two selected entries; the count text is updated even while it is
        // hidden.
        BulkTagBar.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
        BulkTagCount.Text = $"{count} Einträge markiert – Schlagwort für alle:";
    }

    private void BulkTagInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        e.Handled = true;
        ApplyBulkTags();
    }

    private void BulkTagApply_Click(object sender, RoutedEventArgs e) => ApplyBulkTags();

    private void ApplyBulkTags()
    {
        // Known spellings are applied once here, before the same tags go to every selected record.
        var adding = SessionTags.Parse(BulkTagInput.Text)
            .Select(MatchKnownSpelling).ToList();
        // Only SessionRecord items among the selection are tagged; nothing happens without tags or
        // records.
        var records = HistoryList.SelectedItems.OfType<SessionRecord>().ToList();
        if (adding.Count == 0 || records.Count == 0) return;
        try
        {
            foreach (var record in records)
            {
                // Each record keeps its own tags with the new ones appended; an exception ends the
                // loop, leaving earlier records tagged and the input text in place.
                SessionTags.Apply(_history, _storage.ExportDirectory, record.Id,
                    (record.Tags ?? []).Concat(adding));
            }
            // The input is cleared only after every record was saved.
            BulkTagInput.Text = string.Empty;
        }
        catch (Exception ex)
        {
            Log.Warn("Schlagwörter für mehrere Einträge konnten nicht gespeichert werden.", ex);
        }
        // Reloads the list, the chips and the detail pane's record, so they show the added tags.
        _ = LoadHistoryAsync();
    }

    private void ManageTags_Click(object sender, RoutedEventArgs e)
    {
        // The manager window is modal and gets a callback that deletes all entries with one tag,
        // asking with that window as owner; the history reloads after it closes.
        new TagManagerWindow(_history, _storage.ExportDirectory,
            (owner, tag) => ConfirmAndDeleteEntries(owner, null, null, [tag], false)) { Owner = this }.ShowDialog();
        _ = LoadHistoryAsync();      // Bausteine + Treffer neu
    }

    // Baustein-Menü.
    private static TagFilterItem? ChipOf(object? sender) =>
        (sender as FrameworkElement)?.DataContext as TagFilterItem;

    /// <summary>Nur diesen Baustein filtern — alle übrigen Schlagwort-Filter fallen weg.</summary>
    private void TagFilterShowOnly_Click(object sender, RoutedEventArgs e)
    {
        var item = ChipOf(sender);
        if (item == null) return;
        // Show only: all tag filters are cleared, then only this chip's filter is set.
        _tagFilter.Clear();
        _untaggedFilter = item.IsUntagged;
        if (!item.IsUntagged) _tagFilter[SessionTags.Key(item.Label)] = item.Label;
        _ = LoadHistoryAsync();
    }

    private void TagFilterDeleteEntries_Click(object sender, RoutedEventArgs e)
    {
        var item = ChipOf(sender);
        if (item == null) return;
        // The untagged chip deletes entries without tags; any other chip deletes entries carrying
        // its label.
        ConfirmAndDeleteEntries(this, null, null,
            item.IsUntagged ? [] : [item.Label], item.IsUntagged);
    }

    // Entfernen nimmt nur das Schlagwort weg — die Einträge bleiben.
    private void TagFilterRemoveTag_Click(object sender, RoutedEventArgs e)
    {
        var item = ChipOf(sender);
        // The untagged chip has no tag to remove.
        if (item == null || item.IsUntagged) return;
        // Picks singular or plural wording for the question, for example "3 Einträgen".
        var entries = item.Count == 1 ? "einem Eintrag" : $"{item.Count} Einträgen";
        if (MessageBox.Show(this, $"Das Schlagwort „{item.Label}“ aus {entries} entfernen?\n" +
                "Die Einträge selbst bleiben erhalten.",
                "Schlagwort entfernen", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The return value of DeleteTag is passed to UpdateFiles so the exported files follow
            // the tag removal.
            var changed = _history.DeleteTag(item.Label);
            SessionTags.UpdateFiles(_history, _storage.ExportDirectory, changed);
        }
        catch (Exception ex)
        {
            Log.Warn("Schlagwort konnte nicht entfernt werden.", ex);
            MessageBox.Show(this, "Das ging nicht: " + ex.Message, "SpeakLord",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { Mouse.OverrideCursor = null; }
        // The history reloads after success and after failure, and the cursor was already reset in
        // finally.
        _ = LoadHistoryAsync();
    }

    // Löschen nach Suche/Filter.
    private void DeleteMatches_Click(object sender, RoutedEventArgs e)
        => ConfirmAndDeleteEntries(this, HistorySearch.Text, SelectedHistoryWorkflow(), ActiveTagFilter(), _untaggedFilter);

    private bool CanDeleteNow()
    {
        // Deleting is allowed only while nothing is recording or processing.
        return _orchestrator.State is AppState.Idle or AppState.Error;
    }

    private bool ConfirmAndDeleteEntries(Window owner, string? query, string? workflow,
        IReadOnlyCollection<string> tags, bool untagged)
    {
        if (!CanDeleteNow())
        {
            MessageBox.Show(owner, "Es läuft gerade eine Aufnahme oder Verarbeitung. Bitte anschließend erneut versuchen.",
                "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        List<HistoryStore.DeletionCandidate> candidates;
        // A failing search is logged and ends the deletion silently with false.
        try { candidates = _history.FindForDeletion(query, workflow, tags, untagged); }
        catch (Exception ex)
        {
            Log.Warn("Einträge zum Löschen konnten nicht ermittelt werden.", ex);
            return false;
        }
        // With no matches no dialog appears and false is returned.
        if (candidates.Count == 0) return false;

        // The dialog gets counts of entries, audio files and Markdown files; the other-tags figure
        // is computed only when filtering by tags, otherwise it is zero with no names.
        var dialog = new ConfirmDeleteWindow(candidates.Count,
            SpeakLord.Services.HistoryCleanup.DescribeFilter(query, workflow, tags, untagged),
            SpeakLord.Services.HistoryCleanup.AudioFiles(candidates).Count,
            SpeakLord.Services.HistoryCleanup.MarkdownFiles(candidates).Count,
            tags.Count > 0 ? SpeakLord.Services.HistoryCleanup.OtherTags(candidates, tags)
                : (0, Array.Empty<string>())) { Owner = owner };
        // ShowDialog returns a nullable bool; only an explicit true continues.
        if (dialog.ShowDialog() != true) return false;
        // Zwischen Treffersuche und Bestätigung kann eine Aufnahme starten.
        if (!CanDeleteNow())
        {
            MessageBox.Show(owner, "Es läuft gerade eine Aufnahme oder Verarbeitung. Bitte anschließend erneut versuchen.",
                       "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // Playback is stopped and the selection cleared before any files are removed.
        StopPlayback(close: true);
        _selectedRecord = null;
        SpeakLord.Services.HistoryCleanup.Result result;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Delete also receives a callback that clears the speaker profiles' session data for
            // an id.
            result = SpeakLord.Services.HistoryCleanup.Delete(_history, candidates,
                 dialog.IncludeMarkdown, id => _speakers.Profiles.ClearSession(id));
        }
        catch (Exception ex)
        {
            Log.Error("Verlaufseinträge konnten nicht gelöscht werden.", ex);
            MessageBox.Show(owner, "Die Einträge ließen sich nicht löschen: " + ex.Message,
                       "SpeakLord", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally { Mouse.OverrideCursor = null; }

        // After a successful deletion all filters and the search are reset, since the matching
        // entries are gone.
        _tagFilter.Clear();
        _untaggedFilter = false;
        HistorySearch.Text = string.Empty;
        HistoryFilterAll.IsChecked = true;
        // For example, 3 deleted entries and 2 locked files give "3 Einträge gelöscht – 2
        // Datei(en) waren gesperrt (Details im Protokoll)".
        ShowHistoryNotice((result.Deleted == 1 ? "1 Eintrag gelöscht" : $"{result.Deleted} Einträge gelöscht")
                      + (result.FailedFiles.Count > 0
                          ? $" – {result.FailedFiles.Count} Datei(en) waren gesperrt (Details im Protokoll)"
                          : string.Empty));
        _ = LoadHistoryAsync();
        // True tells callers that entries were really deleted.
        return true;
    }

    private void ShowHistoryNotice(string text)
    {
        HistoryNotice.Text = text;
        HistoryNotice.Visibility = Visibility.Visible;
        // Any earlier timer is stopped so its tick cannot hide the new notice early; the new
        // notice hides after six seconds.
        _historyNoticeTimer?.Stop();
        _historyNoticeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _historyNoticeTimer.Tick += (_, _) => { _historyNoticeTimer?.Stop(); HistoryNotice.Visibility = Visibility.Collapsed; };
        _historyNoticeTimer.Start();
    }

    private async Task UpdateDeleteMatchesButtonAsync(string? query, string? workflow,
        IReadOnlyCollection<string> tags, bool untagged, int listed)
    {
        // Die Anzahl ist erst ab 300 eine Antwort — darunter zählt der
        // angezeigte Bestand (siehe LoadHistoryAsync).
        if (!HistoryCleanup.HasFilter(query, workflow, tags, untagged) || listed == 0)
        {
            // The button is hidden when no search or filter is active or when the list shows
            // nothing.
            DeleteMatchesButton.Visibility = Visibility.Collapsed;
            return;
        }
        int total = listed;
        // Below 300 listed entries the list already holds every match; from 300 up the matches are
        // counted in the background.
        if (listed >= 300)
        {
            // If counting fails, the listed number is shown instead.
            try { total = await Task.Run(() => _history.CountMatching(query, workflow, tags, untagged)); }
            catch (Exception ex) { Log.Warn("Treffer konnten nicht gezählt werden.", ex); }
        }
        // One match reads "Treffer löschen…"; 412 matches read "Alle 412 Treffer löschen…".
        var text = total == 1 ? "Treffer löschen…" : $"Alle {total} Treffer löschen…";
        DeleteMatchesText.Text = text;
        // The accessible name is the same text without the trailing ellipsis.
        System.Windows.Automation.AutomationProperties.SetName(DeleteMatchesButton, text.TrimEnd('…'));
        DeleteMatchesButton.ToolTip = "Löscht alles, was Suche und Filter gerade zeigen – mit Rückfrage.";
        DeleteMatchesButton.Visibility = Visibility.Visible;
    }

    // Kann von einem Hintergrund-Thread kommen.
    private void OnUpdatesChanged() =>
        Dispatcher.InvokeAsync(RefreshUpdateStatus);
}
