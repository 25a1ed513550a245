using System.Windows;
using SpeakLord.Services;

namespace SpeakLord.Views;

/// <summary>
/// Asks before the entries of a search or filter are deleted: how many, which filter, how many
/// recordings go with them, which other tags they carry, and whether their Markdown files go too.
/// </summary>
public partial class ConfirmDeleteWindow : Window
{
    public ConfirmDeleteWindow(int count, string filterDescription, int audioFiles, int markdownFiles,
        (int Sessions, IReadOnlyList<string> Tags) otherTags)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => ThemeService.ApplyTitleBar(this);
        HeadingText.Text = count == 1 ? "Einen Eintrag löschen?" : $"{count} Einträge löschen?";
        FilterText.Text = "Betroffen: " + filterDescription + ".";
        AudioText.Text = audioFiles switch
        {
            0 => "Keine zugehörigen Aufnahmen.",
            1 => "Die zugehörige Aufnahme wird ebenfalls gelöscht.",
            _ => $"Die zugehörigen Aufnahmen ({audioFiles}) werden ebenfalls gelöscht.",
        };
        // Entries that also carry other tags disappear from those tags' filters too.
        OtherTagsText.Text = otherTags.Sessions == 0 ? string.Empty
            : (otherTags.Sessions == 1 ? "1 dieser Einträge trägt" : $"{otherTags.Sessions} dieser Einträge tragen")
              + " auch andere Schlagwörter, z. B. " + string.Join(", ", otherTags.Tags.Select(t => "„" + t + "“")) + ".";
        OtherTagsText.Visibility = otherTags.Sessions == 0 ? Visibility.Collapsed : Visibility.Visible;
        MarkdownText.Text = markdownFiles == 1
            ? "Auch die zugehörige Markdown-Datei löschen"
            : $"Auch die zugehörigen Markdown-Dateien ({markdownFiles}) löschen";
        MarkdownCheck.Visibility = markdownFiles == 0 ? Visibility.Collapsed : Visibility.Visible;
        DeleteButton.Content = count == 1 ? "Eintrag löschen" : $"{count} Einträge löschen";
    }

    public bool IncludeMarkdown => MarkdownCheck.IsChecked == true;

    private void Delete_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
