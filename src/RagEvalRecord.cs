using System.Collections.Immutable;

namespace BelvoNia;

/// <summary>One retrieval query with its returned hits, used for retrieval-quality evaluation.</summary>
public readonly record struct RagEvalRecord(
    string CollectionName,
    float[] Query,
    ImmutableArray<VectorExactHit> Hits,
    string CorrelationId,
    long UnixMilliseconds);
