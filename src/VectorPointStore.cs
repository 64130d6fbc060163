using BelvoNia.Format;
using BelvoNia.Model;

namespace BelvoNia;

/// <summary>Composite key scoping a point to one collection.</summary>
internal readonly record struct VectorPointKey(uint CollectionId, ulong PointId);

/// <summary>
/// Collection-scoped point records with global point-id ownership detection.
/// </summary>
internal sealed class VectorPointStore
{
    private readonly Dictionary<VectorPointKey, VectorPointRecord> _points = new();
    /// <summary>
    /// Maps each point id to every collection holding it, so the same id may live in several
    /// collections at once.
    /// </summary>
    private readonly Dictionary<ulong, List<uint>> _owners = new();
    private readonly Dictionary<VectorPointKey, PayloadDocument> _payloads = new();
    private readonly Dictionary<VectorPointKey, SparseVector> _sparse = new();
    private readonly Dictionary<uint, List<ulong>> _idsByCollection = new();
    private readonly Dictionary<uint, int> _counts = new();

    /// <summary>Total stored records across all collections.</summary>
    public int PointCount => _points.Count;

    /// <summary>Enumerates stored point records.</summary>
    public IEnumerable<VectorPointRecord> Values => _points.Values;

    /// <summary>Reads back-reference sparse state needed to maintain lexical postings.</summary>
    public Dictionary<VectorPointKey, SparseVector> SparseMap => _sparse;

    /// <summary>Total sparse records across all collections.</summary>
    public int SparseCount => _sparse.Count;

    /// <summary>Enumerates populated sparse records for diagnostics.</summary>
    public IEnumerable<KeyValuePair<VectorPointKey, SparseVector>> SparseEntries => _sparse;

    /// <summary>Enumerates populated payload records for diagnostics.</summary>
    public IEnumerable<KeyValuePair<VectorPointKey, PayloadDocument>> PayloadEntries => _payloads;

    /// <summary>Clears every collection-scoped point payload and sparse record.</summary>
    public void Clear()
    {
        _points.Clear();
        _owners.Clear();
        _payloads.Clear();
        _sparse.Clear();
        _idsByCollection.Clear();
        _counts.Clear();
    }

    /// <summary>Initializes per-collection counters for a newly registered collection.</summary>
    public void EnsureCollection(uint collectionId)
    {
        // Re-registering an existing id resets its count to zero and drops its id list without
        // touching stored records.
        _counts[collectionId] = 0;
        _idsByCollection[collectionId] = new List<ulong>();
    }

    /// <summary>Number of points owned by a single collection.</summary>
    public int CountOf(uint collectionId) => _counts.GetValueOrDefault(collectionId);

    /// <summary>Adjusts a collection's counter, clamping at zero.</summary>
    public void AdjustCount(uint collectionId, int delta)
    {
        // Clamping hides over-decrements, so the count can drift from the real number of records
        // rather than going negative.
        _counts[collectionId] = Math.Max(0, _counts.GetValueOrDefault(collectionId) + delta);
    }

    /// <summary>True when any collection owns the point id (row-index recovery).</summary>
    public bool Contains(ulong pointId) => _owners.TryGetValue(pointId, out var owners) && owners.Count > 0;

    /// <summary>True when the collection owns the point id.</summary>
    public bool Contains(uint collectionId, ulong pointId) => _points.ContainsKey(new VectorPointKey(collectionId, pointId));

    /// <summary>Attempts to retrieve the stored record for one point.</summary>
    public bool TryGet(uint collectionId, ulong pointId, out VectorPointRecord point) =>
        _points.TryGetValue(new VectorPointKey(collectionId, pointId), out point!);

    /// <summary>Inspects collections owning the point id.</summary>
    public bool TryGetOwners(ulong pointId, out List<uint>? owners) => _owners.TryGetValue(pointId, out owners);

    /// <summary>Returns the sole owner collection, or zero when absent or ambiguous.</summary>
    public uint UniqueOwnerOrDefault(ulong pointId) =>
        _owners.TryGetValue(pointId, out var owners) && owners.Count == 1 ? owners[0] : 0;

    /// <summary>Registers an empty point stub for ownership detection without loading vectors.</summary>
    public void PutStub(uint collectionId, ulong pointId)
    {
        // A stub replaces any existing record for the pair with an empty dense array, and it
        // leaves the count and id list unchanged.
        _points[new VectorPointKey(collectionId, pointId)] = new(pointId, collectionId, Array.Empty<float>());
        if (!_owners.TryGetValue(pointId, out var owners))
        {
            owners = new List<uint>();
            _owners[pointId] = owners;
        }

        // The check stops repeated stubs from listing the same owner twice, which would break the
        // single-owner test.
        if (!owners.Contains(collectionId))
            owners.Add(collectionId);
    }

    /// <summary>Returns the payload document stored in the derived sidecar slot for the pair.</summary>
    public PayloadDocument GetPayload(uint collectionId, ulong pointId) =>
        _payloads.TryGetValue(new VectorPointKey(collectionId, pointId), out var document) ? document : PayloadDocument.Empty;

    /// <summary>Stores a payload document in the sidecar slot for the pair.</summary>
    public void SetPayload(uint collectionId, ulong pointId, PayloadDocument document) =>
        _payloads[new VectorPointKey(collectionId, pointId)] = document;

    /// <summary>Removes a payload sidecar slot.</summary>
    public void RemovePayload(uint collectionId, ulong pointId) =>
        _payloads.Remove(new VectorPointKey(collectionId, pointId));

    /// <summary>Returns the sparse sidecar slot for one point, or an empty slot.</summary>
    public SparseVector GetSparse(uint collectionId, ulong pointId) =>
        _sparse.TryGetValue(new VectorPointKey(collectionId, pointId), out var sparse) ? sparse : SparseVector.Empty;

    /// <summary>Attempts to return the sparse sidecar slot for one point.</summary>
    public bool TryGetSparse(uint collectionId, ulong pointId, out SparseVector sparse) =>
        _sparse.TryGetValue(new VectorPointKey(collectionId, pointId), out sparse!);

    /// <summary>Stores a sparse sidecar slot for the pair.</summary>
    public void SetSparse(uint collectionId, ulong pointId, SparseVector sparse) =>
        _sparse[new VectorPointKey(collectionId, pointId)] = sparse;

    /// <summary>Removes a sparse sidecar slot.</summary>
    public void RemoveSparse(uint collectionId, ulong pointId) =>
        _sparse.Remove(new VectorPointKey(collectionId, pointId));

    /// <summary>Inspects ids owned by a collection (insertion order, may hold tombstones).</summary>
    public List<ulong> IdsOf(uint collectionId)
    {
        // Asking for an unknown collection creates and keeps an empty list, so callers may append
        // to the returned list.
        if (!_idsByCollection.TryGetValue(collectionId, out var ids))
        {
            ids = new List<ulong>();
            _idsByCollection[collectionId] = ids;
        }
        return ids;
    }

    /// <summary>Removes one pair (record, sparse slot, ownership).</summary>
    public void RemoveRecord(uint collectionId, ulong pointId)
    {
        // The count and the id list are left unchanged, so callers adjust them separately and ids
        // may remain as tombstones.
        var key = new VectorPointKey(collectionId, pointId);
        _points.Remove(key);
        _payloads.Remove(key);
        _sparse.Remove(key);
        if (!_owners.TryGetValue(pointId, out var owners))
            return;

        owners.Remove(collectionId);
        // Removing the empty owner list keeps Contains(pointId) false once no collection holds the
        // id.
        if (owners.Count == 0)
            _owners.Remove(pointId);
    }
}
