using System.Linq;
using SpeakLord.Infrastructure;

namespace SpeakLord.Speakers;

/// <summary>
/// Sprecher-Analyse über das komplette Quellaudio: die Diarization findet heraus, <em>wer wann</em>
/// spricht, der Stimmabdruck-Rechner verwandelt die Redeabschnitte in Stimmabdrücke. Redeabschnitte
/// eines Sprechers, in denen mehrere Stimmen stecken, werden anhand der Stimmabdrücke aufgetrennt,
/// Sprecher mit derselben Stimme werden zusammengelegt. Danach bekommt jeder Sprecher seinen
/// Stimmabdruck und eine Hörprobe.
/// </summary>
public sealed class SpeakerAnalyzer
{
    const float ActivityThreshold = 0.5f;
    const int FramesPerSecond = 100;

    /// <summary>Abschnitte derselben Stimme, die weniger als diese Pause trennt, bilden denselben Block.</summary>
    const double MaxGapSeconds = 0.3;

    /// <summary>Splitter, die kürzer sind, werden verworfen.</summary>
    const double MinSegmentSeconds = 0.2;

    /// <summary>Sprechzeit, die ein Sprecher mindestens haben muss — Sprecher mit weniger werden verworfen.</summary>
    const double MinSpeakerSeconds = 1d;

    /// <summary>Sprechzeit, aus der je Sprecher der Stimmabdruck gerechnet wird, höchstens.</summary>
    const double MaxEmbeddingSeconds = 45d;

    /// <summary>Höchstlänge eines Ausschnitts für den Stimmabdruck; längere werden gekürzt.</summary>
    const double MaxEmbeddingPieceSeconds = 10d;

    /// <summary>Länge der Hörprobe, die der Schnitt zeigt.</summary>
    const double MaxClipSeconds = 6d;

    /// <summary>Ähnlichkeit, ab der zwei Stimmblöcke als dieselbe Stimme gelten.</summary>
    internal const float SameVoiceThreshold = 0.5f;

    /// <summary>Länge des freien Stücks eines Redeabschnitts, ab der sein Stimmabdruck als Anker für die Auftrennung dient.</summary>
    const double MinAnchorSeconds = 1.2;

    /// <summary>Sprechzeit, die eine abgetrennte Stimme mindestens haben muss — oder MinVoiceFraction der gesamten Sprechzeit, wenn das mehr ist.</summary>
    internal const double MinVoiceSeconds = 3d;

    /// <summary>Anteil der gesamten Sprechzeit, den eine abgetrennte Stimme mindestens haben muss.</summary>
    internal const double MinVoiceFraction = 0.005;

    /// <summary>Höchstzahl der Anker-Stimmabdrücke je Sprecher.</summary>
    internal const int MaxAnchorsPerSpeaker = 300;

    /// <summary>Ähnlichkeit, ab der zwei Sprecher als dieselbe Stimme gelten und zusammengelegt werden.</summary>
    internal const float MergeSpeakersThreshold = 0.7f;

    /// <exception cref="OperationCanceledException"><paramref name="ct"/> wurde ausgelöst.</exception>
    public SpeakerAnalysis Analyze(string wavPath, Action<double>? progress = null,
        CancellationToken ct = default)
    {
        using var audio = new WavSampleReader(wavPath);
        float[] probabilities;
        int frames;
        using (var diarizer = new NemotronDiarizer(SpeakerModels.DiarizationModelPath,
            SpeakerModels.Threads))
            probabilities = diarizer.Diarize(audio, out frames, p => progress?.Invoke(p * 0.9), ct);
        var segments = BuildSegments(probabilities, frames);
        var totalSeconds = audio.Duration.TotalSeconds;
        // This count is taken before splitting and merging, and only the log uses it.
        var diarized = segments.Select(s => s.Speaker).Distinct().Count();

        var speakers = new List<DetectedSpeaker>();
        using (var embedder = new SpeakerEmbedder(SpeakerModels.EmbeddingModelPath,
            SpeakerModels.Threads))
        {
            // Sprecher, in deren Redeabschnitten mehrere Stimmen stecken, werden aufgetrennt
            segments = SplitMergedVoices(segments, audio, embedder, ct);
            // Sprecher mit derselben Stimme werden zusammengelegt; die Stimmabdrücke der
            // unveränderten Sprecher werden weiterverwendet
            segments = MergeSameVoices(segments, audio, embedder, ct, out var embeddings);
            foreach (var speaker in segments.Select(s => s.Speaker).Distinct().OrderBy(i => i))
            {
                ct.ThrowIfCancellationRequested();
                var own = segments.Where(s => s.Speaker == speaker).ToList();
                // Exclusive parts are computed against the final, split and merged segments.
                var clean = ExclusiveIntervals(own, segments.Where(s => s.Speaker != speaker));
                speakers.Add(new DetectedSpeaker
                {
                    Index = speaker,
                    SpeechSeconds = own.Sum(s => s.Duration),
                    Embedding = embeddings.TryGetValue(speaker, out var stored)
                        ? stored
                        : ComputeEmbedding(embedder, audio, clean),
                    Clip = ChooseClip(clean, own)
                });
            }
        }
        progress?.Invoke(1);
        Log.Info($"Sprecher-Analyse: {speakers.Count} Sprecher in {totalSeconds:0} s Audio, " +
            $"{segments.Count} Redeabschnitte" + (speakers.Count == diarized ? "." :
            $" (Diarization: {diarized}, nach Stimmabdruck {(speakers.Count > diarized ? "aufgeteilt" : "zusammengeführt")})."));
        return new SpeakerAnalysis(segments, speakers, totalSeconds);
    }

