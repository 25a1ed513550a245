using System.Net.Http;
using System.Security.Cryptography;
using SpeakLord.Infrastructure;

namespace SpeakLord.Speakers;

/// <summary>Ein lokal gespeichertes Sprecherprofil mit Name, Sprechervektor und Nutzungsdaten.</summary>
public sealed class SpeakerProfile
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsNamed { get; set; }
    /// <summary>
    /// An empty embedding gives Similarity 0 against any vector.
    /// </summary>
    public float[] Embedding { get; set; } = Array.Empty<float>();
    public double Weight { get; set; }
    public int SessionCount { get; set; }
    /// <summary>
    /// Both timestamps default to local time at construction, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime LastSeenAt { get; set; } = DateTime.Now;
    public string SampleText { get; set; } = string.Empty;

    /// <summary>"Sprecher &lt;Id&gt;" — die Standardbezeichnung, wenn kein eigener Name angegeben ist.</summary>
    public static string AutoName(long id) => $"Sprecher {id}";
}

/// <summary>Ein Sprecher einer Sitzung mit seiner Sprechdauer und einem optionalen Ausschnitt (Start, Ende).</summary>
public sealed record SessionSpeaker(SpeakerProfile Profile, double SpeechSeconds, (double Start, double End)? Clip);
