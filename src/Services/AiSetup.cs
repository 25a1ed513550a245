namespace SpeakLord.Services;

/// <summary>
/// Ausgabe der Empfehlung: welcher Tab soll es sein und der Satz, der ihn begründet.
/// </summary>
/// <param name="Offline">true, wenn die Empfehlung „Offline“ heißt.</param>
public sealed record AiSetupAdvice(bool Offline, string Text);

/// <summary>
/// Die Erstkonfigurations-Weiche: prüft, ob noch eine KI eingerichtet werden muss, und
/// empfiehlt Offline oder Online passend zur Grafikkarte.
/// </summary>
public static class AiSetup
{
    // Offline laufen die lokalen Modelle auf der Grafikkarte; ab diesem Speicher (in GB) ist
    // das flott.
    internal const double OfflineRecommendedVramGb = 8d;

    public const string MissingTitle = "Noch keine KI eingerichtet";

    public const string MissingMessage =
        "Damit SpeakLord deine Aufnahmen in Text verwandeln kann, braucht es eine KI. " +
        "Trag unter „KI / API“ den API-Key eines Cloud-Anbieters ein – oder stell dort auf „Offline“, " +
        "dann läuft die KI kostenlos auf diesem PC.";

    public const string TrayStatus = "KI einrichten";

    /// <summary>
    /// Nur mit Cloud-Wahl ist ein Key Pflicht – wer Offline wählt, ist damit bedient.
    /// </summary>
    public static bool IsNeeded(SpeakLord.Models.AppSettings settings)
        => OrchestratorService.IsCloudKeyMissing(settings.Stt);

    public static AiSetupAdvice Recommend(IEnumerable<GraphicsAdapter> adapters)
    {
        // Integrated adapters are ignored. Among the discrete ones, the largest memory decides,
        // and if there are none the advice is online.
        var best = adapters.Where(a => !a.IsIntegrated).OrderByDescending(a => a.MemoryBytes).FirstOrDefault();
        if (best is null)
            return new AiSetupAdvice(false,
                "Empfehlung für diesen PC: Online. Ohne eigene Grafikkarte rechnet offline der Prozessor – " +
                "das geht, ein Diktat dauert dann aber einige Sekunden.");

        var gb = Math.Round(best.MemoryGb);
        var name = best.Name.Trim();
        // The cut is 7.5 GB: 7.6 GB shows as "8 GB" and gets offline, while 7.4 GB shows as "7 GB"
        // and gets online.
        return best.MemoryGb >= 7.5
            ? new AiSetupAdvice(true,
                $"Empfehlung für diesen PC: Offline. Deine Grafikkarte ({name}, {gb:0} GB) schafft das flott – " +
                "kostenlos, und nichts verlässt den Rechner.")
            : new AiSetupAdvice(false,
                $"Empfehlung für diesen PC: Online. Deine Grafikkarte ({name}, {gb:0} GB) reicht offline nur für ein " +
                "kleineres Modell – das geht, ist aber langsamer und ungenauer.");
    }
}