    /// <summary>Sprechzeit, die eine abgetrennte Stimme mindestens haben muss: MinVoiceSeconds oder
    /// MinVoiceFraction der gesamten Sprechzeit, je nachdem, was mehr ist.</summary>
    internal static double MinSplitSeconds(double totalSpeechSeconds)
        => Math.Max(MinVoiceSeconds, totalSpeechSeconds * MinVoiceFraction);

    /// <summary>
    /// Von den <paramref name="candidates"/> die <paramref name="limit"/> längsten behalten; bei
    /// gleicher Sprechzeit die früheren. Das Ergebnis steht wieder in der ursprünglichen Reihenfolge.
    /// </summary>
    internal static List<int> LimitAnchors(IReadOnlyList<int> candidates,
        IReadOnlyList<SpeakerSegment> own, int limit)
    {
        if (candidates.Count <= limit) return candidates.ToList();
        // Example: with 400 candidates and a limit of 300, the 300 longest are kept, earlier ones
        // winning ties. They are then put back in ascending order.
        return candidates.OrderByDescending(i => own[i].Duration).ThenBy(i => i).Take(limit)
            .OrderBy(i => i).ToList();
    }

    /// <summary>
    /// Trennt Sprecher auf, deren Redeabschnitte mehreren Stimmen gehören: je Sprecher werden die
    /// Stimmabdrücke der Redeabschnitte mit genügend freiem Stück gruppiert; ergeben sich mehrere
    /// Stimmen, bekommen die weiteren einen neuen Sprecher-Index, und die übrigen Redeabschnitte
    /// gehen zur ähnlichsten Stimme. Findet sich keine zweite Stimme, bleibt der Sprecher unverändert.
    /// </summary>
    static List<SpeakerSegment> SplitMergedVoices(List<SpeakerSegment> segments, WavSampleReader audio,
        SpeakerEmbedder embedder, CancellationToken ct)
    {
        if (segments.Count < 2) return segments;
        // Example: 1000 s of total speech gives max(3, 5) = 5 s. 200 s gives 3 s.
        var minSplitSeconds = MinSplitSeconds(segments.Sum(s => s.Duration));
        var result = new List<SpeakerSegment>(segments.Count);
        // New indices start above the highest existing one, so they never collide with a speaker's
        // index.
        int nextIndex = segments.Max(s => s.Speaker) + 1;
        foreach (var group in segments.GroupBy(s => s.Speaker).OrderBy(g => g.Key))
        {
            ct.ThrowIfCancellationRequested();
            var own = group.OrderBy(s => s.Start).ToList();
            // je Redeabschnitt das längste Stück, in dem kein anderer Sprecher spricht:
            // Beginn und Länge, gedeckelt auf MaxEmbeddingPieceSeconds
            var pieces = own.Select(segment =>
            {
                // Exclusivity is measured against the other speakers' segments as they were before
                // any split.
                var exclusive = ExclusiveIntervals(new[] { segment },
                    segments.Where(s => s.Speaker != segment.Speaker));
                if (exclusive.Count == 0) return null;
                var longest = exclusive.OrderByDescending(c => c.End - c.Start).First();
                // The length is capped at MaxEmbeddingPieceSeconds. The anchor filter and EmbedPiece
                // compare it against their minimum seconds.
                return ((double Start, double Length)?)(longest.Start, Math.Min(longest.End - longest.Start, MaxEmbeddingPieceSeconds));
            }).ToList();
            var anchorCandidates = Enumerable.Range(0, own.Count)
                .Where(i => pieces[i] is { } c && c.Length >= MinAnchorSeconds).ToList();
            var anchors = new List<(int Index, float[] Embedding, double Seconds)>();
            foreach (var index in LimitAnchors(anchorCandidates, own, MaxAnchorsPerSpeaker))
            {
                ct.ThrowIfCancellationRequested();
                var embedding = EmbedPiece(pieces[index], MinAnchorSeconds);
                if (embedding != null) anchors.Add((index, embedding, own[index].Duration));
            }
            var cluster = anchors.Count < 2 ? null : ClusterVoices(
                anchors.Select(a => a.Embedding).ToList(), anchors.Select(a => a.Seconds).ToList(),
                SameVoiceThreshold, minSplitSeconds, ct);
            int groups = cluster != null ? cluster.Max() + 1 : 1;
            if (cluster == null || groups < 2)
            {
                result.AddRange(own); continue;
            }
            // Mittelpunkt jeder Stimme, gewichtet mit der Sprechzeit ihrer Anker
            var center = new float[groups][];
            for (int g = 0; g < groups; g++)
            {
                var sum = new float[SpeakerEmbedder.Dimension];
                for (int i = 0; i < anchors.Count; i++)
                    if (cluster[i] == g)
                        for (int d = 0; d < sum.Length; d++) sum[d] += (float)(anchors[i].Embedding[d] * anchors[i].Seconds);
                center[g] = SpeakerEmbedder.Normalize(sum);
            }
            var assigned = new int[own.Count];
            Array.Fill(assigned, -1);
            for (int i = 0; i < anchors.Count; i++) assigned[anchors[i].Index] = cluster[i];
            // die übrigen Redeabschnitte gehen zur ähnlichsten Stimme; ohne eigenen Stimmabdruck
            // zur Stimme des zeitlich nächsten Ankers
            for (int piece = 0; piece < own.Count; piece++)
            {
                if (assigned[piece] >= 0) continue;
                ct.ThrowIfCancellationRequested();
                // Segments that are not anchors are embedded with the embedder's lower minimum.
                // This covers segments cut by LimitAnchors or whose anchor embedding came back
                // null.
                var embedding = EmbedPiece(pieces[piece], SpeakerEmbedder.MinimumDuration.TotalSeconds);
                if (embedding != null)
                    assigned[piece] = Enumerable.Range(0, groups)
                        .OrderByDescending(g => SpeakerEmbedder.Similarity(embedding, center[g])).First();
                else
                {
                    // This point is only reached when clustering ran, so anchors has at least two
                    // entries and the nearest anchor already has a group.
                    var nearest = anchors.OrderBy(a =>
                        Math.Abs(own[a.Index].Start - own[piece].Start)).First();
                    assigned[piece] = assigned[nearest.Index];
                }
            }
            // jede Stimme bekommt einen Sprecher-Index; die erste behält den bisherigen
            var target = new int[groups];
            target[0] = group.Key;
            for (int g = 1; g < groups; g++) target[g] = nextIndex++;
            for (int i = 0; i < own.Count; i++) result.Add(own[i] with { Speaker = target[assigned[i]] });
        }
        // Same order as BuildSegments: by start, then by speaker.
        return result.OrderBy(s => s.Start).ThenBy(s => s.Speaker).ToList();

        float[]? EmbedPiece((double Start, double Length)? piece, double minSeconds)
        {
            if (piece is not { } p || p.Length < minSeconds) return null;
            // Times are turned into sample positions at 16000 samples per second.
            return embedder.Compute(audio.Read((long)(p.Start * LogMelFrontend.SampleRate), (int)(p.Length * LogMelFrontend.SampleRate)));
        }
    }

