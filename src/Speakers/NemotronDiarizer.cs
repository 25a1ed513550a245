/*
 * Turns a WAV recording into per-frame speaker probabilities with a streaming ONNX Sortformer
 * model. Diarize walks the recording in chunks of 340 tokens (subsampled frames) plus up to 40
 * tokens of right context. For each chunk it computes log-Mel features through LogMelFrontend and
 * feeds them to the session with the cached embeddings from SpeakerCache and an attention mask. It
 * writes sigmoids of the chunk's logits into the result, then hands the chunk embeddings and
 * pooled probabilities to SpeakerCache.Update, which moves them through a FIFO into a long cache
 * compressed to a fixed size. Chunks must run in order, because each one reads the cache state the
 * previous one left.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SpeakLord.Infrastructure;

namespace SpeakLord.Speakers;

/// <summary>
/// Runs the ONNX port of Nemotron Streaming Sortformer with 340+40 frame chunks and the
/// NeMo speaker cache. A Sortformer frame covers eight 10 ms feature frames. A partial chunk
/// is padded only after it has supplied the in-chunk and future components of its right
/// context; the ONNX attention mask hides that padding from the model.
/// </summary>
public sealed class NemotronDiarizer : IDisposable
{
    /// <summary>
    /// Each feature frame of the result has this many entries, one per speaker slot.
    /// </summary>
    public const int MaxSpeakers = 8;
    private const int MelBins = 128;
    /// <summary>
    /// One token spans 8 feature frames, that is 80 ms.
    /// </summary>
    private const int Subsampling = 8;
    private const int HiddenSize = 512;
    private const int ChunkLength = 340;
    private const int ChunkRightContext = 40;

    private readonly InferenceSession _session;
    /// <summary>
    /// 128 bands, matching the model's input_features width.
    /// </summary>
    private readonly LogMelFrontend _frontend = new(MelBins);

    public NemotronDiarizer(string modelPath, int threads)
    {
        // Runs the one-time telemetry setup before the first session is created.
        OnnxRuntimeSetup.EnsureConfigured();
        using var options = new SessionOptions();
        // Values below 1 are raised to one intra-op thread.
        options.IntraOpNumThreads = Math.Max(1, threads);
        options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
        _session = new InferenceSession(modelPath, options);
    }

    /// <summary>
    /// Computes each speaker's probability from 0 to 1 for every feature frame.
    /// </summary>
    public float[] Diarize(
        WavSampleReader audio,
        out int frameCount,
        Action<double>? progress = null,
        CancellationToken ct = default)
    {
        var sampleCount = audio.SampleCount;
        // 16000 samples give 100 feature frames; fewer than 160 samples give none and an empty
        // result.
        var feats = LogMelFrontend.ValidFrameCount(sampleCount);
        frameCount = feats;
        if (feats == 0)
        {
            return [];
        }

        var modelFrames = feats + 1; // NeMo STFT output that the validity mask removes
        // Ceiling division: 100 features → 101 model frames → 13 tokens.
        var subsampled = (modelFrames + Subsampling - 1) / Subsampling;
        var probs = new float[feats * MaxSpeakers];
        var cache = new SpeakerCache();

        // Chunk starts are counted in tokens; with 13 tokens the loop runs once, and with 700
        // tokens it starts at 0, 340 and 680.
        for (var first = 0; first < subsampled; first += ChunkLength)
        {
            ct.ThrowIfCancellationRequested();
            var chunkEnd = Math.Min(first + ChunkLength, subsampled);
            var chunkFrames = chunkEnd - first;
            // Right context is cut at the end of the recording, so the last chunk may have none.
            var contextEnd = Math.Min(chunkEnd + ChunkRightContext, subsampled);
            var chunkPlusContext = contextEnd - first;
            var firstModelFrame = first * Subsampling;
            // Feature frames for tokens [first, contextEnd), capped at modelFrames; in the
            // 100-feature example this is min(104, 101) - 0 = 101.
            var modelFrameCount = Math.Min(contextEnd * Subsampling, modelFrames) - firstModelFrame;

            var features = new DenseTensor<float>([1, modelFrameCount, MelBins]);
            // Only real feature frames are computed (100 of those 101); the remaining rows of the
            // new tensor stay zero.
            var validFeatures = Math.Min(modelFrameCount, feats - firstModelFrame);
            if (validFeatures > 0)
            {
                // The block starts at the sample Compute expects for firstModelFrame and spans
                // every sample it indexes.
                var block = audio.Read(
                    LogMelFrontend.FirstSampleNeeded(firstModelFrame),
                    LogMelFrontend.SamplesNeeded(validFeatures));
                _frontend.Compute(block, sampleCount, firstModelFrame, validFeatures, features.Buffer.Span[..(validFeatures * MelBins)]);
                // The remaining tail is NeMo's length-based feature padding.
            }

            // Cache rows come first in the model input, so mask and output token i is a cache row
            // for i < cachedFrames and chunk token i - cachedFrames otherwise.
            var cachedFrames = cache.CachedLength;
            var cached = new DenseTensor<float>([1, cachedFrames, HiddenSize]);
            cache.CopyCachedEmbeds(cached.Buffer.Span);

            var speakerTokens = cachedFrames + chunkPlusContext;
            var attention = new DenseTensor<long>([1, speakerTokens]);
            var validTokens = new bool[speakerTokens];
            for (var i = 0; i < speakerTokens; i++)
            {
                // Cache rows are always attended; a chunk token counts only if its first feature
                // frame exists. With 96 features, token 12 starts at frame 96 and is masked.
                var valid = i < cachedFrames || (first + (i - cachedFrames)) * Subsampling < feats;
                validTokens[i] = valid;
                attention[0, i] = valid ? 1 : 0;
            }

            using var results = _session.Run(
            [
                NamedOnnxValue.CreateFromTensor("input_features", features),
                NamedOnnxValue.CreateFromTensor("cached_embeds", cached),
                NamedOnnxValue.CreateFromTensor("attention_mask", attention),
            ]);

            // Outputs are looked up by name, and First throws if one is absent.
            var logits = ToArray(results.First(r => r.Name == "logits").AsTensor<float>());
            var chunkEmbeds = ToArray(results.First(r => r.Name == "chunk_embeds").AsTensor<float>());
            var silenceEmbeds = ToArray(results.First(r => r.Name == "silence_embeds").AsTensor<float>());
            // logits have feature-frame resolution, 8 rows per token including cache tokens, so
            // this chunk's first frame is row cachedFrames·8.
            var chunkLogitFirst = cachedFrames * Subsampling;
            // Only the chunk proper is written; right-context frames are written by the next
            // chunk, where they are its own frames.
            var outputCount = chunkFrames * Subsampling;
            for (var frameOffset = 0; frameOffset < outputCount; frameOffset++)
            {
                var frame = firstModelFrame + frameOffset;
                // Stops before padded frames past the last real feature frame.
                if (frame >= feats)
                {
                    break;
                }

                for (var speaker = 0; speaker < MaxSpeakers; speaker++)
                {
                    probs[frame * MaxSpeakers + speaker] = Sigmoid(logits[(chunkLogitFirst + frameOffset) * MaxSpeakers + speaker]);
                }
            }

            // Advances the cache with this chunk; the next iteration sees the new state through
            // CachedLength and CopyCachedEmbeds.
            cache.Update(cached.Buffer.Span, chunkEmbeds, logits, silenceEmbeds, chunkFrames, validTokens);
            // Fraction of tokens processed, reaching 1.0 after the last chunk.
            progress?.Invoke(chunkEnd / (double)subsampled);
        }

        return probs;
    }

    private static float[] ToArray(Tensor<float> tensor)
        => tensor is DenseTensor<float> dense ? dense.Buffer.ToArray() : tensor.ToArray();

    private static float Sigmoid(float x) => 1 / (1 + MathF.Exp(-x));

    public void Dispose() => _session.Dispose();

    /// <summary>
    /// A port of NeMo's Sortformer speaker cache state. The FIFO is fed from chunk_embeds;
    /// once it holds more than 40 frames, at least 300 of its oldest frames pass to the long
    /// cache. A long cache above 264 frames is compressed back to 264 frames. Thresholds
    /// 0.25/0.5 are the NeMo defaults.
    /// </summary>
    internal sealed class SpeakerCache
    {
        private const int FifoLength = 40;
        private const int UpdatePeriod = 300;
        private const int CacheLength = 264;
        private const int SilenceFramesPerSpeaker = 1;
        private const float ScoreThreshold = 0.25f;
        private const float LatestFramesBoost = 0.05f;
        private const int Budget = 32;
        private const int MinPositiveScores = 16;
        private const int StrongBoostedFrames = 24;
        private const int WeakBoostedFrames = 48;
        private static readonly float Ln2 = MathF.Log(2f);

        /// <summary>
        /// _embeds and _probs are the long cache, _cacheFrames rows of 512 embedding values and 8
        /// probabilities; _fifo holds _fifoFrames embedding rows not yet moved.
        /// </summary>
        private float[] _embeds = [];
        private float[] _probs = [];
        private float[] _fifo = [];
        private int _cacheFrames;
        private int _fifoFrames;
        /// <summary>
        /// Set by the first compression; after it, the stored _probs rather than this run's pooled
        /// outputs are carried forward for cache rows.
        /// </summary>
        private bool _compressed;

        public int CachedLength => _cacheFrames + _fifoFrames;

        public void CopyCachedEmbeds(Span<float> destination)
        {
            _embeds.AsSpan(0, _cacheFrames * HiddenSize).CopyTo(destination);
            // Long cache first, then FIFO: the row order the model receives and that Update
            // assumes when slicing pooled probabilities.
            _fifo.AsSpan(0, _fifoFrames * HiddenSize).CopyTo(destination[(_cacheFrames * HiddenSize)..]);
        }

        public void Update(
            ReadOnlySpan<float> cachedEmbeds,
            float[] chunkEmbeds,
            float[] logits,
            float[] silenceEmbeds,
            int chunkFrames,
            bool[] mask)
        {
            var cacheFramesBefore = _cacheFrames;
            var fifoFramesBefore = _fifoFrames;
            // Pooled rows follow the last run's token layout [cache | FIFO | chunk | right
            // context]; the offsets below index into it.
            var chunkProbs = PoolProbabilities(logits, mask);
            var combinedFrames = cacheFramesBefore + fifoFramesBefore;
            // Only the chunkFrames rows of chunk_embeds join the FIFO, and right-context rows are
            // dropped.
            var fifoFrames = fifoFramesBefore + chunkFrames;
            var fifoEmbeds = new float[fifoFrames * HiddenSize];
            _fifo.AsSpan(0, fifoFramesBefore * HiddenSize).CopyTo(fifoEmbeds);
            chunkEmbeds.AsSpan(0, chunkFrames * HiddenSize).CopyTo(fifoEmbeds.AsSpan(fifoFramesBefore * HiddenSize));

            // First chunk of 340: FIFO 340 → 300 popped and 40 kept; the cache then holds 300 >
            // 264 rows and is compressed.
            var popped = PoppedFrames(fifoFrames);
            if (popped > 0)
            {
                var fifoProbs = new float[fifoFrames * MaxSpeakers];
                // FIFO probabilities are this run's pooled values for the old FIFO rows followed
                // by the new chunk rows.
                chunkProbs.AsSpan(cacheFramesBefore * MaxSpeakers, fifoFramesBefore * MaxSpeakers)
                    .CopyTo(fifoProbs);
                chunkProbs.AsSpan(combinedFrames * MaxSpeakers, chunkFrames * MaxSpeakers)
                    .CopyTo(fifoProbs.AsSpan(fifoFramesBefore * MaxSpeakers));

                // Before any compression, cache-row probabilities come from this run; afterwards
                // the stored ones are reused.
                var outgoingProbs = _compressed
                    ? _probs.AsSpan(0, cacheFramesBefore * MaxSpeakers)
                    : chunkProbs.AsSpan(0, cacheFramesBefore * MaxSpeakers);
                var cacheFrames = cacheFramesBefore + popped;
                var embeds = new float[cacheFrames * HiddenSize];
                var probs = new float[cacheFrames * MaxSpeakers];
                _embeds.AsSpan(0, cacheFramesBefore * HiddenSize).CopyTo(embeds);
                // The oldest popped FIFO rows are appended to the long cache in time order, with
                // embeddings and probabilities kept aligned.
                fifoEmbeds.AsSpan(0, popped * HiddenSize).CopyTo(embeds.AsSpan(cacheFramesBefore * HiddenSize));
                outgoingProbs.CopyTo(probs);
                fifoProbs.AsSpan(0, popped * MaxSpeakers).CopyTo(probs.AsSpan(cacheFramesBefore * MaxSpeakers));

                fifoEmbeds = fifoEmbeds.AsSpan(popped * HiddenSize).ToArray();
                fifoFrames -= popped;

                if (cacheFrames > CacheLength)
                {
                    (embeds, probs) = Compress(embeds, probs, cacheFrames, silenceEmbeds);
                    // Compress returns exactly CacheLength rows.
                    cacheFrames = CacheLength;
                    _compressed = true;
                }

                _embeds = embeds;
                _probs = probs;
                _cacheFrames = cacheFrames;
            }

            _fifo = fifoEmbeds;
            _fifoFrames = fifoFrames;
        }

        private static float[] PoolProbabilities(float[] logits, bool[] mask)
        {
            // Each token contributes 8 feature frames × 8 speakers of logits.
            var frames = logits.Length / Subsampling / MaxSpeakers;
            var pooled = new float[frames * MaxSpeakers];
            for (var frame = 0; frame < frames; frame++)
            {
                // Masked tokens keep probability 0 for every speaker; rows beyond the mask length
                // are pooled normally.
                if (frame < mask.Length && !mask[frame])
                {
                    continue;
                }

                for (var speaker = 0; speaker < MaxSpeakers; speaker++)
                {
                    var sum = 0f;
                    for (var j = 0; j < Subsampling; j++)
                    {
                        // Mean of the 8 per-frame sigmoids, so four frames at 1 and four at 0 give
                        // 0.5.
                        sum += Sigmoid(logits[(frame * Subsampling + j) * MaxSpeakers + speaker]);
                    }

                    pooled[frame * MaxSpeakers + speaker] = sum / Subsampling;
                }
            }

            return pooled;
        }

        private static int PoppedFrames(int fifoCount)
        {
            if (fifoCount <= FifoLength)
            {
                return 0;
            }

            // At most the whole FIFO leaves: FIFO 380 pops max(300, 340) = 340, FIFO 50 pops
            // min(300, 50) = 50 and is emptied, and FIFO 40 pops nothing.
            return Math.Min(Math.Max(UpdatePeriod, fifoCount - FifoLength), fifoCount);
        }

        private static (float[] Embeds, float[] Probs) Compress(
            float[] embeds,
            float[] probs,
            int frames,
            float[] silence)
        {
            var scores = FrameScores(probs, frames);
            // Rows at index 264 and beyond, the newest, get a small bonus that favours them in
            // near-ties.
            for (var frame = CacheLength; frame < frames; frame++)
            {
                for (var speaker = 0; speaker < MaxSpeakers; speaker++)
                {
                    scores[frame * MaxSpeakers + speaker] += LatestFramesBoost;
                }
            }

            // Per speaker, the 24 best frames get +2·ln 2, then after resorting the 48 best get
            // +ln 2.
            Boost(scores, frames, StrongBoostedFrames, 2 * Ln2);
            Boost(scores, frames, WeakBoostedFrames, Ln2);

            // Speaker-major layout with an extra +inf slot per speaker at index frames, which
            // always ranks in the top 264, so every speaker keeps one silence row.
            var speakerStride = frames + 1;
            var silenceSentinel = speakerStride * MaxSpeakers;
            var flat = new float[speakerStride * MaxSpeakers];
            for (var speaker = 0; speaker < MaxSpeakers; speaker++)
            {
                for (var frame = 0; frame < frames; frame++)
                {
                    flat[speaker * speakerStride + frame] = scores[frame * MaxSpeakers + speaker];
                }

                flat[speaker * speakerStride + frames] = float.PositiveInfinity;
            }

            var order = Enumerable.Range(0, flat.Length).ToArray();
            // Descending score, ties to the lower index, so the ranking is deterministic.
            Array.Sort(order, (a, b) =>
            {
                var comparison = flat[b].CompareTo(flat[a]);
                return comparison != 0 ? comparison : a.CompareTo(b);
            });

            var selected = new int[CacheLength];
            for (var i = 0; i < CacheLength; i++)
            {
                // When fewer than 264 finite pairs exist, the remaining picks become
                // silenceSentinel, one past the last flat index.
                selected[i] = float.IsNegativeInfinity(flat[order[i]])
                    ? silenceSentinel
                    : order[i];
            }

            // Ascending order regroups picks by speaker, each in time order followed by its
            // silence slot, with silenceSentinel picks last. A frame chosen for several speakers
            // appears once per speaker.
            Array.Sort(selected);

            var compressedEmbeds = new float[CacheLength * HiddenSize];
            var compressedProbs = new float[CacheLength * MaxSpeakers];
            for (var i = 0; i < CacheLength; i++)
            {
                var position = selected[i];
                var frame = position == silenceSentinel
                    ? frames
                    : Math.Min(position % speakerStride, frames);
                // Silence rows copy the model's silence embedding and keep zero probabilities.
                if (frame == frames)
                {
                    silence.AsSpan(0, HiddenSize).CopyTo(compressedEmbeds.AsSpan(i * HiddenSize));
                }
                else
                {
                    embeds.AsSpan(frame * HiddenSize, HiddenSize).CopyTo(compressedEmbeds.AsSpan(i * HiddenSize));
                    probs.AsSpan(frame * MaxSpeakers, MaxSpeakers).CopyTo(compressedProbs.AsSpan(i * MaxSpeakers));
                }
            }

            return (compressedEmbeds, compressedProbs);
        }

        /// <summary>
        /// score = ln p - ln(1 - p) + Σ ln(1 - p') - ln 0.5 over all speakers, with p and each 1 -
        /// p' floored at 0.25. For example, p = 0.9 with all others 0 gives ln 0.9 - ln 0.25 + ln
        /// 0.25 - ln 0.5 = ln 1.8 ≈ 0.59.
        /// </summary>
        private static float[] FrameScores(float[] probs, int frames)
        {
            var scores = new float[frames * MaxSpeakers];
            var logHalf = MathF.Log(0.5f);
            var positiveCounts = new int[MaxSpeakers];
            Span<float> log1mProbs = stackalloc float[MaxSpeakers];
            for (var frame = 0; frame < frames; frame++)
            {
                var rowSum = 0f;
                for (var speaker = 0; speaker < MaxSpeakers; speaker++)
                {
                    log1mProbs[speaker] = MathF.Log(MathF.Max(1f - probs[frame * MaxSpeakers + speaker], ScoreThreshold));
                    rowSum += log1mProbs[speaker];
                }

                for (var speaker = 0; speaker < MaxSpeakers; speaker++)
                {
                    var probability = probs[frame * MaxSpeakers + speaker];
                    // Only speakers with probability above 0.5 in a frame are candidates there.
                    if (probability <= 0.5f)
                    {
                        scores[frame * MaxSpeakers + speaker] = float.NegativeInfinity;
                        continue;
                    }

                    var score = MathF.Log(MathF.Max(probability, ScoreThreshold))
                        - log1mProbs[speaker]
                        + rowSum - logHalf;
                    scores[frame * MaxSpeakers + speaker] = score;
                    if (score > 0)
                    {
                        positiveCounts[speaker]++;
                    }
                }
            }

            for (var speaker = 0; speaker < MaxSpeakers; speaker++)
            {
                // A speaker with at least 16 positive frames keeps only those, while speakers with
                // fewer also keep non-positive finite scores.
                if (positiveCounts[speaker] < MinPositiveScores)
                {
                    continue;
                }

                for (var frame = 0; frame < frames; frame++)
                {
                    var index = frame * MaxSpeakers + speaker;
                    if (!float.IsNegativeInfinity(scores[index]) && scores[index] <= 0)
                    {
                        scores[index] = float.NegativeInfinity;
                    }
                }
            }

            return scores;
        }

        private static void Boost(float[] scores, int frames, int count, float boost)
        {
            // count never exceeds the number of frames.
            count = Math.Min(count, frames);
            var order = new int[frames];
            for (var speaker = 0; speaker < MaxSpeakers; speaker++)
            {
                for (var frame = 0; frame < frames; frame++)
                {
                    order[frame] = frame;
                }

                var speakerIndex = speaker;
                // Descending by this speaker's score, ties to the earlier frame; -inf scores stay
                // -inf after the boost.
                Array.Sort(order, (a, b) =>
                {
                    var comparison = scores[b * MaxSpeakers + speakerIndex]
                        .CompareTo(scores[a * MaxSpeakers + speakerIndex]);
                    return comparison != 0 ? comparison : a.CompareTo(b);
                });
                for (var i = 0; i < count; i++)
                {
                    scores[order[i] * MaxSpeakers + speaker] += boost;
                }
            }
        }
    }
}
