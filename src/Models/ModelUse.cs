namespace SpeakLord.Models;

/// <summary>Was ein Modell leistet.</summary>
public enum ModelUse
{
    /// <summary>
    /// Transcription is 0, so an unset value means transcription.
    /// </summary>
    Transcription,

    Text,
}
