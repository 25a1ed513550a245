/*
 * Turns 16 kHz audio into log-Mel feature frames, one row of MelBins values per 160-sample hop.
 * The constructor precomputes the centred Hann window, the sparse triangular Mel filters, the FFT
 * twiddle factors and the bit-reversal table, and Compute only reads them, keeping its scratch
 * buffers on the stack. The block-based Compute works on any slice of a longer recording whose
 * first sample is FirstSampleNeeded(firstFrame) and whose length is SamplesNeeded(frameCount). The
 * signal overload builds such a block for the whole signal and delegates to it.
 */
namespace SpeakLord.Speakers;

/// <summary>
/// NeMo-compatible Mel features for Nemotron: preemphasis 0.97, 25 ms Hann window,
/// 10 ms hop, 512 bin FFT, 128 Mel bands and a 2^-24 additive guard in the log.
/// Every Mel output is derived from a subset of the STFT bins; all other bins are outside
/// the filter support and therefore do not influence the result.
/// </summary>
public sealed class LogMelFrontend
{
    public const int SampleRate = 16000;
    public const int HopLength = 160;
    public const int FftSize = 512;
    public const int WindowLength = 400;

    // NeMo's log_zero_guard_value uses tiny = 2^-24 for this feature implementation.
    private static readonly float LogGuard = MathF.Pow(2f, -24f);
    private const float PreEmphasis = 0.97f;
    /// <summary>
    /// Bins 0..256: a real 512-point FFT has 257 distinct bins, from DC up to the 8000 Hz Nyquist
    /// bin.
    /// </summary>
    private const int Bins = FftSize / 2 + 1;

    /// <summary>
    /// _filterStart[m] is the first FFT bin of Mel band m, and _filterWeights[m] holds only that
    /// band's nonzero weights, so Compute pairs weights[j] with power[_filterStart[m] + j].
    /// </summary>
    private readonly int[] _filterStart;
    private readonly float[][] _filterWeights;
    private readonly float[] _window = new float[FftSize];
    private readonly float[] _cos = new float[FftSize / 2];
    private readonly float[] _sin = new float[FftSize / 2];
    /// <summary>
    /// Maps each input position to its bit-reversed index; Compute writes samples there so
    /// Transform can run an in-place radix-2 FFT without a separate reorder pass.
    /// </summary>
    private readonly int[] _bitReverse = new int[FftSize];

    public LogMelFrontend(int melBins)
    {
        MelBins = melBins;
        // The 400-sample window is centred in the 512-sample frame: left = 56, so positions 0..55
        // and 456..511 keep weight zero and their samples drop out.
        const int left = (FftSize - WindowLength) / 2;
        for (var i = 0; i < WindowLength; i++)
        {
            // Symmetric Hann: the denominator WindowLength - 1 makes both ends exactly 0.
            _window[left + i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (WindowLength - 1)));
        }

        (_filterStart, _filterWeights) = BuildMelFilters(melBins);
        for (var i = 0; i < FftSize / 2; i++)
        {
            // Twiddle j is e^(-2πi·j/512); Transform reaches the factors for shorter butterfly
            // lengths by striding through this table.
            _cos[i] = (float)Math.Cos(-2 * Math.PI * i / FftSize);
            _sin[i] = (float)Math.Sin(-2 * Math.PI * i / FftSize);
        }

