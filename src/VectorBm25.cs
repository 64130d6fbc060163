/*
 * BM25 helpers: inverse document frequency and the saturated, length-normalised score of one term.
 */
using BelvoNia.Model;

namespace BelvoNia;

/// <summary>Shared BM25 scoring helpers for sparse query overlays and segment search.</summary>
internal static class VectorBm25
{
    internal static float Idf(int documentCount, int documentFrequency)
    {
        // Returns 0 for empty collections and for terms that appear in no document. For example, n
        // = 10 and df = 2 give ln(1 + 8.5/2.5) ≈ 1.48.
        if (documentCount < 1 || documentFrequency < 1)
            return 0f;
        var n = (double)documentCount;
        var df = (double)documentFrequency;
        return (float)Math.Log(1.0 + (n - df + 0.5) / (df + 0.5));
    }

    internal static float TermScore(
        float idf,
        float termFrequency,
        float documentLength,
        double averageDocumentLength,
        VectorBm25Parameters parameters)
    {
        if (termFrequency <= 0f || idf <= 0f)
            return 0f;
        var tf = (double)termFrequency;
        var len = Math.Max(1.0, documentLength);
        // The length is floored at 1. With no average available, the document's own length is
        // used, which makes the length ratio 1.
        var avg = averageDocumentLength > 0.0 ? averageDocumentLength : len;
        var k1 = parameters.K1;
        var b = parameters.B;
        var denom = tf + k1 * (1.0 - b + b * (len / avg));
        return (float)(idf * (tf * (k1 + 1.0) / denom));
    }
}
