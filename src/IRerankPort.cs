using System;
using System.Collections.Immutable;
using BelvoNia.Model;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// External rerank seam: the library hands the candidate pool and the queries to the plugged reranker
/// and takes back its ranked hits.
/// </summary>
public interface IRerankPort
{
    /// <summary>
    /// Candidates are passed as an immutable array, and k is the size the reranker is asked to
    /// return.
    /// </summary>
    Result<ImmutableArray<VectorExactHit>> TryRerank(
        ReadOnlySpan<float> denseQuery,
        SparseVector sparseQuery,
        ImmutableArray<VectorExactHit> candidates,
        int k);
}