        // 9 bits for 512; for example, index 1 (000000001) maps to 256 (100000000).
        var bits = (int)Math.Log2(FftSize);
        for (var i = 0; i < FftSize; i++)
        {
            var value = 0;
            for (var bit = 0; bit < bits; bit++)
            {
                if ((i & (1 << bit)) != 0)
                {
                    value |= 1 << (bits - 1 - bit);
                }
            }

            _bitReverse[i] = value;
        }
    }

    public int MelBins { get; }

    /// <summary>
    /// NeMo's exact STFT produces one trailing STFT frame that is removed by the invalid
    /// mask. Keep the counts separate to avoid comparing an STFT index with a feature index.
    /// </summary>
    public static int ValidFrameCount(long sampleCount) => (int)(sampleCount / HopLength);

    /// <summary>
    /// Frame f is centred on sample f·160, so its samples start 256 earlier, and one more sample is
    /// needed because preemphasis reads the predecessor. Frame 0 gives -257 and frame 10 gives
    /// 1343.
    /// </summary>
    public static long FirstSampleNeeded(int frame) => frame * (long)HopLength - FftSize / 2 - 1;

    /// <summary>
    /// Covers the predecessor sample, the 512 samples of the first frame and 160 more for each
    /// further frame: 1 frame needs 513 samples, and 100 frames need 99·160 + 513 = 16353.
    /// </summary>
    public static int SamplesNeeded(int frameCount)
        => (frameCount - 1) * HopLength + FftSize + 1;

    public void Compute(
        ReadOnlySpan<float> block,
        long totalSamples,
        int firstFrame,
        int frameCount,
        Span<float> destination)
    {
        // block[0] is this absolute sample index, so block offsets below are sampleIndex -
        // firstSample.
        var firstSample = FirstSampleNeeded(firstFrame);
        Span<float> re = stackalloc float[FftSize];
        Span<float> im = stackalloc float[FftSize];
        Span<float> power = stackalloc float[Bins];

        for (var frame = 0; frame < frameCount; frame++)
        {
            var start = (firstFrame + frame) * (long)HopLength - FftSize / 2;
            for (var i = 0; i < FftSize; i++)
            {
                var sampleIndex = start + i;
                var value = 0f;
                // Positions outside the recording are zero-padded, whatever block holds there.
                if (sampleIndex >= 0 && sampleIndex < totalSamples)
                {
                    var offset = (int)(sampleIndex - firstSample);
                    var sample = block[offset];
                    // Preemphasis y[n] = x[n] - 0.97·x[n-1], with the recording's first sample
                    // passed unchanged. offset - 1 stays inside the block because firstSample lies
                    // one sample before the earliest frame start.
                    value = sampleIndex == 0 ? sample : sample - PreEmphasis * block[offset - 1];
                }

                var target = _bitReverse[i];
                // The window is applied at the natural position i while the product lands in the
                // bit-reversed slot; im is reset because the buffers are reused for every frame.
                re[target] = value * _window[i];
                im[target] = 0;
            }

            Transform(re, im);
            for (var i = 0; i < Bins; i++)
            {
                power[i] = re[i] * re[i] + im[i] * im[i];
            }

            // destination is frame-major: frame k occupies [k·MelBins, (k+1)·MelBins).
            var output = destination.Slice(frame * MelBins, MelBins);
            for (var mel = 0; mel < MelBins; mel++)
            {
                var weights = _filterWeights[mel];
                var firstBin = _filterStart[mel];
                var value = 0f;
                for (var j = 0; j < weights.Length; j++)
                {
                    value += weights[j] * power[firstBin + j];
                }

                // The guard keeps the log finite for silent frames and empty filters; a zero sum
                // yields ln(2^-24) ≈ -16.64.
                output[mel] = MathF.Log(value + LogGuard);
            }
        }
    }

    public float[] Compute(ReadOnlySpan<float> signal, out int frameCount)
    {
        // A signal shorter than 160 samples gives 0 frames and an empty result.
        frameCount = ValidFrameCount(signal.Length);
        if (frameCount == 0)
        {
            return [];
        }

        // The block holds all samples needed up to the final STFT frame, zero outside the signal.
        var needed = SamplesNeeded(frameCount);
        var block = new float[needed];
        var first = FirstSampleNeeded(0);
        for (var i = 0; i < needed; i++)
        {
            var sampleIndex = first + i;
            if (sampleIndex >= 0 && sampleIndex < signal.Length)
            {
                block[i] = signal[(int)sampleIndex];
            }
        }

        var destination = new float[frameCount * MelBins];
        Compute(block, signal.Length, 0, frameCount, destination);
        return destination;
    }

    private void Transform(Span<float> re, Span<float> im)
    {
        // Iterative radix-2 decimation-in-time FFT on input already in bit-reversed order, with
        // nine passes of butterfly length 2, 4, …, 512.
        for (var length = 2; length <= FftSize; length <<= 1)
        {
            var half = length >> 1;
            // Taking every step-th twiddle makes _cos[j·step] equal cos(-2πj/length).
            var step = FftSize / length;
            for (var start = 0; start < FftSize; start += length)
            {
                for (var j = 0; j < half; j++)
                {
                    var cos = _cos[j * step];
                    var sin = _sin[j * step];
                    var to = start + j;
                    var from = to + half;
                    // (tr, ti) is the twiddle times the upper element; the butterfly stores a -
                    // w·b at from and a + w·b at to.
                    var tr = re[from] * cos - im[from] * sin;
                    var ti = re[from] * sin + im[from] * cos;
                    re[from] = re[to] - tr;
                    im[from] = im[to] - ti;
                    re[to] += tr;
                    im[to] += ti;
                }
            }
        }
    }

    /// <summary>
    /// melBins + 2 edges are spaced evenly on the Mel scale from 0 to 8000 Hz, and filter m rises
    /// from edge m to edge m+1 and falls to edge m+2, so neighbouring filters share edges.
    /// </summary>
    private static (int[] Start, float[][] Weights) BuildMelFilters(int melBins)
    {
        var lowHz = 0d;
        var highHz = SampleRate / 2d;
        var low = HertzToMel(lowHz);
        var high = HertzToMel(highHz);
        var edgesHz = new double[melBins + 2];
        for (var i = 0; i < edgesHz.Length; i++)
        {
            edgesHz[i] = MelToHertz(low + (high - low) * i / (melBins + 1));
        }

        var start = new int[melBins];
        var weights = new float[melBins][];
        var raw = new double[Bins];
        for (var mel = 0; mel < melBins; mel++)
        {
            var a = edgesHz[mel];
            var b = edgesHz[mel + 1];
            var c = edgesHz[mel + 2];
            // Area normalisation by 2/(c - a) in Hz gives wider high-frequency bands lower peaks.
            var enorm = 2 / (c - a);
            var first = -1;
            var last = -1;
            for (var bin = 0; bin < Bins; bin++)
            {
                // Bin spacing is 16000/512 = 31.25 Hz.
                var freq = SampleRate * (double)bin / FftSize;
                var left = (freq - a) / (b - a);
                var right = (c - freq) / (c - b);
                var value = Math.Max(0, Math.Min(left, right)) * enorm;
                raw[bin] = value;
                if (value > 0)
                {
                    first = first < 0 ? bin : first;
                    last = bin;
                }
            }

            // A band with no bin strictly inside (a, c) keeps an empty weight list, so Compute
            // emits only the log guard for it.
            if (first < 0)
            {
                start[mel] = 0;
                weights[mel] = [];
                continue;
            }

            start[mel] = first;
            weights[mel] = new float[last - first + 1];
            for (var bin = first; bin <= last; bin++)
            {
                weights[mel][bin - first] = (float)raw[bin];
            }
        }

        return (start, weights);
    }

    /// <summary>
    /// Linear below 1000 Hz (1000 Hz → 15) and logarithmic above, at 27 Mel per factor 6.4; 8000 Hz
    /// maps to 15 + 27·ln 8 / ln 6.4 ≈ 45.25.
    /// </summary>
    private static double HertzToMel(double freq)
    {
        const double minLogHz = 1000;
        const double minLogMel = 15;
        var logStep = 27 / Math.Log(6.4);
        return freq < minLogHz
            ? 3 * freq / 200
            : minLogMel + Math.Log(freq / minLogHz) * logStep;
    }

    /// <summary>
    /// Inverse of HertzToMel, switching branches at 15 Mel.
    /// </summary>
    private static double MelToHertz(double mel)
    {
        const double minLogHz = 1000;
        const double minLogMel = 15;
        var logStep = Math.Log(6.4) / 27;
        return mel < minLogMel
            ? 200 * mel / 3
            : minLogHz * Math.Exp(logStep * (mel - minLogMel));
    }
}
