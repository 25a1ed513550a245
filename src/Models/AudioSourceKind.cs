namespace SpeakLord.Models;

/// <summary>Quelle der Aufnahme.</summary>
public enum AudioSourceKind
{
    /// <summary>
    /// Microphone is 0, so it is the default value of this enum.
    /// </summary>
    Microphone,
    System,
    Combined,
}
