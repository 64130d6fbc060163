using System;
using System.Collections.Immutable;

namespace BelvoNia;

/// <summary>
/// Retrieval-quality telemetry seam: receives, for a search, the query vector and the ranked hits so
/// a plugged recorder can compute retrieval-quality signals.
/// </summary>
public interface IVectorRagEvalPort
{
    /// <summary>
    /// Query is a span, so a recorder that keeps it must copy it. The correlation id is optional.
    /// </summary>
    void Record(string collectionName, ReadOnlySpan<float> query, ImmutableArray<VectorExactHit> hits, string? correlationId = null);
}
