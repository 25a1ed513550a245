using Google.Protobuf;
using NAudio.Wave;
using Onnx;
using SpeakLord.Speakers;

namespace SpeakLord.Tests;

/// <summary>
/// Tiny stand-ins for the speaker models, with the real models' input and output names and shapes,
/// written once per run where <see cref="SpeakerModels"/> looks for them (the diarizer with its
/// weights in the external file beside it). Their "voices" are tone mixes (see <see cref="WriteWav"/>):
/// the diarizer tells them apart by a marker tone per voice, the embedder by whether the two tones
/// that both voices share rise and fall together (voice B) or in turn (voice A).
/// </summary>
internal static class TinyModels
{
    private const double MarkerA = 800, MarkerB = 1500, Low = 300, High = 2500, TurnSeconds = 4;
    private const int Float = (int)TensorProto.Types.DataType.Float, Int64 = (int)TensorProto.Types.DataType.Int64;
    private static readonly Lazy<bool> Installed = new(Install);

    /// <summary>Writes the models into the data folder of the test run, once.</summary>
    public static void EnsureInstalled() => _ = Installed.Value;

    /// <summary>A 16-kHz mono WAV with one 4-second turn per letter, e.g. "ABAB".</summary>
    public static void WriteWav(string path, string turns)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1));
        var samples = new float[(int)(turns.Length * TurnSeconds * 16000)];
        for (int i = 0; i < samples.Length; i++)
        {
            double t = i / 16000d, swing = 0.8 * Math.Sin(2 * Math.PI * 3 * t);
            bool a = turns[(int)(t / TurnSeconds)] == 'A';
            samples[i] = (float)(0.2 * Tone(a ? MarkerA : MarkerB, t) + 0.15 * (1 + swing) * Tone(Low, t)
                + 0.15 * (a ? 1 - swing : 1 + swing) * Tone(High, t));
        }
        writer.WriteSamples(samples, 0, samples.Length);
    }

    private static double Tone(double hz, double t) => Math.Sin(2 * Math.PI * hz * t);

    /// <summary>The Mel band of the program's own front end in which a tone peaks.</summary>
    private static int Band(int melBins, double hz)
    {
        var tone = Enumerable.Range(0, 8000).Select(i => (float)(0.3 * Tone(hz, i / 16000d))).ToArray();
        var features = new LogMelFrontend(melBins).Compute(tone, out _);
        var frame = features.AsSpan(20 * melBins, melBins).ToArray();
        return Array.IndexOf(frame, frame.Max());
    }

    private static bool Install()
    {
        var dataPath = Path.Combine(SpeakerModels.Directory, SpeakerModels.Files[1].RelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(SpeakerModels.DiarizationModelPath)!);
        Directory.CreateDirectory(Path.GetDirectoryName(SpeakerModels.EmbeddingModelPath)!);

        // Diarizer: one 8-frame convolution gives the mean of (marker A band - marker B band) per
        // token, padded to 512 values: chunk_embeds. Cached and chunk tokens, masked, map to eight
        // rows of eight speakers each: speaker 0 = A, speaker 1 = B, the rest silent.
        int bandA = Band(128, MarkerA), bandB = Band(128, MarkerB);
        var conv = new float[128 * 8];
        for (int k = 0; k < 8; k++) { conv[bandA * 8 + k] = 1 / 8f; conv[bandB * 8 + k] = -1 / 8f; }
        var weights = new float[512 * 64];
        var bias = new float[64];
        for (int row = 0; row < 8; row++)
        {
            weights[row * 8] = 1; weights[row * 8 + 1] = -1;
            for (int s = 2; s < 8; s++) bias[row * 8 + s] = -20;
        }
        var external = new TensorProto { Name = "w", DataType = Float, Dims = { 512, 64 }, DataLocation = TensorProto.Types.DataLocation.External };
        external.ExternalData.Add(new StringStringEntryProto { Key = "location", Value = "model_q4.onnx_data" });
        File.WriteAllBytes(dataPath, weights.SelectMany(BitConverter.GetBytes).ToArray());
        Save(SpeakerModels.DiarizationModelPath, new GraphProto
        {
            Name = "diarizer",
            Input = { Value("input_features", Float, 1, "N", 128), Value("cached_embeds", Float, 1, "C", 512), Value("attention_mask", Int64, 1, "M") },
            Output = { Value("logits", Float, 1, "L", 8), Value("chunk_embeds", Float, 1, "T", 512), Value("silence_embeds", Float, 512) },
            Initializer = { Tensor("conv", [1, 128, 8], conv), external, Tensor("b", [64], bias), Tensor("silence", [512], new float[512]),
                Ints("pads", 0, 0, 0, 0, 511, 0), Ints("axes", 2), Ints("shape", 1, -1, 8) },
            Node =
            {
                Node("Transpose", ["input_features"], "x", Attr("perm", [0, 2, 1])),
                Node("Conv", ["x", "conv"], "d", Attr("kernel_shape", [8]), Attr("strides", [8]), Attr("pads", [0, 7])),
                Node("Pad", ["d", "pads"], "p"),
                Node("Transpose", ["p"], "chunk_embeds", Attr("perm", [0, 2, 1])),
                Node("Concat", ["cached_embeds", "chunk_embeds"], "all", Attr("axis", 1)),
                Node("Cast", ["attention_mask"], "mf", Attr("to", (long)Float)),
                Node("Unsqueeze", ["mf", "axes"], "mu"),
                Node("Mul", ["all", "mu"], "masked"),
                Node("MatMul", ["masked", "w"], "l"),
                Node("Add", ["l", "b"], "lb"),
                Node("Reshape", ["lb", "shape"], "logits"),
                Node("Identity", ["silence"], "silence_embeds"),
            },
        });

        // Embedder: the time correlation of the Low and High bands of the normalised features,
        // G = X·Xᵀ / length, as (g, -g, 0, ...): +1 for voice B's tones, -1 for voice A's.
        int low = Band(80, Low), high = Band(80, High);
        var spread = new float[192];
        spread[0] = 1; spread[1] = -1;
        Save(SpeakerModels.EmbeddingModelPath, new GraphProto
        {
            Name = "embedder",
            Input = { Value("audio_signal", Float, 1, 80, "T"), Value("length", Int64, 1) },
            Output = { Value("logits", Float, 1, 192), Value("embs", Float, 1, 192) },
            Initializer = { Ints("flat", 1, 6400), Ints("pair", low * 80 + high), Tensor("spread", [1, 192], spread) },
            Node =
            {
                Node("Transpose", ["audio_signal"], "xt", Attr("perm", [0, 2, 1])),
                Node("MatMul", ["audio_signal", "xt"], "g"),
                Node("Cast", ["length"], "lf", Attr("to", (long)Float)),
                Node("Div", ["g", "lf"], "gn"),
                Node("Reshape", ["gn", "flat"], "gf"),
                Node("Gather", ["gf", "pair"], "c", Attr("axis", 1)),
                Node("MatMul", ["c", "spread"], "embs"),
                Node("Identity", ["embs"], "logits"),
            },
        });
        return true;
    }

    private static void Save(string path, GraphProto graph) => File.WriteAllBytes(path,
        new ModelProto { IrVersion = 8, OpsetImport = { new OperatorSetIdProto { Version = 17 } }, Graph = graph }.ToByteArray());

    private static TensorProto Tensor(string name, long[] dims, float[] values) =>
        new() { Name = name, DataType = Float, Dims = { dims }, FloatData = { values } };

    private static TensorProto Ints(string name, params long[] values) =>
        new() { Name = name, DataType = Int64, Dims = { values.Length }, Int64Data = { values } };

    /// <summary>A graph input or output; each dimension is a number or a name (dynamic).</summary>
    private static ValueInfoProto Value(string name, int type, params object[] dims)
    {
        var shape = new TensorShapeProto();
        foreach (var d in dims)
            shape.Dim.Add(d is string p ? new TensorShapeProto.Types.Dimension { DimParam = p } : new TensorShapeProto.Types.Dimension { DimValue = (int)d });
        return new() { Name = name, Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = type, Shape = shape } } };
    }

    private static NodeProto Node(string op, string[] inputs, string output, params AttributeProto[] attributes) =>
        new() { OpType = op, Input = { inputs }, Output = { output }, Attribute = { attributes } };

    private static AttributeProto Attr(string name, long value) =>
        new() { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };

    private static AttributeProto Attr(string name, long[] values) =>
        new() { Name = name, Type = AttributeProto.Types.AttributeType.Ints, Ints = { values } };
}
