/*
 * Ranks sparse documents against a sparse query with BM25 and returns the best k as hits. TryScore
 * checks k, then takes corpus size and average document length from the caller or derives them
 * from the documents. It counts each query term's document frequency once and scores every
 * document by summing per-term contributions from VectorBm25.Idf and VectorBm25.TermScore.
 * Documents that do not score above zero are dropped, and the rest are sorted and cut to k.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using BelvoNia.Model;
using Robotico.Result;
using Result = Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// Default BM25 scorer for hybrid sparse candidate generation (Qdrant-style
/// fixed <c>k1</c>/<c>b</c> knobs). Swappable via <see cref="ISparseScorerPort"/> mediator.
/// </summary>
public sealed class VectorBm25SparseScorer : ISparseScorerPort
{
    public Result<ImmutableArray<VectorSparseHit>> TryScore(
        SparseVector query,
        IReadOnlyList<SparseDocument> documents,
        int k,
        VectorBm25Parameters? parameters = null,
        int? corpusDocumentCount = null,
        double? averageDocumentLength = null)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(documents);

        // A bad k comes back as an error result, while null query or documents throw before this
        // check.
        if (k < 1)
        {
            return Result.Result.Error<ImmutableArray<VectorSparseHit>>(
                VectorErrors.Argument("k must be ≥ 1. Hint: pass the desired neighbor count."));
        }

        var knobs = parameters ?? VectorBm25Parameters.Default;
        // This early return runs before averaging, so the division by documents.Count below never
        // sees zero.
        if (query.IsEmpty || documents.Count == 0)
        {
            return Result.Result.Success(ImmutableArray<VectorSparseHit>.Empty);
        }

        // A caller-supplied count is used only when positive; null, zero or negative falls back to
        // the number of documents passed.
        var corpus = corpusDocumentCount is > 0 ? corpusDocumentCount.Value : documents.Count;
        double avgLen;
        if (averageDocumentLength is > 0)
        {
            avgLen = averageDocumentLength.Value;
        }
        else
        {
            var sum = 0d;
            foreach (var document in documents)
            {
                // Each length is floored at 1, matching the normalizer in ScoreDocument; weight
                // sums 0.3, 4 and 6 average to (1+4+6)/3 ≈ 3.67.
                sum += Math.Max(1f, document.Sparse.WeightSum);
            }

            avgLen = sum / documents.Count;
        }

        // Frequencies are computed once for all documents, costing query terms × documents
        // lookups.
        var df = ComputeDocumentFrequencies(query, documents);
        var scored = new List<(ulong PointId, float Score)>(documents.Count);
        foreach (var document in documents)
        {
            var score = ScoreDocument(query, document, corpus, avgLen, df, knobs);
            // A document sharing no weighted term with the query sums to 0 and is left out, so
            // fewer than k hits can come back.
            if (score > 0)
            {
                scored.Add((document.PointId, score));
            }
        }

        // Scores sort descending and equal scores fall back to ascending point id, so the output
        // order is deterministic.
        scored.Sort(static (a, b) =>
        {
            var compare = b.Score.CompareTo(a.Score);
            return compare != 0 ? compare : a.PointId.CompareTo(b.PointId);
        });

        var take = Math.Min(k, scored.Count);
        var builder = ImmutableArray.CreateBuilder<VectorSparseHit>(take);
        for (var i = 0; i < take; i++)
        {
            builder.Add(new VectorSparseHit(scored[i].PointId, scored[i].Score));
        }

        return Result.Result.Success(builder.ToImmutable());
    }

    /// <summary>
    /// Counts, per query term, how many documents contain it; a repeated query term just overwrites
    /// its entry with the same count.
    /// </summary>
    private static Dictionary<string, int> ComputeDocumentFrequencies(
        SparseVector query,
        IReadOnlyList<SparseDocument> documents)
    {
        var df = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var term in query.Terms)
        {
            var count = 0;
            foreach (var document in documents)
            {
                if (ContainsTerm(document.Sparse, term.Term))
                {
                    count++;
                }
            }

            df[term.Term] = count;
        }

        return df;
    }

    private static float ScoreDocument(
        SparseVector query,
        SparseDocument doc,
        int documentCount,
        double averageDocumentLength,
        Dictionary<string, int> df,
        VectorBm25Parameters knobs)
    {
        var score = 0f;
        // Same floor of 1 as the averaging step, so a near-empty document is not over-boosted by a
        // tiny length.
        var normalizer = Math.Max(1f, doc.Sparse.WeightSum);
        foreach (var term in query.Terms)
        {
            // Terms absent from the document or with non-positive weight add nothing; the df
            // lookup below cannot miss because df has a key for every query term.
            var tf = TermWeight(doc.Sparse, term.Term);
            if (tf <= 0f)
            {
                continue;
            }

            var idf = VectorBm25.Idf(documentCount, df[term.Term]);
            score += VectorBm25.TermScore(idf, tf, normalizer, averageDocumentLength, knobs);
        }

        return score;
    }

    private static bool ContainsTerm(SparseVector sparse, string term) => sparse.ContainsTerm(term);

    private static float TermWeight(SparseVector sparse, string term)
    {
        return sparse.TryGetWeight(term, out var weight) ? weight : 0f;
    }
}
