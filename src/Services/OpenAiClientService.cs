using SpeakLord.Models;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SpeakLord.Services
{
    /// <summary>
    /// Verständigt sich mit den OpenAI-kompatiblen Endpunkten: Transkription (/audio/transcriptions)
    /// sowie Textbearbeitung als Chat-Completion (/chat/completions). Der Basis-URL-Pfad ist frei
    /// wählbar (z. B. Groq, Mistral, OpenRouter, Ollama). Die App sendet keinen API-Key an
    /// Drittanbieter außer dem in den Einstellungen eingetragenen.
    /// </summary>
    public sealed partial class OpenAiClientService
    {
        /// <summary>
        /// Overload cooldown: the model stays eligible but is moved to the back in round 1 of later
        /// calls.
        /// </summary>
        private static readonly TimeSpan OverloadCoolDown = TimeSpan.FromMinutes(3);
        /// <summary>
        /// Unavailable cooldown: the model is left out of fallback chains entirely until it
        /// expires.
        /// </summary>
        private static readonly TimeSpan UnavailableCoolDown = TimeSpan.FromHours(12);

        /// <summary>
        /// Used as the limit for 429 and network failures, and for overloads of the configured
        /// model when no fallback exists.
        /// </summary>
        private const int MaxAttempts = 3;

        // Versuche des eingestellten Modells bei Überlastung, bevor ein Ausweichmodell an die Reihe kommt.
        private const int AttemptsBeforeFallback = 2;

        // Anzahl der Durchgänge bei langen Aufgaben (patient).
        internal const int PatientRounds = 8;

        /// <summary>
        /// Ein HttpClient für die ganze App, geteilt von STT und LLM: gemeinsamer Connection-Pool
        /// (keine neue TCP+TLS-Verbindung für jeden Audio-Chunk) und eine
        /// Lebensdauer, nach der DNS neu aufgelöst wird. Das Zeitlimit steuert jeder Versuch selbst
        /// (siehe TryOnceAsync), daher bleibt es hier aus.
        /// </summary>
        private readonly HttpClient _http;

        /// <summary>
        /// Keyed by "host|model", case-insensitive. Every access is guarded by lock(_coolDowns),
        /// because parallel chunks share this instance. Expired entries are only removed when read,
        /// in CoolDownState.
        /// </summary>
        private readonly Dictionary<string, (DateTime Until, bool Unavailable)> _coolDowns = new(StringComparer.OrdinalIgnoreCase);

        public OpenAiClientService()
            : this(Infrastructure.NetworkGuard.CreateHandler(() => new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                AutomaticDecompression = DecompressionMethods.All,
                ConnectTimeout = TimeSpan.FromSeconds(15),
            })) { }

        public OpenAiClientService(HttpMessageHandler handler)
        {
            // The infinite client timeout is deliberate. The default 100 s would cut off long
            // transcriptions, so each attempt sets its own limit through a linked token in
            // TryOnceAsync.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Pause vor einem Wiederholungsversuch: Basis aus dem 1./2./3. Aufruf (1 s, 2 s, 4 s), dazu
        /// bis zu 500 ms Zufall.
        /// </summary>
        internal Func<int, TimeSpan> RetryDelay { get; set; } = attempt =>
            TimeSpan.FromSeconds(Math.Pow(2, Math.Min(attempt, 4) - 1))
            + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 500));

        /// <summary>
        /// Pause zwischen zwei Durchgängen einer gestauten Liste: der Aufgabe ein kleines
        /// Zeitfenster geben statt sie aufzugeben, mit etwas Zufall gegen Hammer-Takt. Bei langen
        /// Aufgaben (patient) wachsen die Pausen stufenweise bis auf 60 s.
        /// </summary>
        internal Func<int, bool, TimeSpan> RoundDelay { get; set; } = (round, patient) =>
            TimeSpan.FromSeconds(patient
                ? round switch { 1 => 5.0, 2 => 15, 3 => 30, _ => 60 }
                : round == 1 ? 4.0 : 8.0)
            + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));

        /// <summary>
        /// All cooldown deadlines are computed and compared in UTC through this clock, so tests can
        /// move time forward.
        /// </summary>
        internal Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

        /// <summary>Liefert, wie weit Ausweichmodelle bei Überlastung gehen dürfen.</summary>
        public Func<FallbackMode> FallbackPolicy { get; set; } = () => FallbackMode.NoExtraCost;

        /// <summary>
        /// Meldung nach einem Modellwechsel <b>während</b> der Anfrage oder vor einem neuen Durchgang.
        /// Der Aufrufer leitet das an die Oberfläche weiter; ohne Abonnenten bleibt es stumm.
        /// </summary>
        public event Action<string>? StatusChanged;

        /// <summary>
        /// Wird vor jeder Anfrage für den Endpunkt aufgerufen; das zurückgegebene Objekt wird nach
        /// Abschluss der Anfrage freigegeben.
        /// </summary>
        public Func<ApiEndpointConfig, CancellationToken, Task<IDisposable?>>? PrepareEndpoint { get; set; }

        /// <summary>Baut den vollständigen Endpunkt aus Basis-URL + Pfad.</summary>
        public static string Endpoint(string baseUrl, string path)
        {
            return baseUrl.Trim().TrimEnd('/') + "/" + path.TrimStart('/');
        }

        /// <summary>Transkribiert einen einzelnen Audio-Chunk. <paramref name="previousTail"/> liefert
        /// Kontext (Text am Ende des vorigen Chunks) gegen abgeschnittene Wörter an den Grenzen.
        ///
        /// Der Übertragungsmodus der Konfiguration entscheidet: multipart/form-data an
        /// /audio/transcriptions oder multimodal per /chat/completions.
        ///
        /// <paramref name="usage"/> sammelt die tatsächlich aufgelösten Modelle (inkl. mid-request
        /// Fallback); wird kein Parameter übergeben, entsteht kein Seiteneffekt.
        /// </summary>
        public Task<string> TranscribeAsync(SttConfig config, AudioChunk chunk, string? previousTail, CancellationToken ct,
            ModelUsage? usage = null, bool allowFallback = true)
        {
            // Any transport mode other than MultimodalChat uses the multipart route.
            if (config.TransportMode != SttTransportMode.MultimodalChat)
                return TranscribeStandardAsync(config, chunk, previousTail, ct, usage, allowFallback);
            return TranscribeMultimodalAsync(config, chunk, previousTail, ct, false, usage, allowFallback);
        }

        /// <summary>Wie <see cref="TranscribeAsync"/>, dazu Wort- und Segmentzeitmarken relativ zum
        /// Chunk-Anfang; <c>Items</c> ist null, wenn der Dienst keine liefert.</summary>
        public async Task<TimedTranscription> TranscribeTimedAsync(SttConfig config, AudioChunk chunk, string? previousTail,
            CancellationToken ct, ModelUsage? usage = null, bool allowFallback = true)
        {
            if (config.TransportMode == SttTransportMode.MultimodalChat)
            {
                // The chunk offset is added by the caller, so the lines are read from 0.
                var lines = await TranscribeMultimodalAsync(config, chunk, previousTail, ct, true, usage, allowFallback).ConfigureAwait(false);
                return new TimedTranscription(SpeakLord.Speakers.SpeakerTranscript.StripTimestamps(lines),
                    SpeakLord.Speakers.SpeakerTranscript.ParseTimestampedLines(lines, 0));
            }
            var json = await SendStandardAsync(config, chunk, previousTail, true, ct, usage, allowFallback).ConfigureAwait(false);
            if (json is JsonObject obj && obj["text"] is JsonValue value)
                return new TimedTranscription(JoinSegmentBreaks(value.ToString()), ParseVerboseJson(json));
            throw new ApiException("Die STT-Antwort enthält kein Feld „text“.", 200, json?.ToJsonString());
        }

        /// <summary>
        /// Das Zeitlimit gilt je Versuch – schlägt es zu, darf ein Fallback einspringen.
        /// Es errechnet sich aus der Länge der Datei (Baseline + Sekunden pro Audio-Sekunde), bei
        /// entfernten Anbietern gedeckelt bei <see cref="SttMaxTimeout"/>, bei lokalen bei einer Stunde.
        /// Ein Fallback erhält denselben Timeout (gilt pro Versuch).
        /// </summary>
        private static bool IsLongJob(AudioChunk chunk) => chunk.Duration > TimeSpan.FromMinutes(2);
        /// <summary>
        /// Local: 120 s + 1.5 s per audio second, within 120–3600 s. Example: a 10-minute chunk
        /// gives 120 + 900 = 1020 s.
        /// </summary>
        internal static TimeSpan SttTimeoutFor(AudioChunk chunk, bool local) =>
            local ? TimeSpan.FromSeconds(Math.Clamp(120 + (chunk.Duration.TotalSeconds * 1.5), 120, 3600)) : SttTimeoutFor(chunk);
        /// <summary>
        /// Remote: 45 s + 0.5 s per audio second, within 60–600 s. Example: 30 s of audio gives 60
        /// s. From 1110 s of audio on, the 600 s cap applies.
        /// </summary>
        internal static TimeSpan SttTimeoutFor(AudioChunk chunk) =>
            TimeSpan.FromSeconds(Math.Clamp(45 + (chunk.Duration.TotalSeconds * 0.5), 60, SttMaxTimeout.TotalSeconds));

        private static void EnsureSttCapable(SttConfig config)
        {
            EnsureConfigured(config, "STT");
            // Checked before the audio file is read, so no data is loaded for a provider that
            // cannot transcribe.
            if (ProviderPresets.IsAnthropic(config.BaseUrl))
                throw new ApiException("Anthropic Claude bietet keinen Audio-Endpunkt und kann nicht transkribieren." +
                    " Trage Claude unter „Textbearbeitung (LLM)“ ein und wähle für die Transkription z. B. Google Gemini, " +
                    "OpenAI oder Groq.");
        }

        private async Task<string> TranscribeStandardAsync(SttConfig config, AudioChunk chunk, string? previousTail, CancellationToken ct,
            ModelUsage? usage = null, bool allowFallback = true)
        {
            var json = await SendStandardAsync(config, chunk, previousTail, false, ct, usage, allowFallback).ConfigureAwait(false);
            if (json is JsonObject obj && obj["text"] is JsonValue value) return JoinSegmentBreaks(value.ToString());
            throw new ApiException("Die STT-Antwort enthält kein Feld „text“.", 200, json?.ToJsonString());
        }

        /// <summary>
        /// Fügt Zeilenumbrüche zwischen Segmenten wieder zu Fließtext zusammen: Umbrüche vor einer
        /// eingerückten Zeile entfallen, ein innerhalb eines Wortes getrenntes Wort
        /// („gerahmt\nten“) wird zusammengefügt, alle übrigen Umbrüche werden zu einem Leerzeichen,
        /// mehrfache Leerzeichen werden zu einem.
        /// </summary>
        internal static string JoinSegmentBreaks(string? text)
        {
            // The order matters. Breaks before indented lines go first, keeping the indentation as
            // the separator. In-word breaks must be removed before the generic rule turns every
            // remaining break into a space.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var reconstructed = SegmentBreakBeforeSpace().Replace(text, string.Empty);
            reconstructed = SegmentBreakInsideWord().Replace(reconstructed, string.Empty);
            reconstructed = OtherLineBreak().Replace(reconstructed, " ");
            return MultipleSpaces().Replace(reconstructed, " ").Trim();
        }

        [System.Text.RegularExpressions.GeneratedRegex(@"\r?\n(?=[ \t])")]
        private static partial System.Text.RegularExpressions.Regex SegmentBreakBeforeSpace();

        /// <summary>
        /// A break right after a letter or hyphen and before a lowercase letter is removed
        /// outright. Example: "Daten-\nbank" becomes "Daten-bank", "gerahmt\nten" becomes
        /// "gerahmtten".
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"(?<=[\p{L}-])\r?\n(?=\p{Ll})")]
        private static partial System.Text.RegularExpressions.Regex SegmentBreakInsideWord();

        /// <summary>
        /// Spaces and tabs around one or more consecutive line breaks collapse into a single space.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"[ \t]*(\r?\n)+[ \t]*")]
        private static partial System.Text.RegularExpressions.Regex OtherLineBreak();

        [System.Text.RegularExpressions.GeneratedRegex(@"[ \t]{2,}")]
        private static partial System.Text.RegularExpressions.Regex MultipleSpaces();

        private async Task<JsonNode> SendStandardAsync(SttConfig config, AudioChunk chunk, string? previousTail, bool withTimestamps, CancellationToken ct,
            ModelUsage? usage = null, bool allowFallback = true)
        {
            EnsureSttCapable(config);
            // The file is read once. Each attempt wraps the same bytes in new multipart content,
            // because the previous request and its content are disposed.
            var bytes = await File.ReadAllBytesAsync(chunk.Path, ct).ConfigureAwait(false);

            // Fachwörter-Vokabular + Kontext aus dem Vor-Chunk in einem Feld.
            string prompt = string.Join(" ", new[] { config.VocabularyPrompt?.Trim(), previousTail?.Trim() }
                .Where(s => !string.IsNullOrEmpty(s)));

            HttpRequestMessage Build(string model)
            {
                var content = new MultipartFormDataContent();
                var fileContent = new ByteArrayContent(bytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(chunk.MimeType);
                content.Add(fileContent, "file", "audio." + chunk.Format);
                content.Add(new StringContent(model), "model");
                // An empty value or "auto" omits the language field so the provider detects the
                // language itself.
                if (!string.IsNullOrWhiteSpace(config.Language) && !config.Language.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
                    content.Add(new StringContent(config.Language.Trim()), "language");
                // The prompt field is omitted when neither vocabulary nor previous tail has text.
                if (prompt.Length > 0)
                    content.Add(new StringContent(prompt), "prompt");

                // verbose_json mit Wort- und Segment-Zeitmarken.
                if (withTimestamps)
                {
                    content.Add(new StringContent("verbose_json"), "response_format");
                    // Repeating the same field name with "[]" sends both granularities as one
                    // array.
                    content.Add(new StringContent("word"), "timestamp_granularities[]");
                    content.Add(new StringContent("segment"), "timestamp_granularities[]");
                }
                return new HttpRequestMessage(HttpMethod.Post, Endpoint(config.BaseUrl, "audio/transcriptions")) { Content = content };
            }

            // allowFallback false passes no ModelUse, which turns fallbacks off. Chunks over 2
            // minutes run in patient mode.
            return await SendAsync(config, Build, SttTimeoutFor(chunk, Infrastructure.NetworkGuard.IsLocal(config.BaseUrl)), ct, allowFallback ? ModelUse.Transcription : null, patient: IsLongJob(chunk), usage: usage).ConfigureAwait(false);
        }

        // Liest Wort- und Segmentzeitmarken aus einer verbose_json-Antwort; null, wenn keine vorhanden sind.
        internal static List<SpeakLord.Speakers.TimedText>? ParseVerboseJson(JsonNode json)
        {
            if (json is not JsonObject root) return null;
            var words = new List<SpeakLord.Speakers.TimedText>();
            if (root["words"] is JsonArray wordsArray)
                foreach (var wordNode in wordsArray)
                {
                    if (wordNode is not JsonObject o) continue;
                    var raw = (o["word"] ?? o["text"])?.ToString().Trim();
                    if (string.IsNullOrEmpty(raw)) continue;
                    // Words without a numeric start are dropped. A missing end stays null.
                    if (ReadNumber(o["start"]) is not { } start) continue;
                    words.Add(new SpeakLord.Speakers.TimedText(start, ReadNumber(o["end"]), raw));
                }

            // Segment-Antwort als Rückfall: die Segmenttexte ergeben den Klartext, die Segmentgrenzen
            // die Zeitmarken. Ohne Wortzeitmarken sind die Segmentgrenzen die feinste Stufe.
            var segments = new List<SpeakLord.Speakers.TimedText>();
            if (root["segments"] is JsonArray segmentsArray)
                foreach (var segmentNode in segmentsArray)
                {
                    if (segmentNode is not JsonObject o) continue;
                    var raw = o["text"]?.ToString() ?? string.Empty;
                    var text = raw.Trim();
                    if (string.IsNullOrEmpty(text)) continue;
                    if (ReadNumber(o["start"]) is not { } start) continue;
                    // Ein an der Segmentgrenze getrenntes Wort wieder zusammenfügen: das Segment beginnt
                    // kleingeschrieben ohne Leerraum, das vorige endet auf Buchstabe oder Bindestrich.
                    if (segments.Count > 0 && raw.Length > 0 && !char.IsWhiteSpace(raw[0]) && char.IsLower(raw[0])
                        && segments[segments.Count - 1].Text is { Length: > 0 } prevText
                        && (char.IsLetter(prevText[prevText.Length - 1]) || prevText[prevText.Length - 1] == '-'))
                    {
                        // The merged segment keeps its own start and takes the new end, falling
                        // back to the old end when the new one is missing.
                        segments[segments.Count - 1] = segments[segments.Count - 1] with { Text = prevText + text, End = ReadNumber(o["end"]) ?? segments[segments.Count - 1].End };
                        continue;
                    }
                    segments.Add(new SpeakLord.Speakers.TimedText(start, ReadNumber(o["end"]), text));
                }

            // Preference order: words with plain-text spelling, then segments if no word carries
            // punctuation, then the raw words.
            if (words.Count > 0)
            {
                // Der Klartext trägt Schreibweise und Satzzeichen in die Einzelwörter nach (siehe WithSpelling).
                string segmentedText = JoinSegmentBreaks(root["text"]?.ToString());
                var spelled = WithSpelling(words, segmentedText);
                if (spelled != null) return spelled;
                // Tragen die Einzelwörter gar keine Satzzeichen, sind die Segmente die bessere Wahl.
                if (segments.Count > 0
                    && !words.Any(word => HasPunctuation(word.Text)))
                    return segments;
                return words;
            }
            return segments.Count > 0 ? segments : null;
        }

        /// <summary>
        /// Überträgt Schreibweise und Satzzeichen des Klartexts auf die Wortzeitmarken: jedes
        /// Klartextwort erhält Start und Ende der Einzelwörter, die ihm entsprechen. Lassen sich
        /// Klartext und Einzelwörter nicht vollständig zuordnen, ist das Ergebnis null.
        /// Start- und Endmarken bleiben die der Aufnahme, nur die Gestaltung ändert sich.
        /// </summary>
        internal static List<SpeakLord.Speakers.TimedText>? WithSpelling(IReadOnlyList<SpeakLord.Speakers.TimedText> words,
            string fullText)
        {
            static string Bare(string s) => new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            // A null separator splits on any whitespace, so the plain text is compared token by
            // token.
            var tokens = fullText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return null;
            var spelled = new List<SpeakLord.Speakers.TimedText>(tokens.Length);
            int wordIndex = 0;
            foreach (var token in tokens)
            {
                // Bare keeps only letters and digits, lowercased. "New-York," and the words "new"
                // + "york" both become "newyork".
                string bare = Bare(token);
                // Punctuation-only tokens, such as a standalone dash, are attached to the previous
                // word with a space. At the very start they are dropped.
                if (bare.Length == 0)
                {
                    if (spelled.Count > 0) // eigenständige Satzzeichen als Nachtrag ans Wort
                        spelled[spelled.Count - 1] = spelled[spelled.Count - 1] with
                        {
                            Text = spelled[spelled.Count - 1].Text + " " + token,
                        };
                    continue;
                }
                int from = wordIndex;
                string gathered = string.Empty;
                // Einzelwörter sammeln, bis sie zusammen dem Klartextwort entsprechen.
                while (wordIndex < words.Count && gathered.Length < bare.Length)
                    gathered += Bare(words[wordIndex++].Text);
                // Words are gathered until they reach the length of the token. If they overshoot,
                // the result is null. Example: words "ab","cd" against the token "abc" gather
                // "abcd" and fail.
                if (gathered != bare) return null;
                // The new entry spans from the first to the last gathered word. gathered == bare
                // with a non-empty bare means at least one word was consumed, so wordIndex - 1 is
                // valid.
                spelled.Add(new SpeakLord.Speakers.TimedText(words[from].Start, words[wordIndex - 1].End, token));
            }
            while (wordIndex < words.Count && Bare(words[wordIndex].Text).Length == 0) wordIndex++;
            return wordIndex == words.Count && spelled.Count > 0 ? spelled : null;
        }

        /// <summary>
        /// Only the last character is checked, so "z.B" counts as having no punctuation.
        /// </summary>
        private static bool HasPunctuation(string word) => word.Length > 0 && char.IsPunctuation(word[word.Length - 1]);

        /// <summary>
        /// Multimodale Transkription per /chat/completions für Anbieter ohne /audio/transcriptions-Route
        /// (z. B. Google Gemini per OpenAI-Kompatibilität): der Inhalt trägt Textteil und
        /// base64-Audio; die Antwort kommt als normaler Chat-Content zurück (siehe
        /// <see cref="PromptBuilder.BuildMultimodalTranscription"/>).
        /// </summary>
        private async Task<string> TranscribeMultimodalAsync(SttConfig config, AudioChunk chunk, string? previousTail, CancellationToken ct,
            bool withTimestamps = false, ModelUsage? usage = null, bool allowFallback = true)
        {
            EnsureSttCapable(config);
            // The format is checked before the file is read and encoded.
            if (chunk.Format is not ("mp3" or "wav"))
                throw new ApiException("Multimodal-STT unterstützt nur mp3/wav, nicht " + chunk.Format + ".");

            var bytes = await File.ReadAllBytesAsync(chunk.Path, ct).ConfigureAwait(false);
            var base64 = Convert.ToBase64String(bytes);
            var prompt = PromptBuilder.BuildMultimodalTranscription(config.Language, config.VocabularyPrompt, previousTail, withTimestamps);

            // Ein Aufruf kann mehrere Modelle probieren – jeder Versuch braucht den vollständigen
            // Multi-MB-Payload erneut, daher cachen wir ihn je Modell.
            var payloads = new Dictionary<string, string>();
            HttpRequestMessage Build(string model)
            {
                if (!payloads.TryGetValue(model, out var payload))
                {
                    var body = new JsonObject
                    {
                        ["model"] = model,
                        ["messages"] = new JsonArray(
                            new JsonObject
                            {
                                ["role"] = "user",
                                ["content"] = new JsonArray(
                                    new JsonObject { ["type"] = "text", ["text"] = prompt },
                                    new JsonObject
                                    {
                                        ["type"] = "input_audio",
                                        ["input_audio"] = new JsonObject { ["data"] = base64, ["format"] = chunk.Format },
                                    }),
                            }),
                    };
                    payload = body.ToJsonString(PayloadJson);
                    payloads[model] = payload;
                }
                return JsonRequest(config.BaseUrl, payload);
            }
            var json = await SendAsync(config, Build, SttTimeoutFor(chunk, Infrastructure.NetworkGuard.IsLocal(config.BaseUrl)), ct, allowFallback ? ModelUse.Transcription : null, patient: IsLongJob(chunk), usage: usage).ConfigureAwait(false);
            string text = ExtractChatContent(json).Trim();
            // Eine leere Antwort wäre sonst eine stille Lücke im Transkript.
            if (text.Length == 0 && allowFallback)
                throw new ApiException("Das Modell hat eine leere Antwort geliefert – weder ein Transkript noch den Hinweis, dass keine Sprache zu hören ist. Bitte erneut versuchen.", 200, Shorten(json?.ToJsonString()));
            // This runs after the empty-answer check, so a reply that holds only the marker
            // returns an empty string instead of throwing.
            return RemoveNoSpeechMarker(text);
        }

        // Entfernt die Markierung für fehlende Sprache; Zeilen, die danach nur noch Zeitmarken
        // enthalten, fallen weg.
        internal static string RemoveNoSpeechMarker(string text)
        {
            // Lines left with only timestamps are dropped. Example: a line "[00:01] [KEINE
            // SPRACHE]" disappears completely.
            if (!text.Contains(PromptBuilder.NoSpeechMarker, StringComparison.OrdinalIgnoreCase)) return text;
            var kept = text.ReplaceLineEndings("\n").Split('\n')
                .Select(line => line.Replace(PromptBuilder.NoSpeechMarker, string.Empty, StringComparison.OrdinalIgnoreCase))
                .Where(line => SpeakLord.Speakers.SpeakerTranscript.StripTimestamps(line).Trim().Length > 0);
            return string.Join("\n", kept).Trim();
        }

        /// <summary>Textbearbeitung per Chat-Completion (OpenAI-kompatibles /chat/completions).
        /// <paramref name="usage"/> sammelt die tatsächlich aufgelösten Modelle (inkl. mid-request
        /// Fallback); wird kein Parameter übergeben, entsteht kein Seiteneffekt.</summary>
        public async Task<string> ChatAsync(LlmConfig config, string systemPrompt, string userPrompt, CancellationToken ct,
            ModelUsage? usage = null, bool allowFallback = true)
        {
            EnsureConfigured(config, "LLM");
            // Prompt length sets both the timeout and the patient mode, which starts above 6000
            // characters.
            int promptChars = systemPrompt.Length + userPrompt.Length;

            // Eingabelänge steuert das Gesamt-Timeout.
            HttpRequestMessage Build(string model)
            {
                var messages = new JsonArray();
                // An empty system prompt sends only the user message, as in TestLlmAsync.
                if (!string.IsNullOrWhiteSpace(systemPrompt))
                    messages.Add(new JsonObject { ["role"] = "system", ["content"] = systemPrompt });
                messages.Add(new JsonObject { ["role"] = "user", ["content"] = userPrompt });

                var body = new JsonObject { ["model"] = model, ["messages"] = messages };
                // Temperature is decided per model, so a fallback model may be sent without it.
                if (config.Temperature is { } temperature
                    && ProviderPresets.GetTemperatureInfo(config.BaseUrl, config.ProviderPreset, model).CanSend)
                    body["temperature"] = temperature;

                return JsonRequest(config.BaseUrl, body.ToJsonString(PayloadJson));
            }

            var json = await SendAsync(config, Build, LlmTimeoutFor(promptChars, Infrastructure.NetworkGuard.IsLocal(config.BaseUrl)), ct, allowFallback ? ModelUse.Text : null, patient: promptChars > 6000, usage: usage).ConfigureAwait(false);
            string text = ExtractChatContent(json);
            if (string.IsNullOrWhiteSpace(text))
                throw new ApiException("Das LLM hat eine leere Antwort geliefert.", 200, Shorten(json?.ToJsonString()));
            return text;
        }

        /// <summary>
        /// LLM-Gesamt-Timeout aus der Eingabelänge (Baseline + Zeichen/100 s, 60–300 s): kurze
        /// Bearbeitungen brechen schnell wieder ab. Lokale Anbieter erhalten 120–1800 s.
        /// </summary>
        internal static TimeSpan LlmTimeoutFor(int promptCharacters, bool local) =>
            local ? TimeSpan.FromSeconds(Math.Clamp(120 + (promptCharacters / 100.0), 120, 1800)) : LlmTimeoutFor(promptCharacters);
        /// <summary>
        /// Remote: 60 s + (characters − 2000) / 100 s, within 60–300 s. Example: 2000 characters
        /// give 60 s, 12000 give 160 s, 26000 or more hit the cap.
        /// </summary>
        internal static TimeSpan LlmTimeoutFor(int promptCharacters) =>
            TimeSpan.FromSeconds(Math.Clamp(60 + ((promptCharacters - 2000) / 100.0), 60, LlmMaxTimeout.TotalSeconds));

        private static HttpRequestMessage JsonRequest(string baseUrl, string payload) => new(HttpMethod.Post, Endpoint(baseUrl, "chat/completions"))
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };

        /// <summary>
        /// Text einer Chat-Antwort. Inhaltsteile mit expliziter fremder Art (etwa "tool") bleiben
        /// draußen; liefert der Anbieter statt eines Inhalts ein Feld "refusal", wird die Ablehnung
        /// als solche gemeldet.
        /// </summary>
        internal static string ExtractChatContent(JsonNode? json)
        {
            // Only the first choice is read.
            var message = (json as JsonObject)?["choices"] is JsonArray choices && choices.Count > 0
                ? (choices[0] as JsonObject)?["message"] as JsonObject
                : null;
            var content = message?["content"];
            if (content is JsonValue value) return value.ToString();
            if (content is JsonArray parts)
            {
                var sb = new StringBuilder();
                foreach (var part in parts)
                {
                    if (part is not JsonObject obj) continue;
                    string? partType = obj["type"]?.ToString();
                    // Parts without a type count as text.
                    if (partType is not ("text" or null)) continue;
                    if (obj["text"] is JsonValue text) sb.Append(text.ToString());
                }
                return sb.ToString();
            }
            // A refusal is only looked at when content is neither a string nor an array, for
            // example null. It is raised as an error with status 200.
            string? refusal = message?["refusal"]?.ToString();
            if (!string.IsNullOrEmpty(refusal)) throw new ApiException("Das Modell hat abgelehnt: " + refusal, 200);
            return string.Empty;
        }

        /// <summary>
        /// Listet die verfügbaren Modelle des Anbieters (OpenAI-kompatibles {Base-URL}/models).
        /// Ermöglicht die Auswahl eines Modells aus einem Dropdown
        /// statt es von Hand tippen zu müssen.
        /// </summary>
        public async Task<List<string>> ListModelsAsync(ApiEndpointConfig config, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(config.BaseUrl))
                throw new ApiException("Bitte zuerst eine Base-URL eintragen.");

            // Anthropic-native auth headers are used only for the model list. The list uses the 30
            // s ShortTimeout and no fallback.
            var json = await SendAsync(config, _ => new HttpRequestMessage(HttpMethod.Get, Endpoint(config.BaseUrl, "models")), ShortTimeout, ct, nativeAnthropicAuth: true).ConfigureAwait(false);

            // OpenAI liefert {"data":[{"id":...}]}, einige Anbieter ein reines Array oder einzelne
            // Kennungen direkt – alles auf eine Liste von IDs normalisieren.
            JsonArray? array = json as JsonArray
                ?? (json as JsonObject)?["data"] as JsonArray
                ?? (json as JsonObject)?["models"] as JsonArray;

            var ids = new List<string>();
            if (array != null)
            {
                foreach (var entry in array)
                {
                    string? id = entry is JsonObject obj
                        ? (obj["id"] ?? obj["name"])?.ToString()
                        : (entry as JsonValue)?.ToString();
                    if (string.IsNullOrWhiteSpace(id)) continue;

                    // Gemini-native liefert IDs als "models/gemini-2.5-pro"; für die Checkbox-Listen
                    // normalisieren, sonst bleibt der echte Modellname hinter dem Präfix versteckt.
                    if (id.StartsWith("models/", StringComparison.Ordinal))
                        id = id.Substring("models/".Length);

                    ids.Add(id);
                }
            }
            // Sorted case-insensitively. Duplicate IDs are kept.
            ids.Sort(StringComparer.OrdinalIgnoreCase);
            return ids;
        }

        /// <summary>
        /// Prüft die STT-Verbindung mit einem ~1 s langen, programmintern erzeugten Testton.
        /// </summary>
        public async Task<ConnectionTestResult> TestSttAsync(SttConfig config, CancellationToken ct)
        {
            // A GUID name keeps parallel tests apart. The file is deleted in finally, and deletion
            // errors are ignored.
            string path = Path.Combine(Path.GetTempPath(), $"speaklord-test-{Guid.NewGuid():N}.wav");
            try
            {
                // Two tones of 0.5 s each at 440 Hz and 660 Hz. This matches the 1 s duration,
                // which sets the minimum 60 s remote timeout.
                File.WriteAllBytes(path, ChimeService.BuildWav([(440, 0.5), (660, 0.5)], 0.1));
                var chunk = new AudioChunk(path, TimeSpan.Zero, TimeSpan.FromSeconds(1), "wav");
                // Without fallback, only the configured model is tested.
                string result = await TranscribeAsync(config, chunk, null, ct, allowFallback: false).ConfigureAwait(false);
                return new ConnectionTestResult(true, 200, "Verbindung erfolgreich (HTTP 200)." +
                    (string.IsNullOrWhiteSpace(result) ? string.Empty : " Antwort auf Testton: „" + Infrastructure.TextUtil.Truncate(result, 60) + "“"));
            }
            catch (Exception ex)
            {
                return Failure(ex);
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>Prüft die LLM-Verbindung mit einer minimalen Chat-Anfrage.</summary>
        public async Task<ConnectionTestResult> TestLlmAsync(LlmConfig config, CancellationToken ct)
        {
            try
            {
                string result = await ChatAsync(config, string.Empty, "Antworte ausschließlich mit dem Wort: OK", ct, allowFallback: false).ConfigureAwait(false);
                return new ConnectionTestResult(true, 200,
                    "Verbindung erfolgreich (HTTP 200). Antwort: „" + Infrastructure.TextUtil.Truncate(result.Trim(), 60) + "“");
            }
            catch (Exception ex)
            {
                return Failure(ex);
            }
        }

        /// <summary>
        /// Any cancellation, including one raised during a retry pause, is reported as "no answer
        /// within the waiting time".
        /// </summary>
        private static ConnectionTestResult Failure(Exception ex) => ex switch
        {
            ApiException api => new ConnectionTestResult(false, api.StatusCode, api.Message),
            OperationCanceledException => new ConnectionTestResult(false, null, "Keine Antwort vom Anbieter innerhalb der Wartezeit (vermutlich überlastet)."),
            _ => new ConnectionTestResult(false, null, ex.Message),
        };

        private static void EnsureConfigured(ApiEndpointConfig config, string area)
        {
            if (string.IsNullOrWhiteSpace(config.BaseUrl))
                throw new ApiException($"{area}: Es ist keine Base-URL konfiguriert (Einstellungen → KI / API).");
            // Only absolute http/https URLs pass. The URL is redacted in the message because it
            // may contain a key.
            if (!Uri.TryCreate(config.BaseUrl.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new ApiException($"{area}: Die Base-URL „" + Infrastructure.SecretRedactor.Redact(config.BaseUrl) + "“ ist ungültig.");
            if (string.IsNullOrWhiteSpace(config.ModelName))
                throw new ApiException($"{area}: Es ist kein Modell konfiguriert (Einstellungen → KI / API).");
        }

        private void ApplyHeaders(HttpRequestMessage request, ApiEndpointConfig config, bool nativeAnthropicAuth)
        {
            string host = request.RequestUri?.Host ?? string.Empty;
            string? apiKey = config.ApiKey?.Trim();
            if (!string.IsNullOrEmpty(apiKey))
            {
                // EndsWith also matches subdomains. Outside the model list, Anthropic hosts also
                // get a Bearer header.
                if (nativeAnthropicAuth && host.EndsWith("anthropic.com", StringComparison.OrdinalIgnoreCase))
                {
                    request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
                    request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
                }
                else request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            }
            // OpenRouter-Empfehlung zur App-Zuweisung.
            if (host.EndsWith("openrouter.ai", StringComparison.OrdinalIgnoreCase))
            {
                request.Headers.TryAddWithoutValidation("HTTP-Referer", "https://speaklord.local");
                request.Headers.TryAddWithoutValidation("X-Title", "SpeakLord");
            }
            // Headers are set on each new request, never on the shared client.
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.UserAgent.ParseAdd("SpeakLord/1.0");
        }

        private async Task<AttemptResult> TryOnceAsync(ApiEndpointConfig config, Func<HttpRequestMessage> requestFactory, TimeSpan timeout, CancellationToken ct, bool nativeAnthropicAuth)
        {
            // Checked before the request is built, so a cancelled call does not even create a
            // request.
            ct.ThrowIfCancellationRequested();
            // Zeitlimit je Versuch, verknüpft mit dem Abbruch des Aufrufers.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The attempt is cancelled when either the caller's token or this per-attempt limit
            // fires. The catch filters below tell the two apart.
            timeoutCts.CancelAfter(timeout);
            try
            {
                // A new request is built for every attempt. HttpClient does not allow sending the
                // same HttpRequestMessage twice, and disposing it also disposes its content.
                using var request = requestFactory();
                ApplyHeaders(request, config, nativeAnthropicAuth);
                // Pfad der Anfrage für den 404-Hinweis.
                string? requestPath = request.RequestUri?.AbsolutePath;
                // ResponseContentRead buffers the whole body while the per-attempt token is still
                // active, so a stalled body also counts as a timeout.
                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeoutCts.Token).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
                int status = (int)response.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Success depends only on Error being null (see AttemptResult), so the
                        // Kind passed here is never evaluated.
                        return new AttemptResult(JsonNode.Parse(body), null, FailureKind.Overloaded);
                    }
                    catch (System.Text.Json.JsonException parse)
                    {
                        // Eine Webseite statt JSON (falsche Base-URL) ist kein Fehler, den ein
                        // Wiederholungsversuch beheben könnte.
                        return new AttemptResult(null, new ApiException(
                            "Die API-Antwort ist kein gültiges JSON" + DescribeNonJson(body), status, body, parse),
                            FailureKind.Rejected);
                    }
                }

                // Message layout: friendly lead + "HTTP status (reason): extracted error", then an
                // optional 404 hint and an optional audio hint.
                string message = FriendlyLead(status) + $"HTTP {status} ({response.ReasonPhrase}): {ExtractError(body)}";
                if (status == 404) message += NotFoundHint(config.BaseUrl, body, requestPath);
                string audioHint = AudioUnsupportedHint(body);
                message += audioHint;
                // Lehnt das Modell Audio ab, hilft kein Wiederholungsversuch, nur ein anderes Modell.
                var kind = audioHint.Length > 0 ? FailureKind.Rejected : Classify(status);
                return new AttemptResult(null, new ApiException(message, status, body), kind, response.Headers.RetryAfter?.Delta);
            }
            catch (OperationCanceledException canceled) when (!ct.IsCancellationRequested && !timeoutCts.IsCancellationRequested
                && canceled.InnerException is TimeoutException)
            {
                // Eigene Zeitüberschreitung des HttpClient (z. B. beim Verbindungsaufbau).
                return new AttemptResult(null, new ApiException(
                    "Netzwerkfehler: Der Anbieter ist nicht erreichbar (keine Verbindung innerhalb der Wartezeit).", null, null), FailureKind.Network);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new AttemptResult(null, new ApiException(
                    $"Zeitüberschreitung: Der Anbieter hat {timeout.TotalSeconds:0} s lang nicht geantwortet " +
                    "(vermutlich überlastet). Später erneut versuchen oder ein anderes Modell wählen."), FailureKind.Timeout);
            }
            catch (HttpRequestException httpError)
            {
                // TCP-/DNS-Fehler.
                return new AttemptResult(null, new ApiException(
                    "Netzwerkfehler: Der Anbieter ist nicht erreichbar – ist der PC mit dem Internet verbunden? " +
                    $"({httpError.InnerException?.Message ?? httpError.Message})", inner: httpError), FailureKind.Network);
            }
            catch (Infrastructure.NetworkBlockedException blocked)
            {
                // Blocked by NetworkGuard: retrying cannot help, so it counts as Rejected.
                return new AttemptResult(null, new ApiException(blocked.Message, inner: blocked), FailureKind.Rejected);
            }
        }

        /// <summary>
        /// Verständlicher Meldungsanfang zum HTTP-Status, der vor der rohen HTTP-Meldung steht.
        /// </summary>
        internal static string FriendlyLead(int status) => status switch
        {
            401 => "Der API-Key wurde abgelehnt. Prüfe ihn unter „KI / API“. ",
            403 => "Der Anbieter verweigert den Zugriff – meist fehlt dem API-Key die Berechtigung für dieses Modell. ",
            402 => "Beim Anbieter ist kein Guthaben mehr vorhanden. ",
            429 => "Zu viele Anfragen oder das Kontingent ist aufgebraucht. ",
            _ => string.Empty,
        };

        // 408 (Zeitlimit einer Zwischenstelle) und 5xx gelten als vorübergehend,
        // außer 501 und 505.
        internal static bool IsOverloadStatus(int status) =>
            status == 408 || (status >= 500 && status <= 599 && status != 501 && status != 505);

        /// <summary>
        /// 429 is checked before the overload rule. Every other status outside 408 and transient
        /// 5xx is final for that model.
        /// </summary>
        private static FailureKind Classify(int status) => status switch
        {
            429 => FailureKind.RateLimited, // Kontingent/Ratenbegrenzung
            _ when IsOverloadStatus(status) => FailureKind.Overloaded,
            _ => FailureKind.Rejected,
        };

        internal static string DescribeNonJson(string body)
        {
            // A null body counts as empty. A body starting with "<" is treated as a web page.
            string trimmed = (body ?? string.Empty).TrimStart();
            if (trimmed.Length == 0) return " (leere Antwort).";
            if (!trimmed.StartsWith('<'))
                return $" ({trimmed.Length} Zeichen Text statt Daten). Bitte Base-URL und Übertragungsmodus prüfen.";
            return " (der Server schickt eine Webseite statt Daten: " + Infrastructure.TextUtil.Truncate(trimmed.ReplaceLineEndings(" "), 120) + ").";
        }

        private static string CoolDownKey(string host, string model) => host + "|" + model;

        private void MarkCoolDown(string host, string model, bool unavailable)
        {
            // Re-marking a key overwrites it. A model marked unavailable can thus drop back to 3
            // minutes after a timeout or an overload.
            lock (_coolDowns)
                _coolDowns[CoolDownKey(host, model)] = (Clock() + (unavailable ? UnavailableCoolDown : OverloadCoolDown), unavailable);
        }

        private void ClearCoolDown(string host, string model)
        {
            lock (_coolDowns) _coolDowns.Remove(CoolDownKey(host, model));
        }

        /// <summary>Aktueller Status eines Modells: kürzlich überlastet und ob es als nicht nutzbar gilt.</summary>
        private (bool Overloaded, bool Unavailable) CoolDownState(string host, string model)
        {
            lock (_coolDowns)
            {
                // Expired entries are removed on read, so the dictionary only grows with
                // host/model pairs that are in active use.
                if (!_coolDowns.TryGetValue(CoolDownKey(host, model), out var state)) return (false, false);
                if (state.Until > Clock()) return (true, state.Unavailable);
                _coolDowns.Remove(CoolDownKey(host, model));
                return (false, false);
            }
        }

        // -- Modell-Fallback -----------------------------------------------------------------

        /// <summary>
        /// Sendet die Anfrage und hält dabei die Modellreihenfolge ein: das eingestellte Modell zuerst, dann –
        /// nur bei gesetztem <see cref="ModelUse"/>, also nicht im Verbindungstest – die Ausweichmodelle aus
        /// <see cref="ModelFallbacks"/>, soweit <see cref="FallbackPolicy"/> sie erlaubt und sie nicht als
        /// nicht nutzbar markiert sind.
        ///
        /// Ein Modell, das eben noch überlastet war, kommt im ersten Durchgang ans Ende der Reihenfolge.
        ///
        /// Modelle, die als nicht nutzbar erkannt werden, gelten für die <b>ganze Aufgabe</b>
        /// als aufgegeben; bei Überlastung folgen weitere Durchgänge mit Pausen aus
        /// <see cref="OpenAiClientService.RoundDelay"/>.
        /// </summary>
        private async Task<JsonNode?> SendAsync(ApiEndpointConfig config, Func<string, HttpRequestMessage> requestFactory, TimeSpan timeout, CancellationToken ct, ModelUse? use = null, bool patient = false, ModelUsage? usage = null, bool nativeAnthropicAuth = false)
        {
            // The object from PrepareEndpoint lives for the whole call, across every round and
            // fallback, and is disposed only when SendAsync returns or throws.
            using var lease = PrepareEndpoint == null ? null : await PrepareEndpoint(config, ct).ConfigureAwait(false);
            string primary = (config.ModelName ?? string.Empty).Trim();
            // With an invalid base URL the host is empty, and all such models share cooldown keys
            // beginning with "|".
            string host = Uri.TryCreate(config.BaseUrl?.Trim(), UriKind.Absolute, out var u) ? u.Host : string.Empty;
            // Without a ModelUse, as in the connection tests and the model list, fallbacks are off
            // regardless of FallbackPolicy.
            var mode = use is null ? FallbackMode.Off : FallbackPolicy();
            // Models marked unavailable (12 h cooldown) are dropped before Take(5), so up to five
            // usable fallbacks remain. The configured model is never filtered here and is always
            // tried.
            var fallbacks = use is null ? [] : ModelFallbacks.Chain(config, use.Value, mode)
                .Select(step => step.Model).Where(model => !CoolDownState(host, model).Unavailable).Take(5).ToList();
            bool hasFallback = fallbacks.Count > 0;

            var models = new List<string> { primary };
            models.AddRange(fallbacks);

            // Lange Aufgaben (patient) bekommen viele Durchgänge, mit Ausweichmodellen gibt es drei,
            // sonst nur einen.
            int rounds = patient ? PatientRounds : hasFallback ? 3 : 1;
            var givenUp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var triedFallbacks = new List<string>();
            ApiException? primaryError = null, lastError = null;

            for (int round = 1; round <= rounds; round++)
            {
                var order = models.Where(m => !givenUp.Contains(m)).ToList();
                if (order.Count == 0) break;

                // Im ersten Durchgang zuerst die Modelle probieren, die nicht eben überlastet waren.
                if (round == 1 && hasFallback)
                {
                    var ready = order.Where(m => !CoolDownState(host, m).Overloaded).ToList();
                    // Reordering only happens when some models are ready and some are cooling
                    // down. If all or none were recently overloaded, the configured order stays.
                    // The configured model can end up last here.
                    if (ready.Count > 0 && ready.Count < order.Count)
                    {
                        order = ready.Concat(order.Except(ready)).ToList();
                        if (!order[0].Equals(primary, StringComparison.OrdinalIgnoreCase))
                            Infrastructure.Log.Warn($"[Modell-Fallback] {primary} war eben überlastet – beginne direkt mit {order[0]}.");
                    }
                }

                for (int index = 0; index < order.Count; index++)
                {
                    string model = order[index];
                    bool isPrimary = model.Equals(primary, StringComparison.OrdinalIgnoreCase);
                    if (!isPrimary && !triedFallbacks.Contains(model)) triedFallbacks.Add(model);

                    // Only the configured model in round 1 gets several overload attempts: 2 if
                    // fallbacks exist, so the switch comes quickly, otherwise 3. Every fallback,
                    // and every model from round 2 on, gets a single attempt per round.
                    int overloadAttempts = round > 1 || !isPrimary ? 1 : hasFallback ? AttemptsBeforeFallback : MaxAttempts;
                    int overloaded = 0, rateLimited = 0, network = 0;
                    while (true)
                    {
                        var outcome = await TryOnceAsync(config, () => requestFactory(model), timeout, ct, nativeAnthropicAuth).ConfigureAwait(false);
                        if (outcome.Success)
                        {
                            ClearCoolDown(host, model);
                            usage?.Add(model);
                            if (!isPrimary)
                                Infrastructure.Log.Warn($"[Modell-Fallback] Anfrage von {model} beantwortet (eingestellt: {primary}).");
                            return outcome.Json;
                        }
                        lastError = outcome.Error;
                        if (isPrimary) primaryError = outcome.Error;

                        TimeSpan pause;
                        switch (outcome.Kind)
                        {
                            // A rejection of the configured model ends the whole call at once,
                            // without the fallback summary. A rejected fallback is blocked for 12
                            // h and skipped for the rest of this task.
                            case FailureKind.Rejected:
                                // Beim eingestellten Modell wird der Fehler gemeldet; ein Ausweichmodell
                                // wird übersprungen und vorerst gesperrt.
                                if (isPrimary) throw outcome.Error!;
                                Infrastructure.Log.Warn($"[Modell-Fallback] Ausweichmodell {model} ist nicht nutzbar und wird übersprungen: {outcome.Error!.Message}");
                                MarkCoolDown(host, model, unavailable: true);
                                givenUp.Add(model);
                                goto nextModel;

                            case FailureKind.RateLimited:
                                // The third 429 on the configured model ends the call. A fallback
                                // is then only given up for this task, without a cooldown mark.
                                // Retry-After is honoured but capped at 15 s.
                                if (++rateLimited >= MaxAttempts) { if (isPrimary) throw outcome.Error!; givenUp.Add(model); goto nextModel; }
                                pause = outcome.RetryAfter is { } wait && wait > TimeSpan.Zero ? TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds, 15)) : RetryDelay(rateLimited);
                                Infrastructure.Log.Warn($"API-Versuch {rateLimited}/{MaxAttempts} auf {model} fehlgeschlagen: {outcome.Error!.Message}");
                                if (pause > TimeSpan.Zero) await Task.Delay(pause, ct).ConfigureAwait(false);
                                continue;

                            case FailureKind.Network:
                                // Network errors are counted per model and, after 3, end the call
                                // even while a fallback is in use. Switching models does not help
                                // when the host is unreachable.
                                if (++network >= MaxAttempts) throw outcome.Error!;
                                Infrastructure.Log.Warn($"API-Versuch {network}/{MaxAttempts} fehlgeschlagen: {outcome.Error!.Message}");
                                pause = RetryDelay(network);
                                if (pause > TimeSpan.Zero) await Task.Delay(pause, ct).ConfigureAwait(false);
                                continue;

                            // A timed-out model is not retried in later rounds, because each
                            // attempt may already have waited up to the full per-attempt limit. It
                            // only gets the short 3-minute overload cooldown.
                            case FailureKind.Timeout: // Zeitüberschreitung
                                MarkCoolDown(host, model, unavailable: false);
                                givenUp.Add(model);
                                goto nextModel;

                            default: // FailureKind.Overloaded – HTTP 408 oder 5xx
                                break;
                        }

                        // Overload attempts used up: the model gets a 3-minute cooldown, but
                        // unlike a timeout it stays eligible for the next round.
                        if (++overloaded >= overloadAttempts) break;
                        pause = outcome.RetryAfter is { } w && w > TimeSpan.Zero ? TimeSpan.FromSeconds(Math.Min(w.TotalSeconds, 15)) : RetryDelay(overloaded);
                        Infrastructure.Log.Warn($"API-Versuch {overloaded}/{overloadAttempts} auf {model} fehlgeschlagen: {outcome.Error!.Message}");
                        if (pause > TimeSpan.Zero) await Task.Delay(pause, ct).ConfigureAwait(false);
                    }
                    MarkCoolDown(host, model, unavailable: false);

                // Reached after a loop break, a rejection, giving up on a 429, or a timeout. The
                // status message is only sent when another model follows in this round.
                nextModel:
                    if (index + 1 < order.Count)
                    {
                        string next = order[index + 1];
                        Infrastructure.Log.Warn($"[Modell-Fallback] {DescribeFailure(lastError)} auf {model}, wechsle zu {next}.");
                        // Failures without a status code, such as timeouts, are reported as
                        // overload. Any other non-transient status reads as "not available".
                        bool unavailable = lastError?.StatusCode is int status && !IsOverloadStatus(status);
                        StatusChanged?.Invoke((unavailable ? model + " ist nicht verfügbar" : "Anbieter überlastet") + " – weiter mit " + next + "…");
                    }
                }

                // Vor dem nächsten Durchgang eine Pause einlegen, solange noch ein Modell übrig ist.
                if (round < rounds && models.Any(m => !givenUp.Contains(m)))
                {
                    var delay = RoundDelay(round, patient);
                    Infrastructure.Log.Warn($"[Modell-Fallback] {(models.Count > 1 ? "Alle Modelle" : primary)} überlastet – " +
                        $"Durchgang {round + 1}/{rounds} in {delay.TotalSeconds:0} s.");
                    if (delay > TimeSpan.Zero)
                    {
                        StatusChanged?.Invoke($"Anbieter überlastet – neuer Versuch in {Math.Max(1, delay.TotalSeconds):0} s…");
                        await Task.Delay(delay, ct).ConfigureAwait(false);
                    }
                }
            }

            // Fehlermeldung ergänzen: welche Ausweichmodelle probiert wurden und, außer bei HTTP 429,
            // ob teurere Ausweichmodelle zurückgehalten wurden.
            var error = primaryError ?? lastError ?? new ApiException("Unbekannter API-Fehler.");
            string summary = string.Empty;
            if (triedFallbacks.Count > 0) summary += " Auch die Ausweichmodelle (" + string.Join(", ", triedFallbacks) + ") haben nicht geantwortet.";
            string? hint = null;
            // The pricier-model hint is left out for 429, because a quota or rate limit is not
            // overload.
            if (use is { } modelUse && error.StatusCode != 429
                && ModelFallbacks.HasWithheldSteps(config, modelUse, mode))
            {
                string pricierModels = string.Join(", ", ModelFallbacks.Candidates(config, modelUse)
                    .Where(step => !ModelFallbacks.IsAllowed(step, mode)).Take(3)
                    .Select(step => step.Model + " (" + step.CostLabel + ")"));
                hint = "Für diesen Versuch auch teurere Ausweichmodelle erlauben: " + pricierModels + ". Die Einstellung unter „KI / API“ bleibt unverändert.";
                summary += mode == FallbackMode.SlightlyPricier
                    ? " Unter „KI / API“ lässt sich erlauben, bei Überlastung auch auf deutlich teurere Modelle auszuweichen."
                    : " Unter „KI / API“ lässt sich erlauben, bei Überlastung auch auf teurere Modelle auszuweichen.";
            }
            // Without a summary the original exception is rethrown unchanged. Otherwise it is
            // wrapped with status, body and the hint.
            if (summary.Length == 0) throw error;
            throw new ApiException(error.Message + summary, error.StatusCode, error.ResponseBody, error) { PricierFallbackHint = hint };
        }

        /// <summary>
        /// Every failure without a status code is labelled as a timeout.
        /// </summary>
        private static string DescribeFailure(ApiException? error) =>
            error?.StatusCode is { } status ? $"HTTP {status}" : "Zeitüberschreitung";

        /// <summary>
        /// Hinweis zu einem HTTP 404: eine passendere Base-URL des Anbieters, eine fehlende
        /// /audio/transcriptions-Route oder allgemein ein nicht gefundener Endpunkt.
        /// </summary>
        internal static string NotFoundHint(string baseUrl, string body, string? requestPath = null)
        {
            // A base URL suggested by the provider presets takes precedence over the route hints.
            var suggested = ProviderPresets.SuggestBaseUrl(baseUrl);
            if (suggested != null) return " – Die Base-URL passt nicht zum Anbieter. Richtig ist: " + suggested;
            if (requestPath != null && requestPath.TrimEnd('/').EndsWith("/audio/transcriptions", StringComparison.OrdinalIgnoreCase)
                && IsMissingRoute(body))
                return " – Dieser Server bietet keine Transkription über /audio/transcriptions an. Wenn er Chat beherrscht, " +
                       "wähle den Übertragungsmodus „Multimodal via Chat“ mit einem Modell, das Audio annimmt (z. B. Gemini). " +
                       "Sonst muss der Betreiber /audio/transcriptions freischalten.";
            // For a 404 with a non-empty body, no hint is added.
            return string.IsNullOrWhiteSpace(body)
                ? " – Endpunkt nicht gefunden. Bitte die Base-URL prüfen (häufig fehlt die Versionsangabe, z. B. /v1)."
                : string.Empty;
        }

        // Eine unbekannte Route erkennt man an typischen Meldungen (cannot post, invalid url, no route …),
        // an einer leeren Antwort oder an einer Antwort, die kein JSON-Objekt ist.
        internal static bool IsMissingRoute(string? body)
        {
            // Empty, unparsable, or non-object JSON bodies all count as a missing route.
            if (string.IsNullOrWhiteSpace(body)) return true;
            if (MissingRoutePattern().IsMatch(body)) return true;
            try { return JsonNode.Parse(body) is not JsonObject; }
            catch (System.Text.Json.JsonException) { return true; }
        }

        [System.Text.RegularExpressions.GeneratedRegex(
            @"cannot (post|get)\b|invalid url|no route|route .{0,40}not found|unknown (endpoint|route|path)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
        private static partial System.Text.RegularExpressions.Regex MissingRoutePattern();

        /// <summary>
        /// Hinweis, wenn der Anbieter meldet, dass das gewählte Modell kein Audio annimmt (reines
        /// Textmodell oder Audio abgeschaltet), z. B. vLLM („at most 0 audio inputs“).
        /// </summary>
        internal static string AudioUnsupportedHint(string? body)
        {
            if (string.IsNullOrWhiteSpace(body) || !AudioUnsupportedPattern().IsMatch(body)) return string.Empty;
            return " – Dieses Modell nimmt kein Audio an (es ist ein reines Textmodell oder Audio ist auf dem Server abgeschaltet). " +
                   "Wähle für die Transkription ein Sprachmodell, z. B. eines mit „whisper“, „asr“, „audio“ oder „omni“ im Namen; " +
                   "„Modelle abrufen“ stellt passende Kandidaten nach oben.";
        }

        [System.Text.RegularExpressions.GeneratedRegex(
            @"at most 0 audio|does not support audio|audio (input )?(is )?not supported|not support(ed)? .{0,20}audio input|no audio (input|modality)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
        private static partial System.Text.RegularExpressions.Regex AudioUnsupportedPattern();

        /// <summary>
        /// Ob die Modell-ID nach einem Sprach-/Audiomodell aussieht (whisper-1, gpt-4o-transcribe,
        /// voxtral, SenseVoice, granite-speech, …); „stt“ zählt nur als abgegrenzter Namensteil.
        /// </summary>
        public static bool LooksLikeSpeechModel(string? modelId)
            => !string.IsNullOrWhiteSpace(modelId) && SpeechModelPattern().IsMatch(modelId);

        [System.Text.RegularExpressions.GeneratedRegex(
            @"whisper|asr|audio|omni|voxtral|transcri|speech|(^|[-_/.:])stt([-_/.:]|$)|parakeet|canary|sensevoice|paraformer|ultravox|moonshine|wav2vec|seamless",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
        private static partial System.Text.RegularExpressions.Regex SpeechModelPattern();

        /// <summary>Lesbare Fehlermeldung aus dem Antworttext, Geheimnisse geschwärzt.</summary>
        internal static string ExtractError(string? body) => Infrastructure.SecretRedactor.Redact(ExtractErrorRaw(body));

        private static string ExtractErrorRaw(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return "(leere Antwort)";
            try
            {
                var node = JsonNode.Parse(body);
                // An array response is reduced to its first element.
                if (node is JsonArray array && array.Count > 0) node = array[0]; // z. B. Google AI Studio
                if (node is JsonObject obj)
                {
                    var error = obj["error"];
                    // Checked in order: error.message, error.msg, error.type; a plain string
                    // "error"; then the top-level "message" or "detail".
                    string? message = error is JsonObject errorObj
                        ? (errorObj["message"] ?? errorObj["msg"] ?? errorObj["type"])?.ToString()
                        : (error as JsonValue)?.ToString();
                    message ??= (obj["message"] ?? obj["detail"])?.ToString();
                    if (!string.IsNullOrWhiteSpace(message)) return Shorten(message);
                    // JSON geparst, aber kein klarer Fehler herauszulesen: gekürzt ausgeben.
                    return Shorten(body);
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Eine HTML-Antwort: statt des Markups den sichtbaren Text ausgeben.
                if (HtmlText(body) is { Length: > 0 } html) return Shorten(html);
            }
            return Shorten(body);
        }

        /// <summary>Sichtbarer Text einer Webseitenantwort: head, script und style weg, Tags weg, Leerraum
        /// zusammengefasst (null, wenn die Antwort nicht mit "&lt;" beginnt).</summary>
        internal static string? HtmlText(string body)
        {
            if (!body.TrimStart().StartsWith('<')) return null;
            // Hidden parts go first, so script and style text never shows up once the tags are
            // stripped.
            string text = HtmlHiddenPartsPattern().Replace(body, " ");
            text = HtmlTagPattern().Replace(text, " ");
            return System.Text.RegularExpressions.Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim();
        }

        [System.Text.RegularExpressions.GeneratedRegex(
            @"<(head|script|style)\b[^>]*>.*?</\1\s*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
        private static partial System.Text.RegularExpressions.Regex HtmlHiddenPartsPattern();

        [System.Text.RegularExpressions.GeneratedRegex(
            @"<[^>]*>",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
        private static partial System.Text.RegularExpressions.Regex HtmlTagPattern();

        private static string Shorten(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            text = text.ReplaceLineEndings(" ").Trim();
            // Capped at 400 characters plus "…".
            return text.Length <= 400 ? text : text[..400] + "…";
        }

        /// <summary>
        /// Obergrenze des STT-Zeitlimits je Versuch (mindestens 60 s, 45 s + 0,5 s pro Audio-Sekunde,
        /// gedeckelt bei 10 Min.).
        /// </summary>
        private static readonly TimeSpan SttMaxTimeout = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan LlmMaxTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Used for the model list.
        /// </summary>
        private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(30);

        // Nicht-ASCII-Zeichen nicht als \uXXXX-Escapes ausgeben.
        private static readonly JsonSerializerOptions PayloadJson = new()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>Liest eine Zahl aus einem JSON-Knoten; null, wenn es keine ist.</summary>
        internal static double? ReadNumber(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

        private sealed record AttemptResult(JsonNode? Json, ApiException? Error, FailureKind Kind, TimeSpan? RetryAfter = null)
        {
            /// <summary>
            /// An attempt counts as successful exactly when it carries no error, even if the parsed
            /// JSON is null.
            /// </summary>
            public bool Success => Error is null;
        }

        private enum FailureKind
        {
            Overloaded,  // 408 oder 5xx
            RateLimited, // 429
            Timeout,     // Zeitüberschreitung
            Network,     // keine Verbindung
            /// <summary>
            /// Final for this model: the configured model throws, and a fallback is blocked for 12
            /// h.
            /// </summary>
            Rejected,    // Anfrage abgelehnt oder Antwort unbrauchbar; hilft nur ein anderes Modell
        }
    }
}
