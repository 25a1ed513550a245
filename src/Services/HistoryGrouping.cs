using System.Globalization;

namespace SpeakLord.Services;

/// <summary>
/// Einsortieren der Verlaufseinträge in Abschnitte (Heute, Gestern, Diese Woche, Monate) für die
/// Liste der Arbeitsfläche.
/// </summary>
public static class HistoryGrouping
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Der Name des Abschnitts: „Heute“ (auch für spätere Daten), „Gestern“, „Diese Woche“
    /// (ab Montag der laufenden Woche) oder sonst der Monat mit Jahr.
    /// </summary>
    public static string GroupOf(DateTime created, DateTime today)
    {
        today = today.Date;
        var day = created.Date;
        if (day >= today)
        {
            return "Heute";
        }
        // This is checked before the week, so on a Monday the previous day still shows as
        // "Gestern".
        if (day == today.AddDays(-1))
        {
            return "Gestern";
        }
        // Sunday (0) becomes 6 and Wednesday (3) becomes 2, so weekStart is this week's Monday.
        var mondayBased = ((int)today.DayOfWeek + 6) % 7; // Montag 0 … Sonntag 6
        var weekStart = today.AddDays(-mondayBased);
        if (day >= weekStart)
        {
            return "Diese Woche";
        }
        // Month names are German regardless of the current culture.
        return day.ToString("MMMM yyyy", German);
    }
}
