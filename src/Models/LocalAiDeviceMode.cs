namespace SpeakLord.Models;

/// <summary>Ausführungsmodus für lokale KI.</summary>
public enum LocalAiDeviceMode
{
    /// <summary>
    /// Auto is 0, the default value of an unset field.
    /// </summary>
    Auto,

    Cpu,

    AnyGpu,
}
