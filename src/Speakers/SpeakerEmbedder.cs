/*
 * Turns an audio segment into a fixed-length speaker vector using one ONNX Runtime session. The
 * constructor picks which model inputs and output to use. Compute runs the LogMelFrontend and
 * standardizes each mel bin over time. It then transposes the features into a 1×80×frames tensor,
 * runs the session and scales the result to unit length. The static Normalize and Similarity let
 * stored vectors be compared as cosine scores.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SpeakLord.Speakers;

/// <summary>
/// Berechnet aus einem 16-kHz-Audiosegment einen NVIDIA-TitaNet-Small-Sprechervektor mit 192 Dimensionen.
/// Dazu werden 80 Log-Mel-Merkmale je Merkmal über die Zeit normalisiert, durch das ONNX-Modell geführt
/// und das Ergebnis auf Länge 1 normiert.
/// </summary>
public sealed class SpeakerEmbedder : IDisposable
{
    public const int Dimension = 192;
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromSeconds(0.6);
    private const int MelBins = 80;
    private readonly InferenceSession _session;
    private readonly string _featureInput;
    private readonly string _lengthInput;
    private readonly string _embeddingOutput;
    private readonly LogMelFrontend _frontend = new LogMelFrontend(MelBins);

    /// <summary>
    /// Expects the model to declare at least two inputs, with features first and lengths second;
    /// with more than one output the second is read, otherwise the first.
    /// </summary>
    public SpeakerEmbedder(string modelPath, int threads)
    {
        OnnxRuntimeSetup.EnsureConfigured();
        using var options = new SessionOptions
        {
            IntraOpNumThreads = Math.Max(1, threads),
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };
        _session = new InferenceSession(modelPath, options);
        var inputs = _session.InputMetadata.Keys.ToArray();
        var outputs = _session.OutputMetadata.Keys.ToArray();
        _featureInput = inputs[0];
        _lengthInput = inputs[1];
        _embeddingOutput = outputs.Length > 1 ? outputs[1] : outputs[0];
    }

    /// <summary>16-kHz-mono-Segment -> normalisierter 192-dimensionaler Sprechervektor, oder null wenn
    /// das Segment kürzer als MinimumDuration ist.</summary>
    public float[]? Compute(ReadOnlySpan<float> samples)
    {
        // Input shorter than 0.6 s times LogMelFrontend.SampleRate samples returns null before any
        // feature work.
        if (samples.Length < MinimumDuration.TotalSeconds * LogMelFrontend.SampleRate) return null;

        var features = _frontend.Compute(samples, out int frames);
        // At least two frames are required because the standard deviation divides by frames - 1,
        // and a single frame would divide by zero.
        if (frames < 2) return null;

        // Pro Merkmal über die Zeit normalisieren (Bessel-korrigierte Standardabweichung).
        NormalizePerFeature(features, frames);
        var featureInput = new DenseTensor<float>(new[] { 1, MelBins, frames });
        var target = featureInput.Buffer.Span;
        // The frontend stores features frame-major (t * 80 + k), while the tensor is feature-major
        // (k * frames + t); with frames = 3, bin 2 of frame 1 moves from index 82 to index 7.
        for (int t = 0; t < frames; t++)
            for (int k = 0; k < MelBins; k++)
                target[k * frames + t] = features[t * MelBins + k];

        var lengthInput = new DenseTensor<long>(new long[] { frames }, new[] { 1 });
        using var results = _session.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor(_featureInput, featureInput),
            NamedOnnxValue.CreateFromTensor(_lengthInput, lengthInput)
        }, new[] { _embeddingOutput });
        var embedding = results.First().AsTensor<float>().ToArray();
        return Normalize(embedding);
    }

    private static void NormalizePerFeature(float[] features, int frames)
    {
        for (int k = 0; k < MelBins; k++)
        {
            double mean = 0;
            for (int t = 0; t < frames; t++) mean += features[t * MelBins + k];
            mean /= frames;
            double variance = 0;
            for (int t = 0; t < frames; t++)
            {
                double d = features[t * MelBins + k] - mean;
                variance += d * d;
            }
            // The added 1e-5 keeps a constant bin from dividing by zero; values 1, 2, 3 give mean
            // 2, sd about 1 and results of about -1, 0, 1.
            double sd = Math.Sqrt(variance / (frames - 1)) + 1e-5;
            for (int t = 0; t < frames; t++)
                features[t * MelBins + k] = (float)((features[t * MelBins + k] - mean) / sd);
        }
    }

    public static float[] Normalize(float[] vector)
    {
        double sum = 0;
        foreach (float v in vector) sum += (double)v * v;
        double norm = Math.Sqrt(sum);
        // A near-zero vector comes back as the same array instance, not a copy; otherwise a new
        // array is returned, so [3, 4] becomes [0.6, 0.8].
        if (norm < 1e-12) return vector;
        var result = new float[vector.Length];
        for (int i = 0; i < vector.Length; i++) result[i] = (float)(vector[i] / norm);
        return result;
    }

    public static float Similarity(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        double dot = 0, na = 0, nb = 0;
        // When the lengths differ, only the common prefix of the two spans is compared.
        for (int i = 0; i < a.Length && i < b.Length; i++)
        {
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }
        // Gives cosine similarity from -1 to 1, or 0 if either vector is near zero; for two unit
        // vectors from Compute it equals their dot product.
        return na < 1e-12 || nb < 1e-12 ? 0f : (float)(dot / Math.Sqrt(na * nb));
    }

    public void Dispose() => _session.Dispose();
}
