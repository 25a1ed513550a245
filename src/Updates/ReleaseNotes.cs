namespace SpeakLord.Updates;

/// <summary>What a version brought.</summary>
public sealed record ReleaseNote(Version Version, DateOnly Date, string Notes);

/// <summary>The release notes shipped inside the program, newest first.</summary>
public static class ReleaseNotes
{
    /// <summary>How long after an update the settings window points at the news.</summary>
    private static readonly TimeSpan NoticeWindow = TimeSpan.FromDays(14);

    private static readonly ReleaseNote[] Notes =
    [
        new(new Version(1, 0, 0), new DateOnly(2026, 12, 14),
            "Diktieren per Tastenkombination, Bearbeiten markierter Texte per Sprache, Meeting-Protokolle mit Sprecher-Erkennung, " +
            "Import von Audio- und Videodateien, Verlauf mit Schlagwörtern und Markdown-Notizen, lokale KI auf diesem PC " +
            "und automatische Updates."),
    ];

    public static IReadOnlyList<ReleaseNote> Recent() => Notes;

    public static string FormatDate(DateOnly date) => date.ToString("dd.MM.yyyy");

    /// <summary>True shortly after an update to the installed version, until its notes were seen.</summary>
    public static bool ShowUpdatedNotice(string? updatedToVersion, DateTime? updatedAt, string? releaseNotesSeen,
        Version installed, DateTime now)
        => updatedToVersion == installed.ToString(3) && releaseNotesSeen != updatedToVersion
           && updatedAt is { } at && now - at < NoticeWindow;
}
