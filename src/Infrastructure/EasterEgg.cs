using System.Windows.Input;

namespace SpeakLord.Infrastructure;

/// <summary>The mic drop: a dictation of just "Mic drop", the Konami code or five fast clicks on the logo.</summary>
public static class EasterEgg
{
    /// <summary>True when the transcript is the phrase and nothing else (case, spaces and punctuation aside).</summary>
    public static bool IsMicDrop(string transcript)
    {
        var letters = new string(transcript.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        return letters is "micdrop" or "mikedrop";
    }

    /// <summary>↑ ↑ ↓ ↓ ← → ← → B A.</summary>
    public sealed class KonamiTracker
    {
        private static readonly Key[] Sequence =
            [Key.Up, Key.Up, Key.Down, Key.Down, Key.Left, Key.Right, Key.Left, Key.Right, Key.B, Key.A];
        private int _position;

        /// <summary>True when this key completes the sequence.</summary>
        public bool Push(Key key)
        {
            // A wrong key may itself start the sequence again; a third ↑ keeps the two before it.
            _position = key == Sequence[_position] ? _position + 1 : key == Sequence[0] ? (_position == 2 ? 2 : 1) : 0;
            if (_position < Sequence.Length) return false;
            _position = 0;
            return true;
        }
    }

    /// <summary>Counts clicks that follow each other within <c>maxGap</c>.</summary>
    public sealed class ClickCounter(int clicks, TimeSpan maxGap)
    {
        private int _count;
        private DateTime _last;

        /// <summary>True on the click that completes the series.</summary>
        public bool Push(DateTime utcNow)
        {
            _count = _count > 0 && utcNow - _last <= maxGap ? _count + 1 : 1;
            _last = utcNow;
            if (_count < clicks) return false;
            _count = 0;
            return true;
        }
    }
}
