namespace SpeakLord.Models;

/// <summary>Wie eine Transkriptionsanfrage aufgebaut wird.</summary>
public enum SttTransportMode
{
    /// <summary>
    /// Standard is 0, the default of an unset transport mode.
    /// </summary>
    Standard,

    MultimodalChat,
}