    /// <summary>
    /// Legt Sprecher zusammen, deren Stimmabdrücke als dieselbe Stimme gelten; der zusammengelegte
    /// Sprecher bekommt den kleinsten Index. <paramref name="embeddings"/> enthält die Stimmabdrücke
    /// der Sprecher, die nicht zusammengelegt wurden.
    /// </summary>
    static List<SpeakerSegment> MergeSameVoices(List<SpeakerSegment> segments, WavSampleReader audio,
        SpeakerEmbedder embedder, CancellationToken ct, out Dictionary<int, float[]> embeddings)
    {
        var known = new Dictionary<int, float[]?>();
        // embeddings and known are the same dictionary, so the removals below show up in the out
        // parameter. A null entry means no embedding could be computed, and Analyze uses that null
        // as is.
        embeddings = known;
        var speakers = segments.Select(s => s.Speaker).Distinct().OrderBy(i => i).ToList();
        foreach (var speaker in speakers)
        {
            ct.ThrowIfCancellationRequested();
            var own = segments.Where(s => s.Speaker == speaker).ToList();
            // wie Analyze: der Abdruck rechnet nur die Stellen, an denen kein anderer Sprecher spricht
            known[speaker] = ComputeEmbedding(embedder, audio,
                ExclusiveIntervals(own, segments.Where(s => s.Speaker != speaker)));
        }
        // nur Sprecher mit Stimmabdruck kommen für die Zusammenlegung in Frage
        var withEmbedding = speakers.Where(i => known[i] != null).ToList();
        if (withEmbedding.Count < 2) return segments;
        var labels = ClusterVoices(withEmbedding.Select(i => known[i]!).ToList(),
            withEmbedding.Select(i => segments.Where(s => s.Speaker == i).Sum(s => s.Duration)).ToList(),
            MergeSpeakersThreshold, 0d, ct);
        var target = new Dictionary<int, int>();
        foreach (var group in withEmbedding.Select((index, position) => (index, label: labels[position]))
            .GroupBy(x => x.label))
        {
            var members = group.Select(x => x.index).ToList();
            if (members.Count < 2) continue;
            foreach (var index in members)
            {
                // The merged speaker takes the smallest index. Its stored embedding is dropped so
                // Analyze recomputes it from the combined segments.
                target[index] = members.Min();
                known.Remove(index);
            }
        }
        if (target.Count == 0) return segments;
        return segments.Select(s => target.TryGetValue(s.Speaker, out var keep) ? s with { Speaker = keep } : s)
            .OrderBy(s => s.Start).ThenBy(s => s.Speaker).ToList();
    }

