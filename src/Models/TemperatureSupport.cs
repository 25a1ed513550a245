namespace SpeakLord.Models;

/// <summary>Ob ein Modell eine eigene Temperatur akzeptiert.</summary>
public enum TemperatureSupport
{
    /// <summary>
    /// Supported is 0, so an unset value counts as supported.
    /// </summary>
    Supported,

    Risky,

    Unsupported,
}
