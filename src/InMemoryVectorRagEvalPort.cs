/*
 * Records each retrieval call with its query vector, hits, optional correlation id and a
 * Unix-millisecond timestamp. Records are appended under a lock that Snapshot also takes, so
 * copies keep insertion order.
 */
using System.Collections.Immutable;
using System.Threading;

namespace BelvoNia;

/// <summary>Thread-safe in-memory sink for recorded retrieval events.</summary>
public sealed class InMemoryVectorRagEvalPort : IVectorRagEvalPort
{
    private readonly Lock _gate = new();
    private readonly List<RagEvalRecord> _records = [];

    /// <inheritdoc />
    public void Record(string collectionName, ReadOnlySpan<float> query, ImmutableArray<VectorExactHit> hits, string? correlationId = null)
    {
        using (_gate.EnterScope())
        {
            // A span cannot be kept beyond the call, so the query values are copied into an array
            // the record can hold.
            float[] copy = query.ToArray();
            _records.Add(new RagEvalRecord(collectionName, copy, hits, correlationId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }
    }

    /// <summary>Copies retained records in chronological order.</summary>
    public IReadOnlyList<RagEvalRecord> Snapshot()
    {
        using (_gate.EnterScope())
        {
            return [.. _records];
        }
    }
}
