namespace SpeakLord.Models;

/// <summary>
/// Per-model price weights (approximately USD per 1 M units — only the ratios
/// between models matter).
/// </summary>
public sealed record ModelPrice(double TextInput, double AudioInput, double Output)
{
    /// <summary>
    /// Relative cost estimate for one use. For STT, audio input is weighted 25 and
    /// output 4; for the LLM, text input is weighted 4 and output 1.
    /// </summary>
    public double CostIndex(ModelUse use) => use == ModelUse.Transcription
        ? 25 * AudioInput + 4 * Output
        : 4 * TextInput + Output;
}
