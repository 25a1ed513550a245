namespace SpeakLord.Services;

/// <summary>Erkannter Grafikadapter.</summary>
public sealed record GraphicsAdapter(string Name, long MemoryBytes)
{
    /// <summary>Integrierte bzw. Software-Grafik, erkannt über <see cref="LocalAiDevice.IsIntegratedName"/>.</summary>
    public bool IsIntegrated => LocalAiDevice.IsIntegratedName(Name);
    /// <summary>
    /// Binary gigabytes: 8589934592 bytes give 8.0.
    /// </summary>
    public double MemoryGb => MemoryBytes / 1024.0 / 1024.0 / 1024.0;
}
