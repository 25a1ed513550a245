/*
 * PushResampler converts pushed blocks of mono float samples between two rates with WdlResampler
 * in feed mode. When the rates match it passes the input through untouched. FloatQueue is a
 * growable ring buffer: callers enqueue blocks of any size and remove fixed counts, either copying
 * them out or adding them onto a target.
 */
using NAudio.Dsp;

namespace SpeakLord.Services;

internal sealed class PushResampler
{
    private readonly WdlResampler? _resampler;
    private readonly double _ratio;
    private float[] _output = new float[2048];

    public PushResampler(int inputRate, int outputRate)
    {
        // Set before the early return, although only the resampling path uses it.
        _ratio = (double)outputRate / inputRate;
        if (inputRate == outputRate)
        {
            return;
        }
        _resampler = new WdlResampler();
        _resampler.SetMode(true, 0, true, 32, 32);
        _resampler.SetFilterParms(0.693f, 0.707f);
        // In feed mode, ResamplePrepare is told how many input samples are supplied, rather than
        // how many output samples are wanted.
        _resampler.SetFeedMode(true);
        _resampler.SetRates(inputRate, outputRate);
    }

    /// <summary>
    /// The returned array is either the caller's input or the shared _output, which the next call
    /// overwrites. Only the first produced values are valid.
    /// </summary>
    public float[] Process(float[] input, int count, out int produced)
    {
        if (_resampler is null)
        {
            produced = count;
            return input;
        }
        // Expected output plus 64 samples of slack. For example, 1024 samples going from 48000 to
        // 16000 Hz give 341 + 64 = 405.
        var capacity = (int)(count * _ratio) + 64;
        if (_output.Length < capacity)
        {
            _output = new float[capacity];
        }
        var wanted = _resampler.ResamplePrepare(count, 1, out var inBuffer, out var inOffset);
        var fed = Math.Min(wanted, count);
        Array.Copy(input, 0, inBuffer, inOffset, fed);
        produced = _resampler.ResampleOut(_output, 0, fed, capacity, 1);
        return _output;
    }
}

internal sealed class FloatQueue
{
    private const int InitialCapacity = 16384;
    private float[] _buffer = new float[InitialCapacity];
    private int _head;

    public int Count { get; private set; }

    public void Enqueue(float[] data, int count)
    {
        // Growing copies the content in order to the start of the new array and resets the head.
        // The size at least doubles.
        if (Count + count > _buffer.Length)
        {
            var grown = new float[Math.Max(_buffer.Length * 2, Count + count)];
            CopyTo(grown, Count);
            _buffer = grown;
            _head = 0;
        }
        // The write position wraps, so data crossing the end of the array is copied in two parts.
        var tail = (_head + Count) % _buffer.Length;
        var first = Math.Min(count, _buffer.Length - tail);
        Array.Copy(data, 0, _buffer, tail, first);
        if (first < count)
        {
            Array.Copy(data, first, _buffer, 0, count - first);
        }
        Count += count;
    }

    /// <summary>
    /// The caller must keep count within Count and within target's length, because neither is
    /// checked.
    /// </summary>
    public void Dequeue(float[] target, int count)
    {
        CopyTo(target, count);
        Advance(count);
    }

    /// <summary>
    /// Adds onto the existing values in target instead of overwriting them, stepping through the
    /// ring one sample at a time.
    /// </summary>
    public void DequeueAdd(float[] target, int count)
    {
        var pos = _head;
        for (var i = 0; i < count; i++)
        {
            target[i] += _buffer[pos];
            if (++pos == _buffer.Length)
            {
                pos = 0;
            }
        }
        Advance(count);
    }

    private void CopyTo(float[] target, int count)
    {
        var first = Math.Min(count, _buffer.Length - _head);
        Array.Copy(_buffer, _head, target, 0, first);
        if (first < count)
        {
            Array.Copy(_buffer, 0, target, first, count - first);
        }
    }

    private void Advance(int count)
    {
        _head = (_head + count) % _buffer.Length;
        Count -= count;
        // Resetting an empty queue's head to 0 lets the next enqueue start at the beginning
        // without wrapping.
        if (Count == 0)
        {
            _head = 0;
        }
    }
}
