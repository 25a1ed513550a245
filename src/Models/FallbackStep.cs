using System.Globalization;

namespace SpeakLord.Models;

/// <summary>
/// Outcome of the fallback decision. <see cref="CostRatio"/> is relative to the
/// user's model; NaN means "additional cost unknown".
/// </summary>
public sealed record FallbackStep(string Model, double CostRatio, double Cost = double.NaN)
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    public bool IsPricier => double.IsNaN(CostRatio) || CostRatio > 1.000000001; // floating-point safe

    /// <summary>
    /// A ratio of 1.3 gives "rund 30 % teurer", and 2.5 gives "rund 2,5-mal so teuer". Ratios from
    /// 0.95 up to the tolerance count as equal.
    /// </summary>
    public string CostLabel => double.IsNaN(CostRatio) ? "Mehrkosten unbekannt"
        : CostRatio > 1.000000001 ? (CostRatio >= 1.95 ? $"rund {CostRatio.ToString("0.#", German)}-mal so teuer" : $"rund {(CostRatio - 1) * 100:0} % teurer")
        : CostRatio > 0.95 ? "gleich teuer"
        : "günstiger";
}
