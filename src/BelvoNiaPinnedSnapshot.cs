/*
 * Holds a fixed view of collections, dense vectors and payloads, and answers listing, point lookup
 * and exact nearest-neighbour search from it without touching files. Vectors live in
 * per-collection float slabs. Each point entry names its collection and the offset where its row
 * starts, and the row length is that collection's dimension. Payloads are indexed by collection
 * and point id at construction. Dispose only sets a flag, and every public method checks it and
 * throws ObjectDisposedException once it is set.
 */
using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Format;
using BelvoNia.Model;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>Immutable view of the corpus as it stood after replay, fixed at pin time.</summary>
public sealed class BelvoNiaPinnedSnapshot : IBelvoNiaExactSnapshot, IDisposable
{
    private readonly ImmutableArray<VectorCatalogEntry> _collections;
    private readonly Dictionary<uint, float[]> _slabs;
    private readonly Dictionary<uint, int> _dimensions;
    /// <summary>
    /// There is one entry per point. Offset is the slab index of the row's first float, and the row
    /// spans that collection's dimension.
    /// </summary>
    private readonly List<(ulong PointId, uint CollectionId, int Offset)> _points;
    private readonly Dictionary<VectorPointKey, PayloadDocument> _payloads;
    private bool _disposed;

    internal BelvoNiaPinnedSnapshot(
        ImmutableArray<VectorCatalogEntry> collections,
        VectorPinnedDenseCorpus dense,
        ImmutableArray<VectorPayloadRecord> payloads)
    {
        _collections = collections;
        // The slab, dimension and point collections are kept as the same instances that were
        // passed in; only the payloads are rebuilt into a new dictionary.
        _slabs = dense.Slabs;
        _dimensions = dense.Dimensions;
        _points = dense.Points;
        _payloads = new Dictionary<VectorPointKey, PayloadDocument>(payloads.Length);
        foreach (var record in payloads)
        {
            // A null CollectionId keys the payload under collection 0. If two records share a key,
            // the later one replaces the earlier.
            _payloads[new VectorPointKey(record.CollectionId ?? 0, record.PointId)] = PayloadMapper.ToDocument(record.Cells);
        }
    }

    /// <summary>Lists collections as of pin time.</summary>
    public Result<IReadOnlyList<VectorCollectionView>> TryListCollections()
    {
        ThrowIfDisposed();
        var list = new List<VectorCollectionView>(_collections.Length);
        // Dropped collections stay in the catalog but are hidden here and from search.
        foreach (var collection in _collections.Where(e => !e.Dropped))
        {
            list.Add(new VectorCollectionView(
                collection.CollectionId,
                collection.Name,
                collection.Dimensions,
                (AnnMetric)collection.Metric,
                (VectorModality)collection.Modality));
        }

        return Result.Success<IReadOnlyList<VectorCollectionView>>(list);
    }

    /// <summary>Fetches one point from the frozen dense slabs.</summary>
    public Result TryGet(ulong pointId, out VectorPointView point)
    {
        ThrowIfDisposed();
        point = null!;
        // This linear scan matches only PointId, so if the same id exists in several collections,
        // the first entry in list order is returned.
        foreach (var entry in _points)
        {
            if (entry.PointId != pointId)
            {
                continue;
            }

            // A missing payload is not an error; the view gets PayloadDocument.Empty instead.
            _payloads.TryGetValue(new VectorPointKey(entry.CollectionId, pointId), out var payload);
            var vector = CopyRow(entry.CollectionId, entry.Offset);
            point = new VectorPointView(pointId, entry.CollectionId, vector, payload ?? PayloadDocument.Empty, null);
            return Result.Success();
        }

        return Result.Error(VectorErrors.NotFound($"Point {pointId} is not in this snapshot."));
    }

    /// <summary>Exact kNN on the frozen slab.</summary>
    public Result<ImmutableArray<VectorExactHit>> TrySearchExact(
        string collectionName,
        float[] query,
        int k,
        PayloadFilter? filter = null)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(query);
        // Any non-null filter is rejected, even one that would match everything.
        if (filter is not null)
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(
                VectorErrors.Argument(
                    "Pinned snapshot Exact does not evaluate filters. Hint: search live or pin after filtering ids."));
        }

        return SearchFrozen(collectionName, query, k);
    }

    /// <summary>Marks the snapshot as released (GC-friendly analogue of legacy Drop).</summary>
    public void Dispose() => _disposed = true;

    private Result<ImmutableArray<VectorExactHit>> SearchFrozen(string collectionName, float[] query, int k)
    {
        VectorCatalogEntry? collection = null;
        // Names are compared with ordinal string equality, and the first non-dropped match wins.
        foreach (var entry in _collections.Where(e => !e.Dropped))
        {
            if (entry.Name == collectionName)
            {
                collection = entry;
                break;
            }
        }

        if (collection is null)
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(
                VectorErrors.Collection($"Unknown collection '{collectionName}'."));
        }

        // A known collection with no slab or a zero dimension returns an empty hit list, not an
        // error.
        if (!_slabs.TryGetValue(collection.CollectionId, out var slab) ||
            !_dimensions.TryGetValue(collection.CollectionId, out var dimension) ||
            dimension == 0)
        {
            return Result.Success(ImmutableArray<VectorExactHit>.Empty);
        }

        var candidates = new List<AnnExactCandidate>();
        foreach (var entry in _points)
        {
            // Rows that would run past the slab are skipped. For example, with dimension 4 and
            // slab length 10, offset 8 needs floats 8 through 11, so it is dropped.
            if (entry.CollectionId != collection.CollectionId || entry.Offset + dimension > slab.Length)
            {
                continue;
            }

            // Candidates reference the shared slab at an offset instead of copying each row.
            candidates.Add(new AnnExactCandidate(entry.PointId, slab, entry.Offset, dimension));
        }

        // AnnExactKnn does the ranking, applies the metric and enforces k; any error it returns
        // passes through MapHits.
        return MapHits(AnnExactKnn.TrySearch(query, candidates, (AnnMetric)collection.Metric, k));
    }

    private float[] CopyRow(uint collectionId, int offset)
    {
        // An invalid row yields an empty array rather than an error, so TryGet still succeeds,
        // with an empty vector.
        if (!_slabs.TryGetValue(collectionId, out var slab) ||
            !_dimensions.TryGetValue(collectionId, out var dimension) ||
            dimension == 0 ||
            offset + dimension > slab.Length)
        {
            return Array.Empty<float>();
        }

        // The row is copied, so callers can change the returned vector without altering the slab.
        // For example, offset 4 with dimension 4 copies slab[4..8].
        var vector = new float[dimension];
        slab.AsSpan(offset, dimension).CopyTo(vector);
        return vector;
    }

    private static Result<ImmutableArray<VectorExactHit>> MapHits(Result<ImmutableArray<AnnExactHit>> hits)
    {
        if (!hits.IsSuccess(out var found, out var error))
        {
            return Result.Error<ImmutableArray<VectorExactHit>>(error);
        }

        // Hits keep the order AnnExactKnn returned, and only the id and score are carried over.
        var builder = ImmutableArray.CreateBuilder<VectorExactHit>(found.Length);
        foreach (var hit in found)
        {
            builder.Add(new VectorExactHit(hit.Id, hit.Score));
        }

        return Result.Success(builder.ToImmutable());
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
