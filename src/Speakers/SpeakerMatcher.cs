using System.Collections.Generic;
using System.Linq;

namespace SpeakLord.Speakers;

/// <summary>
/// Ordnet die Sprecher einer Unterhaltung den bekannten Sprechern zu — jedem Sprecher der Unterhaltung höchstens
/// ein bekannter, jedem bekannten höchstens einer, nach absteigender Ähnlichkeit. Ein einfacher Treffer je Sprecher kippt
/// bei Störgeräusch und ähnlichen Stimmen zu leicht.
/// </summary>
public static class SpeakerMatcher
{
    /// <summary>
    /// The result holds, per session voice, the matched profile index or -1. Null fingerprints
    /// always stay at -1.
    /// </summary>
    public static int[] Assign(IReadOnlyList<float[]?> sessionEmbeddings,
        IReadOnlyList<float[]> profileEmbeddings, float threshold)
    {
        var result = Enumerable.Repeat(-1, sessionEmbeddings.Count).ToArray();
        var pairs = new List<(float Score, int Session, int Profile)>();
        for (var i = 0; i < sessionEmbeddings.Count; i++)
        {
            var vector = sessionEmbeddings[i];
            if (vector is null) continue;
            for (var j = 0; j < profileEmbeddings.Count; j++)
            {
                var score = SpeakerEmbedder.Similarity(vector, profileEmbeddings[j]);
                // The threshold is inclusive, and pairs below it are never considered.
                if (score >= threshold) pairs.Add((score, i, j));
            }
        }
        var used = new HashSet<int>();
        // Pairs are handled greedily from highest score. The stable sort breaks ties by lower
        // session index, then lower profile index.
        foreach (var pair in pairs.OrderByDescending(x => x.Score))
        {
            // Short-circuiting means a profile is marked used only when it is actually assigned to
            // this session voice.
            if (result[pair.Session] >= 0 || !used.Add(pair.Profile)) continue;
            result[pair.Session] = pair.Profile;
        }
        return result;
    }
}
