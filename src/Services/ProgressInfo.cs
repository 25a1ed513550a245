using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SpeakLord.Services;

/// <summary>Fortschritt einer laufenden Verarbeitung für die Live-Anzeige.</summary>
public sealed record ProgressInfo(string Status, double Fraction, int Step, int Steps, bool Imported, System.DateTime StartedAt, IReadOnlyList<ProcessingStage>? Stages = null)
{
    /// <summary>Header-Zeile „Schritt n von N“, leer bei nur einer Stage.</summary>
    public string StepLabel => Steps > 1 ? $"Schritt {Step} von {Steps}" : string.Empty;

    /// <summary>
    /// Any stage other than the first three, including undefined enum values, gets the
    /// AI-refinement label, matching the weight table.
    /// </summary>
    public static string StageLabel(ProcessingStage stage) => stage switch
    {
        ProcessingStage.Import => "Einlesen",
        ProcessingStage.Speakers => "Stimmen trennen",
        ProcessingStage.Transcription => "Transkribieren",
        _ => "Mit KI aufbereiten"
    };
}