    /// <summary>
    /// Gruppiert die Stimmabdrücke agglomerativ: die beiden ähnlichsten Gruppen werden so lange
    /// zusammengelegt, bis keine zwei mehr den <paramref name="threshold"/> erreichen. Gruppen mit
    /// weniger als <paramref name="minSeconds"/> Sprechzeit gehen in die ähnlichste größere Gruppe;
    /// bleiben weniger als zwei größere, gehören alle zu einer Gruppe.
    /// </summary>
    internal static int[] ClusterVoices(IReadOnlyList<float[]> embeddings, IReadOnlyList<double> seconds,
        float threshold, double minSeconds, CancellationToken ct = default)
    {
        var count = embeddings.Count;
        var result = new int[count];
        // With fewer than two embeddings, everything is group 0.
        if (count < 2) return result;
        var dim = embeddings[0].Length;
        var groups = new List<(double[] Sum, double Seconds, List<int> Members)>(count);
        for (int i = 0; i < count; i++)
        {
            // The weight is floored at 0.1 so a zero-length entry still has a direction. The
            // unfloored seconds go into Seconds for the minSeconds check.
            var s = Math.Max(seconds[i], 0.1);
            var vector = new double[dim];
            for (int d = 0; d < dim; d++) vector[d] = embeddings[i][d] * s;
            groups.Add((vector, seconds[i], new List<int> { i }));
        }
        // die Ähnlichkeiten aller Paare werden einmal gerechnet; nach jeder Zusammenlegung wird nur
        // die Zeile der vergrößerten Gruppe neu gerechnet
        var representatives = Enumerable.Range(0, count).ToList();
        var squaredNorms = new double[count];
        for (int i = 0; i < count; i++) squaredNorms[i] = SquaredNorm(groups[i].Sum);
        var similarity = new double[count, count];
        for (int i = 0; i < count; i++)
            for (int j = i + 1; j < count; j++) similarity[j, i] = similarity[i, j] = Cosine(groups[i].Sum, squaredNorms[i], groups[j].Sum, squaredNorms[j]);
        while (groups.Count > 1)
        {
            ct.ThrowIfCancellationRequested();
            double best = double.NegativeInfinity;
            int bi = -1, bj = -1;
            for (int i = 0; i < groups.Count; i++)
                for (int j = i + 1; j < groups.Count; j++)
                {
                    // The similarity matrix is indexed by each group's representative, its
                    // original first index kept in representatives, not by its current list position.
                    var score = similarity[representatives[i], representatives[j]];
                    if (score > best) { best = score; bi = i; bj = j; }
                }
            if (best < threshold) break;
            // Vectors are sums weighted by seconds. Cosine ignores scale, so the merged sum acts
            // as a speech-time-weighted mean direction.
            groups[bi] = (groups[bi].Sum.Zip(groups[bj].Sum, (a, b) => a + b).ToArray(),
                groups[bi].Seconds + groups[bj].Seconds,
                groups[bi].Members.Concat(groups[bj].Members).ToList());
            groups.RemoveAt(bj);
            // Removing at bj keeps representatives aligned with groups. Because bj > bi, the index bi
            // still points at the grown group.
            representatives.RemoveAt(bj);
            var merged = representatives[bi];
            squaredNorms[merged] = SquaredNorm(groups[bi].Sum);
            for (int i = 0; i < groups.Count; i++)
                if (i != bi)
                {
                    var other = representatives[i];
                    similarity[merged, other] = similarity[other, merged] = Cosine(groups[bi].Sum, squaredNorms[merged], groups[i].Sum, squaredNorms[other]);
                }
        }
        // Groups under minSeconds join the most similar viable group. If fewer than two groups are
        // viable, the all-zero result puts everything in one group. When MergeSameVoices passes 0,
        // every group is viable.
        var viable = groups.Where(g => g.Seconds >= minSeconds).ToList();
        if (viable.Count >= 2)
            foreach (var outlier in groups.Where(g => g.Seconds < minSeconds))
                viable.OrderByDescending(v => Cosine(v.Sum, outlier.Sum)).First().Members.AddRange(outlier.Members);
        else return result;
        // die Gruppen werden nach ihrem ersten Stimmabdruck nummeriert, damit die Reihenfolge
        // reproduzierbar bleibt
        var numbered = viable.OrderBy(v => v.Members.Min()).ToList();
        for (int c = 0; c < numbered.Count; c++)
            foreach (var member in numbered[c].Members) result[member] = c;
        return result;
    }

