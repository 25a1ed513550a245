namespace SpeakLord.Services;

/// <summary>
/// Gathers the levels the capture thread reports, until the UI takes their peak. Safe between
/// the two threads.
/// </summary>
public sealed class LevelAccumulator
{
    private readonly object _gate = new();
    private float _peak;

    public void Push(float level)
    {
        lock (_gate) _peak = Math.Max(_peak, level);
    }

    /// <summary>The peak since the last call, 0 if nothing came.</summary>
    public float Take()
    {
        lock (_gate)
        {
            var peak = _peak;
            _peak = 0;
            return peak;
        }
    }

    public void Reset() => Take();
}
