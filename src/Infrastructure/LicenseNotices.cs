namespace SpeakLord.Infrastructure;

/// <summary>
/// The licence notices of the third-party parts SpeakLord ships or downloads, written as a text
/// file into the data folder so the settings can open it.
/// </summary>
public static class LicenseNotices
{
    private const string Text =
        "SpeakLord – Lizenzhinweise für Bestandteile von Dritten\n" +
        "======================================================\n\n" +
        "Im Programm enthalten:\n\n" +
        "• NAudio (NAudio.Core, NAudio.Wasapi, NAudio.WinMM) – MIT-Lizenz, © Mark Heath und Mitwirkende\n" +
        "• ONNX Runtime (Microsoft.ML.OnnxRuntime) – MIT-Lizenz, © Microsoft Corporation\n" +
        "• Microsoft.Data.Sqlite – MIT-Lizenz, © .NET Foundation; SQLite selbst ist gemeinfrei (Public Domain)\n" +
        "• Microsoft.Extensions.DependencyInjection – MIT-Lizenz, © .NET Foundation\n\n" +
        "Für die KI auf diesem PC geladen (Offline-Modus):\n\n" +
        "• llama.cpp (llama-server) – MIT-Lizenz, © The ggml authors\n" +
        "• whisper.cpp (whisper-server) – MIT-Lizenz, © The ggml authors\n" +
        "• Whisper-Modelle – MIT-Lizenz, © OpenAI\n" +
        "• Sprachmodelle für die Textbearbeitung – jeweils unter der Lizenz ihres Herausgebers " +
        "(Qwen: Apache-2.0; Gemma: Gemma-Nutzungsbedingungen von Google)\n\n" +
        "Für die Sprecher-Erkennung geladen:\n\n" +
        "• NVIDIA Nemotron 3 Diarization – OpenMDW-1.1 (über Hugging Face, onnx-community)\n" +
        "• NVIDIA TitaNet-Small – Apache-2.0 (über GitHub, k2-fsa/sherpa-onnx)\n\n" +
        "MIT-Lizenz\n" +
        "----------\n" +
        "Permission is hereby granted, free of charge, to any person obtaining a copy of this software and " +
        "associated documentation files (the \"Software\"), to deal in the Software without restriction, including " +
        "without limitation the rights to use, copy, modify, merge, publish, distribute, sublicense, and/or sell " +
        "copies of the Software, and to permit persons to whom the Software is furnished to do so, subject to the " +
        "following conditions:\n\n" +
        "The above copyright notice and this permission notice shall be included in all copies or substantial " +
        "portions of the Software.\n\n" +
        "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT " +
        "LIMITED TO THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO " +
        "EVENT SHALL THE AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER " +
        "IN AN ACTION OF CONTRACT, TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR " +
        "THE USE OR OTHER DEALINGS IN THE SOFTWARE.\n\n" +
        "Apache-2.0: https://www.apache.org/licenses/LICENSE-2.0\n" +
        "OpenMDW-1.1: Lizenztext auf der Modellseite bei Hugging Face (onnx-community/Nemotron-3-Diarization-ONNX)\n";

    /// <summary>Writes the notices to <c>Lizenzhinweise.txt</c> in <paramref name="dataDir"/> and returns its path.</summary>
    public static string WriteFile(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        var path = Path.Combine(dataDir, "Lizenzhinweise.txt");
        FileOps.WriteAllTextAtomic(path, Text);
        return path;
    }
}
