namespace SpeakLord.Models;

/// <summary>What a model does with an own temperature, and the note the settings page shows.</summary>
public sealed record TemperatureInfo(TemperatureSupport Support, string Note)
{
    public bool CanSend => Support != TemperatureSupport.Unsupported;
}
