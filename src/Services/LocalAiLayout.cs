namespace SpeakLord.Services;

using System.IO;
using SpeakLord.Infrastructure;

/// <summary>
/// Dateisystem-Layout der lokalen KI-Suite (<c>local-ai/</c>).
/// </summary>
public sealed record LocalAiLayout(string Root)
{
    /// <summary>Override für Entwicklung/Tests.</summary>
    public const string RootEnvVar = "SPEAKLORD_LOCAL_AI_DIR";

    /// <summary>Ordner neben der EXE (portable) bzw. unter <see cref="AppPaths.DataDir"/> (installiert).</summary>
    public const string FolderName = "local-ai";

    public static LocalAiLayout Resolve()
    {
        // A non-blank override wins. Relative values resolve against the current working
        // directory.
        var overridden = Environment.GetEnvironmentVariable(RootEnvVar);
        if (!string.IsNullOrWhiteSpace(overridden))
            return new(Path.GetFullPath(overridden));

        var beside = Path.Combine(AppPaths.ExeDirectory, FolderName);
        // The folder beside the EXE is used only if it exists. Otherwise the data-dir path is
        // returned even when it is missing.
        return new(Directory.Exists(beside) ? beside : Path.Combine(AppPaths.DataDir, FolderName));
    }

    /// <summary>Modelldateien (GGUF für Textkorrektur, GGML für Whisper).</summary>
    public string ModelsDir => Path.Combine(Root, "models");

    /// <summary>llama.cpp-Server (Textkorrektur).</summary>
    public string LlamaServer => Path.Combine(Root, "runtime", "llama", "llama-server.exe");

    /// <summary>whisper.cpp-Server mit CUDA (NVIDIA).</summary>
    public string WhisperCudaServer => Path.Combine(Root, "runtime", "whisper-cuda", "whisper-server.exe");

    /// <summary>whisper.cpp-Server für die CPU.</summary>
    public string WhisperCpuServer => Path.Combine(Root, "runtime", "whisper-cpu", "whisper-server.exe");

    /// <summary>Installierte Modelle dieser Rolle, A–Z; <c>mmproj</c>-Dateien (Multimodal-Projektoren) sind keine Sprachmodelle.</summary>
    public IReadOnlyList<string> Models(LocalAiRole role)
    {
        // A missing folder yields an empty list, which makes ApplyAsDefault return false.
        if (!Directory.Exists(ModelsDir)) return [];

        // Whisper-GGML-Binär; Textkorrektur ist GGUF (und multimodale Texte liefern zusätzlich ein mmproj-Projektor-GGUF).
        IEnumerable<string> files = role == LocalAiRole.Text
            ? Directory.EnumerateFiles(ModelsDir, "*.gguf").Where(f => !Path.GetFileName(f).StartsWith("mmproj", StringComparison.OrdinalIgnoreCase))
            : Directory.EnumerateFiles(ModelsDir, "ggml-*.bin");

        // Returns bare file names sorted ordinally, ignoring case, so the "first" picks in
        // ApplyAsDefault are stable.
        return files.Select(Path.GetFileName).Select(f => f!).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Absoluter Modellpfad innerhalb <see cref="ModelsDir"/>, oder <c>null</c>.</summary>
    public string? ModelPath(string fileName)
    {
        // GetFileName drops any directory part, so "..\x.gguf" resolves to x.gguf inside
        // ModelsDir. Null or blank input gives null.
        var safe = Path.GetFileName(fileName?.Trim() ?? string.Empty);
        if (safe.Length == 0) return null;
        var path = Path.Combine(ModelsDir, safe);
        return File.Exists(path) ? path : null;
    }
}
