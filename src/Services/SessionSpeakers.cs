/*
 * Holds one session's speaker analysis together with the voice profile assigned to each speaker
 * index, and derives display labels and counts from them.
 */
using SpeakLord.Speakers;

namespace SpeakLord.Services;

/// <summary>Sprecher einer Session: Analyseergebnis und die zugeordneten Stimmprofile.</summary>
public sealed class SessionSpeakers
{
    public const string UnknownLabel = "Unbekannt";

    public SessionSpeakers(SpeakerAnalysis analysis, Dictionary<int, SpeakerProfile> profiles)
    {
        Analysis = analysis;
        Profiles = profiles;
    }

    public Dictionary<int, string> Samples { get; } = new();

    public SpeakerAnalysis Analysis { get; }

    public Dictionary<int, SpeakerProfile> Profiles { get; }

    /// <summary>
    /// Counts every analysed speaker, including those without a profile, so Unnamed plus Recognized
    /// can be smaller than Total.
    /// </summary>
    public int Total => Analysis.Speakers.Count;

    public int Unnamed => Profiles.Values.Count(p => !p.IsNamed);

    public int Recognized => Profiles.Values.Count(p => p.IsNamed);

    public string Label(int speakerIndex) =>
        Profiles.TryGetValue(speakerIndex, out var profile) ? profile.Name : UnknownLabel;
}
