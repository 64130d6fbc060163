/*
 * Keeps a separate inverted index for each collection, mapping each sparse term to the ids of the
 * points that contain it. It also tracks a document count and a running sum of document weights,
 * which give the average length. The index stores no term list per point, so callers must pass the
 * previously indexed vector on every update or removal. The current vectors live in a separate map
 * that is passed to CollectForQuery.
 */
using BelvoNia.Model;

namespace BelvoNia;

/// <summary>
/// Query-time inverted index over caller-owned sparse terms.
/// The index stores only point identifiers; dense slabs and point records stay authoritative.
/// </summary>
internal sealed class VectorSparsePostings
{
    /// <summary>
    /// Maps collection id to term to point ids. A term is dropped once its id set empties, so no
    /// term ever maps to an empty set.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<string, HashSet<ulong>>> _terms = new();
    private readonly Dictionary<uint, int> _documentCounts = new();
    /// <summary>
    /// Sum of WeightSum over the indexed documents of a collection, with each document counted as
    /// at least 1.
    /// </summary>
    private readonly Dictionary<uint, double> _lengthSums = new();

    public void Clear()
    {
        _terms.Clear();
        _documentCounts.Clear();
        _lengthSums.Clear();
    }

    public void Upsert(uint collectionId, ulong pointId, SparseVector previous, SparseVector next)
    {
        // Removing the previous terms first turns an upsert into a replace. If previous is not the
        // vector last indexed, stale ids and counts remain.
        Remove(collectionId, pointId, previous);
        // An empty next vector leaves the point unindexed and uncounted, so the call acts as a
        // removal.
        if (next.IsEmpty)
            return;

        var map = Map(collectionId);
        foreach (var term in next.Terms)
        {
            if (!map.TryGetValue(term.Term, out var ids))
            {
                ids = new HashSet<ulong>();
                map[term.Term] = ids;
            }

            ids.Add(pointId);
        }

        _documentCounts[collectionId] = _documentCounts.GetValueOrDefault(collectionId) + 1;
        // Each document adds at least 1 to the length sum. For example, a WeightSum of 0.3 adds 1,
        // and a WeightSum of 2.5 adds 2.5.
        _lengthSums[collectionId] = _lengthSums.GetValueOrDefault(collectionId) + MathF.Max(1f, next.WeightSum);
    }

    public void Remove(uint collectionId, ulong pointId, SparseVector previous)
    {
        if (previous.IsEmpty || !_terms.TryGetValue(collectionId, out var map))
            return;

        foreach (var term in previous.Terms)
        {
            if (!map.TryGetValue(term.Term, out var ids))
                continue;
            ids.Remove(pointId);
            if (ids.Count == 0)
                map.Remove(term.Term);
        }

        var count = _documentCounts.GetValueOrDefault(collectionId);
        // The count is decremented only while it is positive, and the length sum is floored at
        // zero, so unmatched removals cannot drive either one negative.
        if (count > 0)
        {
            _documentCounts[collectionId] = count - 1;
            _lengthSums[collectionId] = Math.Max(0d, _lengthSums.GetValueOrDefault(collectionId) - Math.Max(1f, previous.WeightSum));
        }
    }

    public int DocumentCount(uint collectionId) => _documentCounts.GetValueOrDefault(collectionId);

    public double AverageLength(uint collectionId)
    {
        var documents = DocumentCount(collectionId);
        // With no documents the average is 1, matching the per-document minimum. For example,
        // lengths of 1 and 2.5 give an average of 1.75.
        return documents >= 1 ? _lengthSums.GetValueOrDefault(collectionId) / documents : 1d;
    }

    public List<SparseDocument> CollectForQuery(
        uint collectionId,
        SparseVector query,
        Dictionary<VectorPointKey, SparseVector> sparse,
        HashSet<ulong>? allowIds)
    {
        var candidateIds = new HashSet<ulong>();
        // An unknown collection or an empty query yields an empty list.
        if (!_terms.TryGetValue(collectionId, out var map) || query.IsEmpty)
            return new();

        foreach (var queryTerm in query.Terms)
        {
            if (!map.TryGetValue(queryTerm.Term, out var ids))
                continue;
            foreach (var id in ids)
            {
                // A null allowIds admits every id; otherwise ids outside it are dropped before any
                // vector lookup. The set removes duplicates when one point matches several query
                // terms.
                if (allowIds is null || allowIds.Contains(id))
                    candidateIds.Add(id);
            }
        }

        var documents = new List<SparseDocument>(candidateIds.Count);
        foreach (var id in candidateIds)
        {
            // Vectors come from the passed map, not from the index. Ids whose vector is missing or
            // empty there are skipped, so the result can be shorter than the candidate set.
            if (sparse.TryGetValue(new VectorPointKey(collectionId, id), out var vector) && !vector.IsEmpty)
                documents.Add(new SparseDocument(id, vector));
        }
        return documents;
    }

    private Dictionary<string, HashSet<ulong>> Map(uint collectionId)
    {
        if (!_terms.TryGetValue(collectionId, out var map))
        {
            // Terms compare ordinally, so "Cat" and "cat" get separate postings.
            map = new Dictionary<string, HashSet<ulong>>(StringComparer.Ordinal);
            _terms[collectionId] = map;
        }
        return map;
    }
}

/// <summary>One lexical result returned from the live sparse index.</summary>
public readonly struct VectorSparseHit
{
    public VectorSparseHit(ulong pointId, float score)
    {
        PointId = pointId;
        Score = score;
    }

    public ulong PointId { get; }

    public float Score { get; }
}
