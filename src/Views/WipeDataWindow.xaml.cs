using System.Windows;
using SpeakLord.Infrastructure;
using SpeakLord.Services;

namespace SpeakLord.Views;

/// <summary>
/// Asks before all local data is wiped, and whether the Markdown protocols in the export folder
/// go too. <see cref="Window.ShowDialog"/> gives true when the user confirmed.
/// </summary>
public partial class WipeDataWindow : Window
{
    public WipeDataWindow(HistoryStore history, string exportDirectory)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => ThemeService.ApplyTitleBar(this);
        DataDirText.Text = "Datenordner: " + AppPaths.DataDir;
        // Only files the history knows count; other files in the export folder are never touched.
        var markdown = history.GetMarkdownPaths().Count(File.Exists);
        MarkdownText.Text = $"Auch die Markdown-Protokolle löschen ({markdown} {(markdown == 1 ? "Datei" : "Dateien")} in {exportDirectory})";
        MarkdownCheck.IsEnabled = markdown > 0;
    }

    public bool IncludeMarkdown => MarkdownCheck.IsChecked == true;

    private void Delete_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
