using System.Collections.Generic;
using System.Collections.Immutable;
using BelvoNia.Model;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Sparse (BM25) candidate scoring seam: a plugged implementation scores the given documents against the query.
/// </summary>
public interface ISparseScorerPort
{
    /// <summary>
    /// Corpus document count and average length are optional. When they are null, the scorer works
    /// only from what it has been given.
    /// </summary>
    Result<ImmutableArray<VectorSparseHit>> TryScore(
        SparseVector query,
        IReadOnlyList<SparseDocument> documents,
        int k,
        VectorBm25Parameters? parameters = null,
        int? corpusDocumentCount = null,
        double? averageDocumentLength = null);
}
