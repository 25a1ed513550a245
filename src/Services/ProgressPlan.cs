using System;
using System.Collections.Generic;
using System.Linq;

namespace SpeakLord.Services;

/// <summary>Fortschrittsbalken und Zeitschätzer für eine Mehrschritt-Verarbeitung aus gewichteten Stages.</summary>
public sealed class ProgressPlan
{
    private readonly List<ProcessingStage> _stages;
    private readonly double _total; // Summe der Stage-Gewichte, nie 0 bei nichtleerem Plan.

    /// <summary>Stage-Gewichte als relative Kostenverhältnisse der einzelnen Schritte.</summary>
    private static double Weight(ProcessingStage stage) => stage switch
    {
        ProcessingStage.Import => 6,
        ProcessingStage.Speakers => 20,
        ProcessingStage.Transcription => 60,
        _ => 14
    };

    public ProgressPlan(IEnumerable<ProcessingStage> stages)
    {
        // Duplicates are dropped so no weight counts twice; sorting by enum value makes enum order
        // the processing order that the < comparisons below rely on.
        _stages = [.. stages.Distinct().OrderBy(s => s)];
        _total = _stages.Sum(Weight);
    }

    public int Steps => _stages.Count;
    public IReadOnlyList<ProcessingStage> Stages => _stages;
    public bool Contains(ProcessingStage stage) => _stages.Contains(stage);

    /// <summary>1-basierter Schrittindex: fehlende Stages zählen als ausgelassen, so bleibt die
    /// Anzeige „Schritt n von Steps“ konsistent.</summary>
    public int StepOf(ProcessingStage stage) => Math.Max(1, _stages.Count(s => s <= stage));

    /// <summary>Gesamtanteil: abgeschlossene Stages plus laufende Stage mit ihrem Inner-Anteil.</summary>
    public double Overall(ProcessingStage stage, double inner)
    {
        // An empty plan has total 0, so report 0 instead of dividing by zero.
        if (_total <= 0) return 0;
        inner = double.IsNaN(inner) ? 0 : Math.Clamp(inner, 0, 1);
        var done = _stages.Where(s => s < stage).Sum(Weight);
        var current = _stages.Contains(stage) ? Weight(stage) : 0;
        // Example: Import, Transcription and AI refinement (total 80), at Transcription with inner
        // 0.5: (6 + 30) / 80 = 0.45.
        return Math.Clamp((done + current * inner) / _total, 0, 1);
    }

    /// <summary>Gedeckelte Schätzung (0 bis 90 Prozent) aus verstrichener und erwarteter Laufzeit;
    /// die letzten 10 Prozent kommen vom echten Abschluss.</summary>
    public static double Estimated(double elapsedSeconds, double expectedSeconds)
    {
        if (elapsedSeconds <= 0 || expectedSeconds <= 0) return 0;
        // Elapsed equal to expected gives 0.9 × (1 − e⁻¹) ≈ 0.57.
        return 0.9 * (1 - Math.Exp(-elapsedSeconds / expectedSeconds));
    }
}
