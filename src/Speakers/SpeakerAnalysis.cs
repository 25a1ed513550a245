namespace SpeakLord.Speakers;

/// <summary>
/// A contiguous interval assigned to one speaker slot.
/// </summary>
public sealed record SpeakerSegment(int Speaker, double Start, double End)
{
    public double Duration => End - Start;
}

/// <summary>
/// A speaker identity detected in the recording.
/// </summary>
public sealed class DetectedSpeaker
{
    public int Index { get; init; }
    public double SpeechSeconds { get; init; }
    public float[]? Embedding { get; init; }
    public (double Start, double End)? Clip { get; init; }
}

public sealed class SpeakerAnalysis
{
    public SpeakerAnalysis(
        IReadOnlyList<SpeakerSegment> segments,
        IReadOnlyList<DetectedSpeaker> speakers,
        double duration)
    {
        Segments = segments;
        Speakers = speakers;
        Duration = duration;
    }

    public IReadOnlyList<SpeakerSegment> Segments { get; }
    public IReadOnlyList<DetectedSpeaker> Speakers { get; }
    public double Duration { get; }

    /// <summary>
    /// Returns the speaker with the greatest overlap with [from,to]. Without any overlap, the
    /// speaker of the nearest segment within the tolerance is returned, otherwise -1.
    /// </summary>
    public int DominantSpeaker(double from, double to, double tolerance = 1.5)
    {
        if (to < from)
        {
            (from, to) = (to, from);
        }

        var best = -1;
        var bestSeconds = 0.0;
        var overlap = new Dictionary<int, double>();
        foreach (var segment in Segments)
        {
            // The early exit relies on Segments being ordered by Start.
            if (segment.Start >= to)
            {
                break;
            }

            var seconds = Math.Min(segment.End, to) - Math.Max(segment.Start, from);
            if (seconds <= 0)
            {
                continue;
            }

            overlap[segment.Speaker] = overlap.GetValueOrDefault(segment.Speaker) + seconds;
            // On equal totals, the speaker that reached the total first is kept.
            if (overlap[segment.Speaker] > bestSeconds)
            {
                bestSeconds = overlap[segment.Speaker];
                best = segment.Speaker;
            }
        }

        if (best >= 0)
        {
            return best;
        }

        // No overlap: fall back to the nearest segment within the tolerance.
        var nearest = -1;
        var nearestDistance = tolerance;
        foreach (var segment in Segments)
        {
            // A zero-length query inside a segment has no overlap but gets a negative distance
            // here, so it returns that segment's speaker. A distance exactly equal to the
            // tolerance is rejected.
            var distance = segment.End <= from ? from - segment.End : segment.Start - to;
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = segment.Speaker;
            }
        }

        return nearest;
    }
}