    /// <summary>Kosinus-Ähnlichkeit zweier Vektoren; 0, wenn einer davon leer ist.</summary>
    internal static double Cosine(double[] a, double[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (int d = 0; d < a.Length; d++) { dot += a[d] * b[d]; na += a[d] * a[d]; nb += b[d] * b[d]; }
        // A zero vector gives similarity 0 instead of dividing by zero.
        return na <= 0 || nb <= 0 ? 0 : dot / Math.Sqrt(na * nb);
    }

    /// <summary>Quadratsumme der Komponenten.</summary>
    internal static double SquaredNorm(double[] a)
    {
        double s = 0;
        for (int d = 0; d < a.Length; d++) s += a[d] * a[d];
        return s;
    }

    /// <summary>Kosinus-Ähnlichkeit mit vorab gerechneten Quadratsummen.</summary>
    internal static double Cosine(double[] a, double na, double[] b, double nb)
    {
        double dot = 0;
        for (int d = 0; d < a.Length; d++) dot += a[d] * b[d];
        return na <= 0 || nb <= 0 ? 0 : dot / Math.Sqrt(na * nb);
    }

    /// <summary>
    /// Wandelt die Wahrscheinlichkeiten in durchgehende Redeabschnitte je Sprecher: Abschnitte,
    /// die dieselbe Stimme nur durch eine kurze Pause trennt, bilden einen Block, Splitter und
    /// Sprecher mit zu wenig Sprechzeit bleiben außen vor.
    /// </summary>
    internal static List<SpeakerSegment> BuildSegments(float[] probabilities, int frames)
    {
        const int speakerSlots = NemotronDiarizer.MaxSpeakers;
        // At 100 frames per second, gaps of up to 30 silent frames are bridged, and runs shorter
        // than 20 frames are dropped.
        int maxGapFrames = (int)Math.Round(MaxGapSeconds * FramesPerSecond);
        int minFrames = Math.Max(1, (int)Math.Round(MinSegmentSeconds * FramesPerSecond));
        var result = new List<SpeakerSegment>();
        for (int speaker = 0; speaker < speakerSlots; speaker++)
        {
            var open = new List<SpeakerSegment>();
            int start = -1, end = -1;
            // Running one step past the last frame closes a run that is still open at the end.
            for (int f = 0; f <= frames; f++)
            {
                // Probabilities are laid out frame by frame with 8 speaker slots per frame.
                bool speaking = f < frames && probabilities[f * speakerSlots + speaker] > ActivityThreshold;
                if (speaking)
                {
                    if (start < 0) start = f;
                    end = f;
                }
                else if (start >= 0 && (f - end > maxGapFrames || f == frames))
                {
                    // end is inclusive, so the run covers end + 1 - start frames. The segment's
                    // end time is exclusive.
                    if (end + 1 - start >= minFrames)
                        open.Add(new SpeakerSegment(speaker, start / (double)FramesPerSecond,
                            (end + 1) / (double)FramesPerSecond));
                    start = -1;
                }
            }
            // The 1 s minimum counts only the segments that survived the splinter filter.
            if (open.Sum(s => s.Duration) >= MinSpeakerSeconds) result.AddRange(open);
        }
        return result.OrderBy(s => s.Start).ThenBy(s => s.Speaker).ToList();
    }

    /// <summary>
    /// Teile der <paramref name="own"/>-Abschnitte, die keiner der übrigen Sprecher belegt — dort
    /// allein ist die Stimme unverfälscht zu hören.
    /// </summary>
    internal static List<(double Start, double End)> ExclusiveIntervals(
        IEnumerable<SpeakerSegment> own, IEnumerable<SpeakerSegment> others)
    {
        // The sweep relies on foreign being sorted by start. That ordering is what makes the break
        // on o.Start >= segment.End valid.
        var foreign = others.OrderBy(o => o.Start).ToList();
        var result = new List<(double, double)>();
        foreach (var segment in own)
        {
            double pos = segment.Start;
            foreach (var o in foreign)
            {
                if (o.End <= pos) continue;
                if (o.Start >= segment.End) break;
                if (o.Start > pos) result.Add((pos, Math.Min(o.Start, segment.End)));
                // Taking the maximum handles foreign segments that overlap each other.
                pos = Math.Max(pos, o.End);
                if (pos >= segment.End) break;
            }
            if (pos < segment.End) result.Add((pos, segment.End));
        }
        return result;
    }

    /// <summary>
    /// Pieces of at least 1 s are preferred. If there are none, pieces reaching the embedder's
    /// minimum are used instead. Longest pieces are used first, each capped at 10 s.
    /// </summary>
    static float[]? ComputeEmbedding(SpeakerEmbedder embedder, WavSampleReader audio,
        List<(double Start, double End)> clean)
    {
        var intervals = clean.Where(p => p.End - p.Start >= 1d).ToList();
        if (intervals.Count == 0)
            intervals = clean.Where(p => p.End - p.Start >= SpeakerEmbedder.MinimumDuration.TotalSeconds).ToList();
        if (intervals.Count == 0) return null;
        var sum = new double[SpeakerEmbedder.Dimension];
        double total = 0;
        foreach (var (start, end) in intervals.OrderByDescending(p => p.End - p.Start))
        {
            // The limit is checked before a piece is added, so the total can exceed 45 s by up to
            // one piece. Example: 40 s plus 10 s gives 50 s.
            if (total >= MaxEmbeddingSeconds) break;
            var length = Math.Min(end - start, MaxEmbeddingPieceSeconds);
            // Times are turned into sample positions at 16000 samples per second.
            var audioChunk = audio.Read((long)(start * LogMelFrontend.SampleRate), (int)(length * LogMelFrontend.SampleRate));
            // Pieces the embedder rejects do not count toward total.
            if (embedder.Compute(audioChunk) is not { } embedding) continue;
            for (int d = 0; d < sum.Length; d++) sum[d] += embedding[d] * length;
            total += length;
        }
        // If every piece was rejected, total stays 0 and there is no embedding.
        return total <= 0 ? null : SpeakerEmbedder.Normalize(sum.Select(v => (float)v).ToArray());
    }

    /// <summary>
    /// Die Hörprobe: das längste exklusive Stück, gedeckelt auf MaxClipSeconds. Spricht der
    /// Sprecher nie allein, dient sein längster eigener Abschnitt als Ersatz.
    /// </summary>
    static (double Start, double End)? ChooseClip(List<(double Start, double End)> clean,
        List<SpeakerSegment> own)
    {
        var source = clean.Count > 0 ? clean : own.Select(s => (s.Start, s.End)).ToList();
        if (source.Count == 0) return null;
        // Ranking by the capped length makes every piece of 6 s or more tie. The first one in list
        // order then wins.
        var longest = source.OrderByDescending(c => Math.Min(c.End - c.Start, MaxClipSeconds)).First();
        return (longest.Start, Math.Min(longest.End, longest.Start + MaxClipSeconds));
    }
}
