/*
 * Holds the in-memory live state of a vector store: the collection catalog, per-collection point
 * buckets with dense slabs, payloads, sparse terms, payload secondary indexes, HNSW/IVF/DiskANN
 * hosts, storage tiers, tenant bindings and point expiries. Writes arrive as WAL ops through
 * ApplyWal, which decodes each payload and applies it to these shared maps. The TryPlan methods
 * check requests against the same state before a commit. SeedFrom rebuilds everything from a
 * checkpoint snapshot, and TryRestoreOrRebuildAnn then binds storage, loads slabs and imports or
 * rebuilds ANN graphs. Filters, candidate lists and checkpoint snapshots are all read from these
 * maps.
 */
using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Format;
using BelvoNia.Model;
using BelvoNia.Storage;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>Collections + points + payload/ANN hosts with WAL payload decode and rebuildable secondary indexes.</summary>
internal sealed class VectorLiveState
{
    /// <summary>
    /// Catalog of collections. Its Count also sets the id range 0..Count-1 that LoadAllSlabs and
    /// EstimateTotalResidentAnnBytes walk.
    /// </summary>
    private readonly VectorCollectionCatalog _catalog = new();
    /// <summary>
    /// Point store holding per-collection records, id lists, counts, payloads and sparse vectors.
    /// Points are stored as stubs through PutStub, and Materialize fills Dense back in from the
    /// collection's slab.
    /// </summary>
    private readonly VectorPointStore _points = new();
    /// <summary>
    /// Payload schema per collection. GetOrCreateSchema adds an empty schema on first touch, so
    /// schema lookups never fail for an unknown id.
    /// </summary>
    private readonly Dictionary<uint, PayloadSchema> _schemas = [];
    /// <summary>
    /// Payload secondary indexes keyed by collection id and field name. Only fields listed here are
    /// served by ResolveEq, ResolveIn and ResolveRange; every other filter falls back to a scan.
    /// </summary>
    private readonly Dictionary<(uint CollectionId, string Field), PayloadSecondaryIndex> _indexes = [];
    /// <summary>
    /// HNSW hosts by collection. Each ApplyConfigure*InMemory method removes the collection's entry
    /// from the other two host maps, so a collection has at most one ANN kind across _annHosts,
    /// _ivfHosts and _diskAnnHosts.
    /// </summary>
    private readonly Dictionary<uint, VectorCollectionAnnHost> _annHosts = [];
    private readonly Dictionary<uint, VectorCollectionIvfHost> _ivfHosts = [];
    private readonly VectorTenantCatalog _tenants = new();
    /// <summary>
    /// Approximate sparse footprint per collection, kept incrementally as TermCount ×
    /// SparseTermBytes and clamped at zero. Tenant usage reads this counter instead of walking
    /// every point.
    /// </summary>
    private readonly Dictionary<uint, long> _collectionSparseBytes = [];
    /// <summary>
    /// Inverted term postings that CollectSparseDocuments uses for query-driven retrieval. They are
    /// runtime only and rebuilt by RebuildSparsePostings.
    /// </summary>
    private readonly VectorSparsePostings _sparsePostings = new();
    /// <summary>
    /// Dense embedding slab per collection, created lazily by SlabOf. Slabs are disposable, so
    /// every path that removes an entry disposes the slab before dropping it.
    /// </summary>
    private readonly Dictionary<uint, VectorEmbeddingSlab> _slabs = [];
    private readonly Dictionary<uint, VectorCollectionDiskAnnHost> _diskAnnHosts = [];
    // Field-agnostic approximate footprint for sparse terms (FNV + weight + pool ref); not term-length-exact.
    private const long SparseTermBytes = 24L;
    /// <summary>
    /// Tier, warmup policy and memory budget per collection. EnsureTier creates the default entry:
    /// Hot tier with DemandDriven warmup.
    /// </summary>
    private readonly Dictionary<uint, VectorCollectionTierState> _tiers = [];
    /// <summary>
    /// Expiry time in Unix milliseconds per collection-scoped point. A point counts as expired once
    /// this value is less than or equal to the current time.
    /// </summary>
    private readonly Dictionary<VectorPointKey, long> _expiryUnixMs = [];
    /// <summary>
    /// The storage port and primary path stay null until BindStorage is called. Lazy slab loading
    /// and persisted-index loading do nothing while either one is missing.
    /// </summary>
    private IFileAccessPort? _files;
    private string? _primaryPath;
    /// <summary>
    /// Cold object store created by BindStorage. UnloadSlab writes the exported slab here before
    /// disposing it.
    /// </summary>
    private FileVectorColdObjectStore? _cold;
    /// <summary>
    /// Starts as LatencyOptimized. Within this class it changes only through ApplySetCostMode.
    /// </summary>
    private VectorCostMode _costMode = VectorCostMode.LatencyOptimized;
    // Shadow-build staging: an index built off the primary lock is installed when the Ready WAL op applies.
    private uint? _stagedHnswCollectionId;
    /// <summary>
    /// At most one staged index exists at a time. Each Stage method clears the other kind's fields,
    /// and both install and ClearStagedAnn reset them.
    /// </summary>
    private AnnHnswIndex? _stagedHnswIndex;
    private uint? _stagedIvfCollectionId;
    private AnnIvfIndex? _stagedIvfIndex;
    private AnnProductQuantizer? _stagedIvfQuantizer;

    /// <summary>Collection count.</summary>
    public int CollectionCount => _catalog.Count;

    /// <summary>Stored point count across collections.</summary>
    public int PointCount => _points.PointCount;

    /// <summary>Point count for one collection bucket.</summary>
    public int CollectionPointCount(uint collectionId) => _points.CountOf(collectionId);

    /// <summary>Compatibility cost posture (CostOptimized is a no-op).</summary>
    public VectorCostMode CostMode => _costMode;

    /// <summary>Binds file IO for cold collection blobs under this primary.</summary>
    public void BindStorage(IFileAccessPort files, string primaryPath)
    {
        // All three are set together, so later lazy loads and UnloadSlab use the same primary
        // path.
        _files = files;
        _primaryPath = primaryPath;
        _cold = new FileVectorColdObjectStore(files, primaryPath);
    }

    /// <summary>Current catalog entries.</summary>
    public IReadOnlyList<VectorCatalogEntry> Collections => _catalog.Entries;

    /// <summary>Seeds LIVE from a checkpoint snapshot (clears prior maps).</summary>
    public void SeedFrom(VectorPrimaryImage.Snapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Clearing first makes seeding a full replace rather than a merge. Any slabs already held
        // are disposed inside ClearLiveMaps.
        ClearLiveMaps();
        SeedCatalogAndTenants(snapshot);
        SeedPayloadSchema(snapshot);
        SeedPointsAndPayloads(snapshot);
        SeedSparseAndIndexes(snapshot);
        // TTL rows are seeded after points because SeedTtl keeps only entries whose point exists.
        SeedTtl(snapshot);
        // Payload indexes, postings and sparse byte counters are derived state. They are rebuilt
        // only after every payload and sparse vector is in place.
        RebuildAllIndexes();
        RebuildSparsePostings();
        RebuildSparseByteCounters();
        // ANN hosts come after points because IVF configuration trains from CollectCandidates,
        // which needs the seeded points and slabs.
        SeedAnnHosts(snapshot);
        // Tier rows are written inside SeedDiskAnnAndTiers before the DiskANN hosts, so residency
        // decisions see the seeded tiers.
        SeedDiskAnnAndTiers(snapshot);
    }

    private void ClearLiveMaps()
    {
        _catalog.Clear();
        _points.Clear();
        _schemas.Clear();
        _indexes.Clear();
        _annHosts.Clear();
        _ivfHosts.Clear();
        _diskAnnHosts.Clear();
        _tiers.Clear();
        _collectionSparseBytes.Clear();
        _sparsePostings.Clear();
        // Slabs are disposable and may hold mapped storage attached through AttachMapped, so each
        // one is disposed before the dictionary is emptied.
        foreach (VectorEmbeddingSlab slab in _slabs.Values)
            slab.Dispose();
        _slabs.Clear();
        _tenants.Clear();
        ClearTtl();
        // Staged shadow-built indexes belong to the old state, so they are discarded too.
        ClearStagedAnn();
    }

    internal void ReleaseMappedSlabs()
    {
        // Disposes each slab over a copied array and then empties the map. Later reads reload a
        // slab through EnsureSlabLoaded, but only when storage is bound and the slab file exists.
        foreach (VectorEmbeddingSlab slab in _slabs.Values.ToArray())
            slab.Dispose();
        _slabs.Clear();
    }

    private void SeedCatalogAndTenants(VectorPrimaryImage.Snapshot snapshot)
    {
        foreach (VectorCatalogEntry entry in snapshot.Collections)
        {
            // Each catalog row gets a fresh empty schema and an empty point bucket before any
            // point is seeded into it.
            _catalog.Seed(entry);
            _schemas[entry.CollectionId] = new PayloadSchema();
            _points.EnsureCollection(entry.CollectionId);
        }

        // Tenants and their collection bindings are seeded in one call, after all collections
        // exist.
        _tenants.Seed(snapshot.Tenants, snapshot.TenantBindings);
    }

    private void SeedPayloadSchema(VectorPrimaryImage.Snapshot snapshot)
    {
        foreach (VectorPayloadSchemaEntry s in snapshot.PayloadSchema)
        {
            // A schema row may name a collection that has no schema yet; one is then created on
            // demand instead of the row being dropped.
            if (!_schemas.TryGetValue(s.CollectionId, out PayloadSchema? schema))
            {
                schema = new PayloadSchema();
                _schemas[s.CollectionId] = schema;
            }

            // The TryDefine result is not checked, so a row that fails to define is passed over
            // and seeding continues.
            schema.TryDefine(s.FieldName, PayloadMapper.ToModel(s.Kind));
        }
    }

    private void SeedPointsAndPayloads(VectorPrimaryImage.Snapshot snapshot)
    {
        foreach (VectorPointRecord point in snapshot.Points)
        {
            // The dense vector goes into the collection slab first, and the point store then holds
            // only a stub for the id.
            InternDense(point);
            _points.PutStub(point.CollectionId, point.PointId);
            // Count and id list are updated directly here. ApplyUpsert, by contrast, decrements
            // first when the point already exists.
            _points.AdjustCount(point.CollectionId, 1);
            _points.IdsOf(point.CollectionId).Add(point.PointId);
        }

        foreach (VectorPayloadRecord p in snapshot.Payloads)
        {
            // Rows without a collection id fall back to the point's unique owner. That lookup
            // yields 0 when the owner is unknown or shared.
            uint cid = p.CollectionId ?? _points.UniqueOwnerOrDefault(p.PointId);
            _points.SetPayload(cid, p.PointId, PayloadMapper.ToDocument(p.Cells));
        }
    }

    private void SeedSparseAndIndexes(VectorPrimaryImage.Snapshot snapshot)
    {
        foreach (VectorSparsePointRecord s in snapshot.SparsePoints)
        {
            // Terms are validated into a SparseVector. Rows that fail validation or produce an
            // empty vector are dropped.
            Result<SparseVector> sp = SparseVector.TryCreate(s.Terms);
            if (sp.IsSuccess(out SparseVector? sparse, out _) && sparse is { IsEmpty: false })
            {
                uint cid = s.CollectionId ?? _points.UniqueOwnerOrDefault(s.PointId);
                _points.SetSparse(cid, s.PointId, sparse);
            }
        }

        // Indexes are created empty here and filled by RebuildAllIndexes once every payload is
        // loaded.
        foreach ((uint cid, string field) in snapshot.IndexedFields)
            _indexes[(cid, field)] = new PayloadSecondaryIndex();
    }

    /// <summary>True when at least one collection defines this point id.</summary>
    public bool ContainsPoint(ulong pointId)
    {
        return _points.Contains(pointId);
    }

    /// <summary>True when collection bucket contains the point id.</summary>
    public bool ContainsPoint(uint collectionId, ulong pointId) => _points.Contains(collectionId, pointId);

    private void PutPointStub(uint collectionId, ulong pointId)
    {
        _points.PutStub(collectionId, pointId);
    }

    // Convenience for single-collection test fixtures / single-writer maps. Returns 0 if the point is unknown
    // or defined in more than one collection (callers that need disambiguation use the collection-keyed form).
    private uint UniqueOwnerOrDefault(ulong pointId) => _points.UniqueOwnerOrDefault(pointId);

    /// <summary>Applies one WAL op payload to live maps.</summary>
    public Result ApplyWal(VectorWalOp op, byte[] payload)
    {
        // Dispatches by op code to a method that decodes and applies the payload. Each returns an
        // error Result for a bad payload instead of throwing, and an unknown code is reported as a
        // WAL frame error.
        return op switch
        {
            VectorWalOp.RegisterCollection => ApplyRegister(payload),
            VectorWalOp.UpsertPoint => ApplyUpsert(payload),
            VectorWalOp.DeletePoint => ApplyDelete(payload),
            VectorWalOp.DefinePayloadField => ApplyDefineField(payload),
            VectorWalOp.CreatePayloadIndex => ApplyCreateIndex(payload),
            VectorWalOp.ConfigureHnsw => ApplyConfigureHnsw(payload),
            VectorWalOp.SetAnnReady => ApplySetAnnReady(payload),
            VectorWalOp.ConfigureIvf => ApplyConfigureIvf(payload),
            VectorWalOp.RegisterTenant => ApplyRegisterTenant(payload),
            VectorWalOp.SetTenantBudgets => ApplySetTenantBudgets(payload),
            VectorWalOp.BindCollectionTenant => ApplyBindCollectionTenant(payload),
            VectorWalOp.ConfigureDiskAnn => ApplyConfigureDiskAnn(payload),
            VectorWalOp.SetCollectionTier => ApplySetCollectionTier(payload),
            VectorWalOp.SetCollectionMemoryBudget => ApplySetCollectionMemoryBudget(payload),
            VectorWalOp.SetPointExpiry => ApplySetPointExpiry(payload),
            VectorWalOp.DropCollection => ApplyDropCollection(payload),
            VectorWalOp.DeletePoints => ApplyDeletePoints(payload),
            VectorWalOp.SetCostMode => ApplySetCostMode(payload),
            _ => Result.Error(VectorErrors.WalFrame($"Unknown WAL op {(byte)op}."))
        };
    }

    /// <summary>Validates collection registration before WAL commit.</summary>
    public Result<VectorCatalogEntry> TryPlanRegister(CollectionName name, uint dimensions, AnnMetric metric,
        VectorModality modality = VectorModality.Dense)
    {
        // Checks run in this order: metric, then dimensions, then name uniqueness. The first rule
        // that fails decides the error returned.
        Result ok = AnnMetricCatalog.TryValidate(metric);
        if (ok.IsError(out IError? metricErr))
            return Result.Error<VectorCatalogEntry>(metricErr!);

        if (dimensions == 0)
            return Result.Error<VectorCatalogEntry>(VectorErrors.Dimension(
                "Collection dimensions must be ≥ 1. Hint: match your embedding model width."));

        if (_catalog.ContainsName(name.Value))
            return Result.Error<VectorCatalogEntry>(
                VectorErrors.Collection($"Collection '{name.Value}' already exists. Hint: choose a unique name."));

        // The planned entry takes the catalog's NextId. Nothing is registered until ApplyRegister
        // applies the committed WAL op.
        return Result.Success(new VectorCatalogEntry(_catalog.NextId, name.Value, dimensions, (byte)metric,
            (byte)modality));
    }

    private Result ApplySetCostMode(byte[] payload)
    {
        Result<byte> decoded = VectorWalCodec.TryDecodeSetCostMode(payload);
        if (!decoded.IsSuccess(out byte raw, out IError? e))
            return Result.Error(e!);

        // The raw byte is checked against the enum, so an unknown mode in the WAL is rejected
        // rather than cast.
        if (!Enum.IsDefined(typeof(VectorCostMode), (int)raw))
            return Result.Error(VectorErrors.Argument($"Unknown cost mode {raw}. Hint: LatencyOptimized or CostOptimized."));

        _costMode = (VectorCostMode)raw;
        return Result.Success();
    }

    /// <summary>Validates a point record before WAL commit.</summary>
    public Result<VectorPointRecord> TryPlanUpsert(ulong pointId, string collectionName, float[] dense, PayloadDocument document)
    {
        ArgumentNullException.ThrowIfNull(dense);
        ArgumentNullException.ThrowIfNull(document);

        if (!_catalog.TryGetId(collectionName, out uint collectionId))
            return Result.Error<VectorPointRecord>(
                VectorErrors.Collection($"Unknown collection '{collectionName}'. Hint: register it first."));

        VectorCatalogEntry entry = _catalog.Get(collectionId);
        // The dense length must equal the collection width exactly. For example, a 384-float
        // vector sent to a 768-dimension collection is rejected.
        if (dense.Length != (long)entry.Dimensions)
            return Result.Error<VectorPointRecord>(VectorErrors.Dimension(
                $"Dense length {dense.Length} != collection '{collectionName}' dimensions {entry.Dimensions}."));

        // The payload is validated against the collection's schema. If the collection has no
        // schema yet, an empty one is created and used.
        Result schemaOk = GetOrCreateSchema(collectionId)
            .TryValidateDocument(document);
        if (schemaOk.IsError(out IError? schemaErr))
            return Result.Error<VectorPointRecord>(schemaErr!);

        // The dense array is cloned, so later changes by the caller can't alter the record planned
        // for the WAL.
        return Result.Success(new VectorPointRecord(pointId, collectionId, (float[])dense.Clone()));
    }

    /// <summary>Validates a payload field definition before WAL commit.</summary>
    public Result TryPlanDefineField(string collectionName, string fieldName, PayloadFieldKind kind)
    {
        if (!_catalog.TryGetId(collectionName, out uint collectionId))
            return Result.Error(VectorErrors.Collection($"Unknown collection '{collectionName}'."));

        if (string.IsNullOrWhiteSpace(fieldName))
            return Result.Error(VectorErrors.Argument("Payload field name must be non-empty. Hint: use stable names like 'tenant' or 'score'."));

        if (!Enum.IsDefined(typeof(PayloadFieldKind), kind))
            return Result.Error(VectorErrors.PayloadType($"Unknown payload field kind {(byte)kind}. Hint: use Utf8String, Int64, Single, Boolean, DateTimeUnixMs, or arrays."));

        PayloadSchema schema = GetOrCreateSchema(collectionId);
        // The name is trimmed before comparison, so " tenant" and "tenant" refer to the same
        // field.
        string trimmed = fieldName.Trim();
        // Redefining a field with the same kind passes, which keeps repeated definitions harmless.
        // Only a different kind is refused.
        if (schema.Fields.TryGetValue(trimmed, out PayloadFieldKind existing) && existing != kind)
            return Result.Error(VectorErrors.PayloadType(
                $"Payload field '{trimmed}' already defined as {existing}; cannot redefine as {kind}. Hint: choose a new field name."));

        return Result.Success();
    }

    /// <summary>True when the exact field kind is already defined.</summary>
    public bool PayloadFieldAlreadyDefined(string collectionName, string fieldName, PayloadFieldKind kind)
    {
        // An unknown collection reports false rather than an error. A match needs both the trimmed
        // name and the kind to agree.
        if (!_catalog.TryGetId(collectionName, out uint collectionId))
            return false;

        string trimmed = fieldName.Trim();
        return GetOrCreateSchema(collectionId).Fields.TryGetValue(trimmed, out PayloadFieldKind existing)
               && existing == kind;
    }

    /// <summary>Validates that a payload index may be created for the named field.</summary>
    public Result TryPlanCreateIndex(string collectionName, string fieldName)
    {
        if (!_catalog.TryGetId(collectionName, out uint collectionId))
            return Result.Error(VectorErrors.Collection($"Unknown collection '{collectionName}'."));

        // The field must already be in the schema. Unlike field definition, the name is used here
        // as given, without trimming.
        if (!GetOrCreateSchema(collectionId).Fields.ContainsKey(fieldName))
            return Result.Error(VectorErrors.PayloadField(
                $"Cannot index unknown field '{fieldName}'. Hint: TryDefinePayloadField first."));

        return Result.Success();
    }

    /// <summary>True when collection already has an index for the named field.</summary>
    public bool PayloadIndexExists(string collectionName, string fieldName)
    {
        // Checks the (collection, field) key directly, so this is true only after ApplyCreateIndex
        // or seeding has added the index.
        return _catalog.TryGetId(collectionName, out uint collectionId)
               && _indexes.ContainsKey((collectionId, fieldName));
    }

    /// <summary>Resolves one point by id across collections (throws if ambiguous and single-collection API).</summary>
    public Result<VectorPointRecord> TryGet(ulong pointId)
    {
        // Looks up every collection that holds the id. Zero owners gives NotFound; more than one
        // gives an ambiguity error that names the count, for example "exists in 2 collections".
        if (!_points.TryGetOwners(pointId, out List<uint>? owners) || owners is null || owners.Count == 0)
            return Result.Error<VectorPointRecord>(VectorErrors.NotFound($"Point {pointId} not found."));

        if (owners.Count > 1)
            return Result.Error<VectorPointRecord>(VectorErrors.Collection(
                $"Point {pointId} exists in {owners.Count} collections. Hint: pass the collection name."));

        return TryGet(owners[0], pointId);
    }

    /// <summary>Resolves one point by collection-internal id.</summary>
    public Result<VectorPointRecord> TryGet(uint collectionId, ulong pointId)
    {
        // The owning slab is loaded before Materialize runs, so the returned record carries dense
        // values copied from the slab.
        if (!_points.TryGet(collectionId, pointId, out VectorPointRecord? p) || p is null
            || !EnsureSlabForPoint(p))
            return Result.Error<VectorPointRecord>(VectorErrors.NotFound(
                $"Point {pointId} not found in collection_id {collectionId}."));

        return Result.Success(Materialize(p));
    }

    /// <summary>Returns payload for a point (empty when none).</summary>
    public PayloadDocument GetPayload(ulong pointId)
    {
        // Resolves the owner through UniqueOwnerOrDefault and returns Empty whenever that lookup
        // gives 0.
        uint cid = _points.UniqueOwnerOrDefault(pointId);
        return cid != 0 ? GetPayload(cid, pointId) : PayloadDocument.Empty;
    }

    /// <summary>Returns payload for a point in-collection.</summary>
    public PayloadDocument GetPayload(uint collectionId, ulong pointId)
    {
        return _points.GetPayload(collectionId, pointId);
    }

    /// <summary>Returns sparse vector for a point (empty when none).</summary>
    public SparseVector GetSparse(ulong pointId)
    {
        // Uses the same owner rule as GetPayload: an owner id of 0 gives SparseVector.Empty.
        uint cid = _points.UniqueOwnerOrDefault(pointId);
        return cid != 0 ? GetSparse(cid, pointId) : SparseVector.Empty;
    }

    /// <summary>Returns sparse vector for one collection point.</summary>
    public SparseVector GetSparse(uint collectionId, ulong pointId)
    {
        return _points.GetSparse(collectionId, pointId);
    }

    /// <summary>Copies non-empty sparse documents for hybrid BM25; optional id filter and optional query-term index.</summary>
    public List<SparseDocument> CollectSparseDocuments(uint collectionId, HashSet<ulong>? allowIds)
    {
        return CollectSparseDocuments(collectionId, allowIds, null);
    }

    /// <summary>
    /// Copies sparse docs for scoring. With a non-empty <paramref name="query"/>, only docs sharing a query term
    /// are visited via the inverted postings (and stats come from the incremental counters). The filter set
    /// semantic matches the full-scan path: null = all, empty = none, otherwise intersection.
    /// </summary>
    public List<SparseDocument> CollectSparseDocuments(uint collectionId, HashSet<ulong>? allowIds, SparseVector? query)
    {
        // A non-empty query visits only documents that share a term with it, using the postings. A
        // null or empty query falls through to scanning every id in the collection.
        if (query is not null && !query.IsEmpty)
            return _sparsePostings.CollectForQuery(collectionId, query, _points.SparseMap, allowIds);

        var list = new List<SparseDocument>();
        foreach (ulong pid in IdsOf(collectionId))
        {
            if (allowIds is not null && !allowIds.Contains(pid))
                continue;

            // Points with no sparse terms, or with an empty vector, are left out of the result.
            if (_points.TryGetSparse(collectionId, pid, out SparseVector? terms)
                && terms is not null
                && !terms.IsEmpty)
                list.Add(new SparseDocument(pid, terms));
        }

        return list;
    }

    /// <summary>Number of docs with non-empty sparse terms (O(1) incremental counter).</summary>
    public int SparseDocumentCount(uint collectionId) => _sparsePostings.DocumentCount(collectionId);

    /// <summary>Average sparse length over docs with non-empty terms (O(1) incremental counters, ceiling rounded).</summary>
    public double SparseAverageLength(uint collectionId) => _sparsePostings.AverageLength(collectionId);

    /// <summary>Snapshots per-point sparse bag-of-words state for checkpoint.</summary>
    public ImmutableArray<VectorSparsePointRecord> SnapshotSparsePoints()
    {
        // Capacity is the total number of sparse entries. Rows are ordered by point id, and empty
        // vectors are skipped.
        ImmutableArray<VectorSparsePointRecord>.Builder b = ImmutableArray.CreateBuilder<VectorSparsePointRecord>(_points.SparseCount);
        foreach (KeyValuePair<VectorPointKey, SparseVector> kv in _points.SparseEntries.OrderBy(kv => kv.Key.PointId))
        {
            VectorPointKey key = kv.Key;
            SparseVector sparse = kv.Value;
            if (sparse.IsEmpty)
                continue;

            ImmutableArray<(string Term, float Weight)>.Builder terms =
                ImmutableArray.CreateBuilder<(string, float)>(sparse.TermCount);
            foreach (SparseTerm term in sparse.Terms)
                terms.Add((term.Term, term.Weight));

            // The collection id is written with each row, so seeding can restore the row without
            // resolving owners.
            b.Add(new VectorSparsePointRecord(key.PointId, terms.ToImmutable(), key.CollectionId));
        }

        return b.ToImmutable();
    }

    /// <summary>Resolve collection entry by name.</summary>
    public Result<VectorCatalogEntry> TryResolveCollection(string collectionName)
    {
        return _catalog.TryResolve(collectionName);
    }

    /// <summary>Returns schema for one collection.</summary>
    public PayloadSchema GetSchema(uint collectionId)
    {
        return GetOrCreateSchema(collectionId);
    }

    /// <summary>Snapshots live rows for exact search scoring.</summary>
    public IReadOnlyList<AnnExactCandidate> CollectCandidates(
        uint collectionId,
        HashSet<ulong>? allowIds = null,
        long? nowUnixMilliseconds = null)
    {
        // The slab is loaded first, so dense vectors are reachable before the ids are snapshotted.
        EnsureSlabLoaded(collectionId);
        // When no clock value is passed, the current UTC time decides which points have expired.
        long now = nowUnixMilliseconds ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The list is built over a sorted id array taken now, so later writes don't change which
        // ids it holds.
        return new VectorCandidateList(this, collectionId, SnapshotLiveIds(collectionId, allowIds, now));
    }

    internal AnnExactCandidate CandidateOf(uint collectionId, ulong pointId)
    {
        // A point removed since the snapshot yields a candidate with an empty vector instead of
        // failing.
        return _points.TryGet(collectionId, pointId, out VectorPointRecord? point) && point is not null
            ? ToCandidate(point)
            : new AnnExactCandidate(pointId, []);
    }

    private ulong[] SnapshotLiveIds(uint collectionId, HashSet<ulong>? allowIds, long now)
    {
        List<ulong> all = IdsOf(collectionId);
        // The capacity estimate uses the size of the allow set when one is given, otherwise the
        // full id count.
        var list = new List<ulong>(allowIds?.Count ?? all.Count);
        foreach (ulong pid in all)
        {
            if (allowIds is not null && !allowIds.Contains(pid))
                continue;

            // Expired points are excluded here even though they remain stored until a delete
            // removes them.
            if (_points.Contains(collectionId, pid) && !IsExpired(collectionId, pid, now))
                list.Add(pid);
        }

        // Sorting gives a fixed ascending order; for example, ids 9, 2, 5 come out as 2, 5, 9.
        list.Sort();
        return list.ToArray();
    }

    /// <summary>Resolves candidate ids from filter using indexed predicates with post-check.</summary>
    public Result<HashSet<ulong>?> TryResolveFilterCandidates(uint collectionId, PayloadFilter? filter)
    {
        // A null filter returns null, which TryMatchFilterIds and the sparse collectors treat as
        // "no restriction" rather than "no matches".
        if (filter is null)
            return Result.Success<HashSet<ulong>?>(null);

        PayloadSchema schema = GetOrCreateSchema(collectionId);

        // The indexed path is tried first. Any error from it, including the internal "unindexed"
        // signal, sends control to the full scan below.
        Result<HashSet<ulong>?> indexed = TryResolveIndexedFilter(collectionId, filter, schema);
        if (indexed.IsSuccess(out HashSet<ulong>? ids, out _))
            return Result.Success<HashSet<ulong>?>(ids);

        // The scan evaluates the filter against every point's payload and stops at the first error
        // from the evaluator.
        var set = new HashSet<ulong>();
        foreach (ulong pointId in IdsOf(collectionId))
        {
            if (!_points.TryGet(collectionId, pointId, out VectorPointRecord? point) || point is null)
                continue;

            PayloadDocument payload = GetPayload(collectionId, point.PointId);
            Result<bool> match = PayloadFilterEvaluator.TryMatch(filter, payload, schema);
            if (!match.IsSuccess(out bool ok, out IError? mErr))
                return Result.Error<HashSet<ulong>?>(mErr!);

            if (ok)
                set.Add(point.PointId);
        }

        return Result.Success<HashSet<ulong>?>(set);
    }

    private Result<HashSet<ulong>?> TryResolveIndexedFilter(uint collectionId, PayloadFilter filter,
        PayloadSchema schema)
    {
        // Matching the filter against an empty document is a quick schema check. An unknown-field
        // or wrong-type code ends the indexed attempt before any index is read.
        Result<bool> schemaProbe = PayloadFilterEvaluator.TryMatch(filter, PayloadDocument.Empty, schema);
        bool fieldMissing = schemaProbe.IsError(out IError? probeErr)
                            && probeErr!.Code is "MVT_PAYLOAD_FIELD" or "MVT_PAYLOAD_TYPE";
        if (fieldMissing)
            return Result.Error<HashSet<ulong>?>(probeErr!);

        // Leaf filters each use one index, while And, Or and Not recurse. A single unindexed leaf
        // anywhere therefore fails the whole indexed resolution.
        switch (filter)
        {
            case PayloadEqFilter eq:
                return ResolveEq(collectionId, eq);
            case PayloadInFilter inn:
                return ResolveIn(collectionId, inn);
            case PayloadRangeFilter range:
                return ResolveRange(collectionId, range);
            case PayloadAndFilter and:
                return ResolveAnd(collectionId, and, schema);
            case PayloadOrFilter or:
                return ResolveOr(collectionId, or, schema);
            case PayloadNotFilter not:
                return ResolveNot(collectionId, not, schema);
            default:
                return Result.Error<HashSet<ulong>?>(
                    VectorErrors.Argument($"Unsupported filter type {filter.GetType().Name}."));
        }
    }

    private Result<HashSet<ulong>?> ResolveEq(uint collectionId, PayloadEqFilter eq)
    {
        // The "unindexed" error only tells the caller to fall back to scanning. A value with no
        // index entries yields an empty set, not an error.
        if (!_indexes.TryGetValue((collectionId, eq.Field), out PayloadSecondaryIndex? index))
            return Result.Error<HashSet<ulong>?>(VectorErrors.Argument("unindexed"));

        IReadOnlyCollection<ulong>? ids = index.TryLookup(eq.Value);
        return Result.Success<HashSet<ulong>?>(ids is null ? [] : new HashSet<ulong>(ids));
    }

    private Result<HashSet<ulong>?> ResolveIn(uint collectionId, PayloadInFilter inn)
    {
        if (!_indexes.TryGetValue((collectionId, inn.Field), out PayloadSecondaryIndex? index))
            return Result.Error<HashSet<ulong>?>(VectorErrors.Argument("unindexed"));

        // Takes the union of the ids for every listed value. For In [a, b] with a → {1,2} and b →
        // {2,7}, the result is {1,2,7}; values with no entries add nothing.
        var union = new HashSet<ulong>();
        foreach (PayloadValue value in inn.Values)
        {
            IReadOnlyCollection<ulong>? ids = index.TryLookup(value);
            if (ids is not null)
                union.UnionWith(ids);
        }

        return Result.Success<HashSet<ulong>?>(union);
    }

    private Result<HashSet<ulong>?> ResolveRange(uint collectionId, PayloadRangeFilter range)
    {
        if (!_indexes.TryGetValue((collectionId, range.Field), out PayloadSecondaryIndex? index))
            return Result.Error<HashSet<ulong>?>(VectorErrors.Argument("unindexed"));

        // Both bounds are inclusive, and the range lookup itself is done by the index.
        return Result.Success<HashSet<ulong>?>(index.LookupRange(range.MinInclusive, range.MaxInclusive));
    }

    private Result<HashSet<ulong>?> ResolveAnd(uint collectionId, PayloadAndFilter and, PayloadSchema schema)
    {
        // acc stays null until the first child is resolved, so an And with no children returns the
        // empty set.
        HashSet<ulong>? acc = null;
        foreach (PayloadFilter child in and.Children)
        {
            Result<HashSet<ulong>?> r = TryResolveIndexedFilter(collectionId, child, schema);
            if (!r.IsSuccess(out HashSet<ulong>? childSet, out IError? err))
                return Result.Error<HashSet<ulong>?>(err!);

            if (acc is null)
            {
                // The first child's set is copied, so IntersectWith only changes a set this method
                // owns and never the set the child lookup returned.
                var copy = new HashSet<ulong>();
                foreach (ulong id in childSet!)
                    copy.Add(id);

                acc = copy;
            }
            else
                acc.IntersectWith(childSet!);
        }

        return Result.Success<HashSet<ulong>?>(acc ?? []);
    }

    private Result<HashSet<ulong>?> ResolveOr(uint collectionId, PayloadOrFilter or, PayloadSchema schema)
    {
        // Starts empty and adds the ids of each child, so an Or with no children matches nothing.
        var acc = new HashSet<ulong>();
        foreach (PayloadFilter child in or.Children)
        {
            Result<HashSet<ulong>?> r = TryResolveIndexedFilter(collectionId, child, schema);
            if (!r.IsSuccess(out HashSet<ulong>? childSet, out IError? err))
                return Result.Error<HashSet<ulong>?>(err!);

            acc.UnionWith(childSet!);
        }

        return Result.Success<HashSet<ulong>?>(acc);
    }

    private Result<HashSet<ulong>?> ResolveNot(uint collectionId, PayloadNotFilter not, PayloadSchema schema)
    {
        Result<HashSet<ulong>?> childResolved = TryResolveIndexedFilter(collectionId, not.Child, schema);
        if (!childResolved.IsSuccess(out HashSet<ulong>? childSet, out IError? childErr))
            return Result.Error<HashSet<ulong>?>(childErr!);

        // The complement is taken against every id in the collection, including expired points not
        // yet deleted. Example: ids {1,2,3,4} with child {2} give {1,3,4}.
        var universe = new HashSet<ulong>(IdsOf(collectionId));
        universe.ExceptWith(childSet!);
        return Result.Success<HashSet<ulong>?>(universe);
    }

    /// <summary>Ids matching filter (or all ids when filter null).</summary>
    public Result<List<ulong>> TryMatchFilterIds(uint collectionId, PayloadFilter? filter)
    {
        Result<HashSet<ulong>?> resolved = TryResolveFilterCandidates(collectionId, filter);
        if (!resolved.IsSuccess(out HashSet<ulong>? set, out IError? err))
            return Result.Error<List<ulong>>(err!);

        // A null set from resolution means there was no filter, so every id in the collection is
        // returned. In both cases the ids come back in ascending order.
        return Result.Success((set ?? new HashSet<ulong>(IdsOf(collectionId))).OrderBy(id => id).ToList());
    }

    /// <summary>Immutable list of catalog rows.</summary>
    public ImmutableArray<VectorCatalogEntry> SnapshotCollections() => _catalog.Snapshot();

    /// <summary>Immutable point list across all collections.</summary>
    public ImmutableArray<VectorPointRecord> SnapshotPoints()
        => ImmutableArray.ToImmutableArray(_points.Values
            .OrderBy(p => p.PointId)
            .Select(Materialize));

    /// <summary>Borrowed-style dense corpus for zero-copy ANN exact search (drops scalar clones).</summary>
    public VectorPinnedDenseCorpus SnapshotPinnedDense()
    {
        // Builds one isolated copy of each collection slab that has at least one point, plus each
        // point's offset into that copy. Exact search can then read vectors without cloning them
        // per point.
        var slabs = new Dictionary<uint, float[]>();
        var dims = new Dictionary<uint, int>();
        var entries = new List<(ulong PointId, uint CollectionId, int Offset)>(_points.PointCount);
        foreach (VectorPointRecord point in _points.Values.OrderBy(p => p.PointId))
        {
            // Points with no slab offset have no dense data in a slab, so they are left out of the
            // corpus.
            if (_slabs.TryGetValue(point.CollectionId, out VectorEmbeddingSlab? slab)
                && slab.TryGetOffset(point.PointId, out int offset))
            {
                if (!slabs.ContainsKey(point.CollectionId))
                {
                    // The copy is taken once per collection, on the first point seen for it; later
                    // points reuse the same array.
                    slabs[point.CollectionId] = slab.IsolatedCopy();
                    dims[point.CollectionId] = slab.Dimensions;
                }

                entries.Add((point.PointId, point.CollectionId, offset));
            }
        }

        return new VectorPinnedDenseCorpus(slabs, dims, entries);
    }

    /// <summary>Compacts all collection slabs; rebuilds ANN when offsets moved.</summary>
    public int CompactAllSlabs()
    {
        // Returns how many slabs actually compacted. A slab whose Compact returns false keeps its
        // ANN indexes unchanged.
        var compacted = 0;
        foreach (uint cid in _slabs.Keys.ToArray())
        {
            VectorEmbeddingSlab slab = SlabOf(cid);
            if (!slab.Compact())
                continue;

            compacted++;
            // Compaction moves offsets, so indexes that point at the old positions are rebuilt.
            RebuildAnnAfterCompact(cid);
        }

        return compacted;
    }

    private void RebuildAnnAfterCompact(uint collectionId)
    {
        // rows is collected at most once and shared by whichever of the three host kinds needs it.
        IReadOnlyList<AnnExactCandidate>? rows = null;
        if (_annHosts.TryGetValue(collectionId, out VectorCollectionAnnHost? host))
        {
            // The HNSW host is reattached to the slab even when it isn't ready, so its embedding
            // reference follows the compacted data.
            AttachSlab(host, collectionId);
            if (host.Ready)
            {
                rows = CollectCandidates(collectionId, null);
                host.Rebuild(rows);
            }
        }

        if (_ivfHosts.TryGetValue(collectionId, out VectorCollectionIvfHost? ivf) && ivf.Ready)
        {
            rows ??= CollectCandidates(collectionId, null);
            ivf.Rebuild(rows);
            // The IVF host records the slab's current mapped pointer, so MaintainIvfOnUpsert can
            // later confirm the index still matches the mapping.
            ivf.MappedGeneration = SlabOf(collectionId).MappedPointer;
        }

        if (_diskAnnHosts.TryGetValue(collectionId, out VectorCollectionDiskAnnHost? diskAnn) && diskAnn.Ready)
        {
            rows ??= CollectCandidates(collectionId, null);
            diskAnn.Rebuild(rows);
        }
    }

    /// <summary>Immutable list of point records without embedded dense (ids + payload only).</summary>
    public ImmutableArray<VectorPointRecord> SnapshotPointsForPrimary() =>
        ImmutableArray.ToImmutableArray(_points.Values
            .OrderBy(p => p.PointId)
            .Select(p => _slabs.TryGetValue(p.CollectionId, out VectorEmbeddingSlab? slab)
                         && slab.TryGetOffset(p.PointId, out int _)
                ? p with { Dense = [] }
                : Materialize(p)));

    /// <summary>Payload schema rows for checkpoint section.</summary>
    public ImmutableArray<VectorPayloadSchemaEntry> SnapshotPayloadSchema()
    {
        var list = new List<VectorPayloadSchemaEntry>();
        // Rows are grouped by ascending collection id. Within a collection, field order comes from
        // that schema's Snapshot.
        foreach ((uint cid, PayloadSchema schema) in _schemas.OrderBy(kv => kv.Key))
        {
            foreach ((string name, PayloadFieldKind kind) in schema.Snapshot())
                list.Add(new VectorPayloadSchemaEntry(cid, name, PayloadMapper.ToWire(kind)));
        }

        return ImmutableArray.ToImmutableArray(list);
    }

    /// <summary>Payload cells per point.</summary>
    public ImmutableArray<VectorPayloadRecord> SnapshotPayloads()
    {
        var list = new List<VectorPayloadRecord>();
        // Rows are ordered by point id. Empty documents are omitted, so a point without a payload
        // has no row.
        foreach (KeyValuePair<VectorPointKey, PayloadDocument> kv in _points.PayloadEntries.OrderBy(kv => kv.Key.PointId))
        {
            VectorPointKey key = kv.Key;
            PayloadDocument doc = kv.Value;
            if (!doc.IsEmpty)
                list.Add(new VectorPayloadRecord(key.PointId, PayloadMapper.ToCells(doc), key.CollectionId));
        }

        return ImmutableArray.ToImmutableArray(list);
    }

    /// <summary>Indexed payload fields as (collection_id, field) keys.</summary>
    public ImmutableArray<(uint CollectionId, string FieldName)> SnapshotIndexedFields() =>
        ImmutableArray.ToImmutableArray(_indexes.Keys
            .OrderBy(k => k.CollectionId)
            .ThenBy(k => k.Field, StringComparer.Ordinal)
            .Select(k => (k.CollectionId, k.Field)));

    /// <summary>HNSW configuration rows for checkpoint.</summary>
    public ImmutableArray<VectorHnswConfigEntry> SnapshotHnswConfigs() =>
        ImmutableArray.ToImmutableArray(_annHosts
            .OrderBy(kv => kv.Key)
            .Select(kv => kv.Value.ToConfigEntry(kv.Key)));

    /// <summary>IVF/IVF-PQ configuration rows for checkpoint.</summary>
    public ImmutableArray<VectorIvfConfigEntry> SnapshotIvfConfigs() =>
        ImmutableArray.ToImmutableArray(_ivfHosts
            .OrderBy(kv => kv.Key)
            .Select(kv => kv.Value.ToConfigEntry(kv.Key)));

    /// <summary>Resolves collection/tenant scope ids for backup export.</summary>
    public Result<HashSet<uint>> TryResolveScopeIds(string? collectionName, string? tenantName)
    {
        // A collection name takes precedence; the tenant name is used only when no collection name
        // is given.
        if (!string.IsNullOrWhiteSpace(collectionName))
        {
            Result<VectorCatalogEntry> one = TryResolveCollection(collectionName);
            if (!one.IsSuccess(out VectorCatalogEntry? entry, out IError? err))
                return Result.Error<HashSet<uint>>(err!);

            return Result.Success(new HashSet<uint> { entry.CollectionId });
        }

        if (!string.IsNullOrWhiteSpace(tenantName))
        {
            if (!_tenants.TryResolveTenantId(tenantName, out uint tenantId))
                return Result.Error<HashSet<uint>>(VectorErrors.Tenant(
                    $"Unknown tenant '{tenantName}'. Hint: TryRegisterTenant first."));

            // A known tenant with no bound collections yields an empty set, not an error.
            return Result.Success(new HashSet<uint>(_tenants.CollectionsForTenant(tenantId)));
        }

        return Result.Error<HashSet<uint>>(VectorErrors.Argument(
            "Scoped backup needs CollectionName or TenantName."));
    }

    /// <summary>Validates configure-HNSW before WAL.</summary>
    public Result TryPlanConfigureHnsw(string collectionName, AnnHnswParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // Only the argument's presence and the collection's existence are checked here.
        if (!_catalog.ContainsName(collectionName))
            return Result.Error(VectorErrors.Collection($"Unknown collection '{collectionName}'."));

        return Result.Success();
    }

    /// <summary>Validates configure-IVF before WAL.</summary>
    public Result TryPlanConfigureIvf(string collectionName, AnnIvfParameters ivfParameters, AnnPqParameters? pqParameters)
    {
        ArgumentNullException.ThrowIfNull(ivfParameters);
        if (!_catalog.TryGetId(collectionName, out uint cid))
            return Result.Error(VectorErrors.Collection($"Unknown collection '{collectionName}'."));

        if (pqParameters is not null)
        {
            VectorCatalogEntry cat = _catalog.Get(cid);
            // PQ needs the dimensions to divide evenly by the subspace count. For example, 128
            // dimensions with 16 subspaces gives 8 per subspace, while 100 with 16 is rejected.
            if (cat.Dimensions % pqParameters.Subspaces != 0)
                return Result.Error(VectorErrors.Argument(
                    $"Collection dimensions {cat.Dimensions} must be divisible by PQ Subspaces {pqParameters.Subspaces}."));
        }

        return Result.Success();
    }

    /// <summary>Returns ANN host when configured (test seam).</summary>
    public bool TryGetAnnHost(uint collectionId, out VectorCollectionAnnHost? host)
    {
        return _annHosts.TryGetValue(collectionId, out host);
    }

    /// <summary>Returns IVF host when configured (test seam).</summary>
    public bool TryGetIvfHost(uint collectionId, out VectorCollectionIvfHost? host)
    {
        return _ivfHosts.TryGetValue(collectionId, out host);
    }

    /// <summary>True when any ANN index (HNSW, IVF, or DiskANN) is configured for the collection.</summary>
    public bool HasAnnConfigured(uint collectionId) =>
        _annHosts.ContainsKey(collectionId) || _ivfHosts.ContainsKey(collectionId) || _diskAnnHosts.ContainsKey(collectionId);

    /// <summary>True when ready HNSW/IVF/DiskANN already matches the requested flag.</summary>
    public bool AnnReadyAlready(uint collectionId, bool ready)
    {
        // A staged index for this collection forces false, so the Ready op is still written and
        // applied, and can install the staged index.
        bool staged = _stagedHnswCollectionId == collectionId || _stagedIvfCollectionId == collectionId;
        if (staged)
            return false;

        // Hosts are checked in HNSW, IVF, DiskANN order. With no host at all the answer is false.
        if (_annHosts.TryGetValue(collectionId, out VectorCollectionAnnHost? ann))
            return ann.Ready == ready;

        if (_ivfHosts.TryGetValue(collectionId, out VectorCollectionIvfHost? ivf))
            return ivf.Ready == ready;

        if (_diskAnnHosts.TryGetValue(collectionId, out VectorCollectionDiskAnnHost? disk))
            return disk.Ready == ready;

        return false;
    }

    /// <summary>Estimated heap bytes for one collection's graph or IVF lists.</summary>
    public Result<long> TryEstimateAnnMemoryBytes(uint collectionId)
    {
        // Readiness is not considered here, unlike in EstimateResidentAnnBytes; for DiskANN the
        // resident estimate is reported.
        if (_annHosts.TryGetValue(collectionId, out VectorCollectionAnnHost? hnsw))
            return Result.Success(hnsw.EstimateMemoryBytes());

        if (_ivfHosts.TryGetValue(collectionId, out VectorCollectionIvfHost? ivf))
            return Result.Success(ivf.EstimateMemoryBytes());

        if (_diskAnnHosts.TryGetValue(collectionId, out VectorCollectionDiskAnnHost? disk))
            return Result.Success(disk.EstimateResidentBytes());

        return Result.Error<long>(VectorErrors.IndexNotReady(
            $"No ANN configured for collection_id {collectionId}. Hint: TryConfigureHnsw/Ivf/DiskAnn."));
    }

    /// <summary>Applies configure-HNSW without WAL (replay/tests single-writer only).</summary>
    public Result ApplyConfigureHnswInMemory(uint collectionId, AnnHnswParameters parameters, bool ready)
    {
        return ApplyConfigureHnswInMemory(collectionId, parameters, ready, rebuild: true);
    }

    /// <summary>Applies configure-HNSW; skips graph build when rebuild is false (e.g. restore before points).</summary>
    public Result ApplyConfigureHnswInMemory(uint collectionId, AnnHnswParameters parameters, bool ready, bool rebuild)
    {
        if (!_catalog.ContainsId(collectionId))
            return Result.Error(VectorErrors.Collection($"Unknown collection_id {collectionId}."));

        // Configuring HNSW drops any IVF or DiskANN host for the collection, so only one ANN kind
        // remains.
        _ivfHosts.Remove(collectionId);
        _diskAnnHosts.Remove(collectionId);
        var host = new VectorCollectionAnnHost(
            (AnnMetric)_catalog.Get(collectionId).Metric,
            parameters,
            ready: false);
        // The slab is attached before building, so the index reads its embeddings from the slab.
        AttachSlab(host, collectionId);
        if (rebuild)
        {
            // With rebuild, the graph is built over all live candidates, with progress reported
            // through the file port. A build error returns before the new host is stored.
            Result rebuilt = host.RebuildWithProgress(CollectCandidates(collectionId, null),
                VectorAnnBuildProgress.Create(_files));
            if (rebuilt.IsError(out IError? rebuildErr))
                return Result.Error(rebuildErr!);
        }

        // Ready needs both flags. Seeding passes rebuild false, so it stores a host that is not
        // ready.
        host.Ready = ready && rebuild;
        _annHosts[collectionId] = host;
        return Result.Success();
    }

    /// <summary>Progress callback reporting ANN build done/total (done == total completes). Shared with recovery rebuild.</summary>
    internal static Action<long, long>? CreateAnnBuildProgressReporter(IFileAccessPort? files = null) =>
        VectorAnnBuildProgress.Create(files);

    /// <summary>Applies configure-IVF(+PQ) without WAL.</summary>
    public Result ApplyConfigureIvfInMemory(uint collectionId, AnnIvfParameters ivfParameters, AnnPqParameters? pqParameters, bool ready)
    {
        if (!_catalog.ContainsId(collectionId))
            return Result.Error(VectorErrors.Collection($"Unknown collection_id {collectionId}."));

        // As with HNSW configuration, the other two host kinds are removed first.
        _annHosts.Remove(collectionId);
        _diskAnnHosts.Remove(collectionId);
        var host = new VectorCollectionIvfHost(
            (AnnMetric)_catalog.Get(collectionId).Metric,
            ivfParameters,
            pqParameters,
            ready: false);
        // IVF is always trained from the current candidates, even during seeding. A build error
        // returns before the host is stored.
        IReadOnlyList<AnnExactCandidate> all = CollectCandidates(collectionId, null);
        Result rebuilt = host.Rebuild(all);
        if (rebuilt.IsError(out IError? rebuildErr))
            return Result.Error(rebuildErr!);

        host.Ready = ready;
        _ivfHosts[collectionId] = host;
        return Result.Success();
    }

    private void SeedAnnHosts(VectorPrimaryImage.Snapshot snapshot)
    {
        foreach (VectorHnswConfigEntry cfg in snapshot.HnswConfigs)
        {
            // Rows with invalid parameters are skipped silently. Valid rows create an HNSW host
            // without building a graph.
            Result<AnnHnswParameters> p = AnnHnswParameters.TryCreate(cfg.M, cfg.EfConstruction, cfg.EfSearch,
                cfg.ExtendCandidates, cfg.ExtendPrune, cfg.KeepPrunedConnections);
            if (p.IsSuccess(out AnnHnswParameters? hp, out _))
                ApplyConfigureHnswInMemory(cfg.CollectionId, hp!, cfg.Ready, rebuild: false);
        }

        foreach (VectorIvfConfigEntry cfg in snapshot.IvfConfigs)
        {
            Result<AnnIvfParameters> p = AnnIvfParameters.TryCreate(cfg.Nlist, cfg.Nprobe);
            if (!p.IsSuccess(out AnnIvfParameters? ip, out _))
                continue;

            AnnPqParameters? pq = null;
            // A PQ setting that fails validation skips the whole IVF configuration for that row
            // rather than falling back to plain IVF.
            if (cfg.HasPq)
            {
                Result<AnnPqParameters> pqOk = AnnPqParameters.TryCreate(cfg.Subspaces, cfg.CodebookSize, cfg.Residual);
                if (!pqOk.IsSuccess(out pq, out _))
                    continue;
            }

            ApplyConfigureIvfInMemory(cfg.CollectionId, ip!, pq, cfg.Ready);
        }
    }

    /// <summary>
    /// Configure from the WAL always requests ready. Tuple item 1 is the collection id, and the
    /// rest follow TryCreate's order.
    /// </summary>
    private Result ApplyConfigureHnsw(byte[] payload)
    {
        Result<(uint, int, int, int, bool, bool, bool)> decoded =
            VectorWalCodec.TryDecodeConfigureHnsw(payload);
        if (!decoded.IsSuccess(out (uint, int, int, int, bool, bool, bool) cfg, out IError? derr))
            return Result.Error(derr!);

        Result<AnnHnswParameters> parms = AnnHnswParameters.TryCreate(cfg.Item2, cfg.Item3, cfg.Item4, cfg.Item5, cfg.Item6, cfg.Item7);
        if (!parms.IsSuccess(out AnnHnswParameters? p, out IError? perr))
            return Result.Error(perr!);

        return ApplyConfigureHnswInMemory(cfg.Item1, p!, ready: true);
    }

    private Result ApplyConfigureIvf(byte[] payload)
    {
        Result<(uint, int, int, int, int, bool)> decoded =
            VectorWalCodec.TryDecodeConfigureIvf(payload);
        if (!decoded.IsSuccess(out (uint, int, int, int, int, bool) cfg, out IError? derr))
            return Result.Error(derr!);

        Result<AnnIvfParameters> parms = AnnIvfParameters.TryCreate(cfg.Item2, cfg.Item3);
        if (!parms.IsSuccess(out AnnIvfParameters? iv, out IError? iverr))
            return Result.Error(iverr!);

        AnnPqParameters? pq = null;
        // A positive subspace count in item 4 turns on PQ, with item 5 as the codebook size and
        // item 6 as the residual flag. Zero means plain IVF.
        if (cfg.Item4 > 0)
        {
            Result<AnnPqParameters> pqOk = AnnPqParameters.TryCreate(cfg.Item4, cfg.Item5, cfg.Item6);
            if (!pqOk.IsSuccess(out pq, out IError? pqerr))
                return Result.Error(pqerr!);
        }

        return ApplyConfigureIvfInMemory(cfg.Item1, iv!, pq, ready: true);
    }

    private Result ApplySetAnnReady(byte[] payload)
    {
        Result<(uint CollectionId, bool Ready)> decoded = VectorWalCodec.TryDecodeSetAnnReady(payload);
        if (!decoded.IsSuccess(out (uint CollectionId, bool Ready) v, out IError? err))
            return Result.Error(err!);

        if (_annHosts.TryGetValue(v.CollectionId, out VectorCollectionAnnHost? ann))
        {
            if (v.Ready)
            {
                // A graph staged for this collection is installed as it is, instead of being
                // rebuilt here.
                if (TryInstallStagedHnsw(v.CollectionId, ann))
                    return Result.Success();

                // Without a staged graph, the index is rebuilt from all current candidates.
                IReadOnlyList<AnnExactCandidate> rows = CollectCandidates(v.CollectionId, null);
                return ann.Rebuild(rows);
            }

            // Turning readiness off only clears the flag; the built index stays in the host.
            ann.Ready = false;
            return Result.Success();
        }

        if (_ivfHosts.TryGetValue(v.CollectionId, out VectorCollectionIvfHost? ivf))
        {
            if (v.Ready)
            {
                if (TryInstallStagedIvf(v.CollectionId, ivf))
                    return Result.Success();

                IReadOnlyList<AnnExactCandidate> rows = CollectCandidates(v.CollectionId, null);
                return ivf.Rebuild(rows);
            }

            ivf.Ready = false;
            return Result.Success();
        }

        if (_diskAnnHosts.TryGetValue(v.CollectionId, out VectorCollectionDiskAnnHost? diskAnn))
        {
            if (v.Ready)
                return RebuildDiskAnn(v.CollectionId, diskAnn);

            diskAnn.Ready = false;
            return Result.Success();
        }

        // A Ready op for a collection with no ANN host of any kind is an error.
        return Result.Error(VectorErrors.IndexNotReady(
            $"No ANN configured for collection_id {v.CollectionId}. Hint: TryConfigureHnsw/Ivf/DiskAnn."));
    }

    /// <summary>Stages a graph built off the primary lock at the Ready WAL position; co-durable at the next WAL FUA.</summary>
    public void StageHnswRebuild(uint collectionId, AnnHnswIndex index)
    {
        // Staging HNSW discards any staged IVF build, so at most one staged index waits for its
        // Ready op.
        _stagedHnswCollectionId = collectionId;
        _stagedHnswIndex = index;
        _stagedIvfCollectionId = null;
        _stagedIvfIndex = null;
        _stagedIvfQuantizer = null;
    }

    /// <summary>Stages an IVF graph (+PQ) built off the primary lock at the Ready WAL position.</summary>
    public void StageIvfRebuild(uint collectionId, AnnIvfIndex index, AnnProductQuantizer quantizer)
    {
        _stagedIvfCollectionId = collectionId;
        _stagedIvfIndex = index;
        _stagedIvfQuantizer = quantizer;
        _stagedHnswCollectionId = null;
        _stagedHnswIndex = null;
    }

    private bool TryInstallStagedHnsw(uint collectionId, VectorCollectionAnnHost host)
    {
        // Only a graph staged for this exact collection is installed; otherwise the caller
        // rebuilds.
        if (_stagedHnswCollectionId != collectionId || _stagedHnswIndex is null)
            return false;

        host.Install(_stagedHnswIndex, ready: true);
        // The slab is reattached after Install, so the installed graph reads the collection's
        // current embeddings.
        AttachSlab(host, collectionId);
        // Staging is cleared, so a later Ready op rebuilds instead of installing the same graph
        // again.
        _stagedHnswCollectionId = null;
        _stagedHnswIndex = null;
        return true;
    }

    private bool TryInstallStagedIvf(uint collectionId, VectorCollectionIvfHost host)
    {
        if (_stagedIvfCollectionId != collectionId || _stagedIvfIndex is null)
            return false;

        // The staged quantizer is installed together with the index, and the host is marked ready.
        host.Install(_stagedIvfIndex, _stagedIvfQuantizer, true);
        _stagedIvfCollectionId = null;
        _stagedIvfIndex = null;
        _stagedIvfQuantizer = null;
        return true;
    }

    private void ClearStagedAnn()
    {
        _stagedHnswCollectionId = null;
        _stagedHnswIndex = null;
        _stagedIvfCollectionId = null;
        _stagedIvfIndex = null;
        _stagedIvfQuantizer = null;
    }

    private Result ApplyRegister(byte[] payload)
    {
        Result<VectorCatalogEntry> entry = VectorWalCodec.TryDecodeRegisterCollection(payload);
        if (!entry.IsSuccess(out VectorCatalogEntry? e, out IError? err))
            return Result.Error(err!);

        // The catalog decides whether the entry is accepted. The schema and the point bucket are
        // created only after it accepts.
        Result reg = _catalog.TryRegister(e!);
        if (reg.IsError(out IError? regErr))
            return Result.Error(regErr!);

        _schemas[e!.CollectionId] = new PayloadSchema();
        _points.EnsureCollection(e.CollectionId);
        return Result.Success();
    }

    private Result ApplyUpsert(byte[] payload)
    {
        Result<(VectorPointRecord, ImmutableArray<VectorPayloadCell>, ImmutableArray<(string, float)>)> decoded =
            VectorWalCodec.TryDecodeUpsertPoint(payload);
        if (!decoded.IsSuccess(out (VectorPointRecord,
                ImmutableArray<VectorPayloadCell>,
                ImmutableArray<(string, float)>) tuple, out IError? err))
            return Result.Error(err!);

        // An upsert into an unknown collection is rejected as a WAL frame error.
        if (!_catalog.ContainsId(tuple.Item1.CollectionId))
            return Result.Error(VectorErrors.WalFrame(
                $"UpsertPoint references unknown collection_id {tuple.Item1.CollectionId}."));

        // Old index entries are removed while the old payload is still stored, because
        // UnindexPoint reads the stored payload.
        UnindexPoint(tuple.Item1.CollectionId, tuple.Item1.PointId);
        // The previous sparse vector is captured before it is replaced, so the postings can be
        // updated as a difference.
        SparseVector oldSparse = GetSparse(tuple.Item1.CollectionId, tuple.Item1.PointId);
        // An existing point is first uncounted and removed from the id list. Re-adding it below
        // leaves the count unchanged for a replacement and raises it by one for a new point.
        if (_points.Contains(tuple.Item1.CollectionId, tuple.Item1.PointId))
        {
            _points.AdjustCount(tuple.Item1.CollectionId, -1);
            IdsOf(tuple.Item1.CollectionId).Remove(tuple.Item1.PointId);
        }

        // Dense values go into the slab before the stub is written, and InternDense normalizes
        // them for cosine collections.
        InternDense(tuple.Item1);
        PutPointStub(tuple.Item1.CollectionId, tuple.Item1.PointId);
        _points.AdjustCount(tuple.Item1.CollectionId, 1);
        IdsOf(tuple.Item1.CollectionId).Add(tuple.Item1.PointId);

        PayloadDocument doc = PayloadMapper.ToDocument(tuple.Item2);
        // An empty payload removes any stored document instead of storing an empty one.
        if (doc.IsEmpty)
            _points.RemovePayload(tuple.Item1.CollectionId, tuple.Item1.PointId);
        else
            _points.SetPayload(tuple.Item1.CollectionId, tuple.Item1.PointId, doc);

        Result sparseOk = ApplySparseTerms(tuple.Item1.CollectionId, tuple.Item1.PointId, tuple.Item3);
        if (sparseOk.IsError(out IError? sparseErr))
            return Result.Error(sparseErr!);

        // Postings move from the captured old vector to whatever ApplySparseTerms has now stored.
        _sparsePostings.Upsert(tuple.Item1.CollectionId, tuple.Item1.PointId,
            oldSparse, GetSparse(tuple.Item1.CollectionId, tuple.Item1.PointId));

        // The new payload values are indexed, and then the configured ANN host, if any, is
        // updated.
        IndexPoint(tuple.Item1.PointId, tuple.Item1.CollectionId, doc);
        return MaintainAnnOnUpsert(tuple.Item1);
    }

    private Result MaintainAnnOnUpsert(VectorPointRecord point)
    {
        // HNSW is maintained whether or not it is ready, but only when the slab holds an offset
        // for the point. IVF and DiskANN are maintained only when ready.
        VectorEmbeddingSlab slab = SlabOf(point.CollectionId);
        if (_annHosts.TryGetValue(point.CollectionId, out VectorCollectionAnnHost? ann))
        {
            AttachSlab(ann, point.CollectionId);
            if (!slab.TryGetOffset(point.PointId, out int offset))
                return Result.Success();

            return ann.MaintainUpsertAtOffset(point.PointId, offset);
        }

        if (_ivfHosts.TryGetValue(point.CollectionId, out VectorCollectionIvfHost? ivf) && ivf.Ready)
            return MaintainIvfOnUpsert(ivf, slab, point);

        if (_diskAnnHosts.TryGetValue(point.CollectionId, out VectorCollectionDiskAnnHost? diskAnn) && diskAnn.Ready)
            return diskAnn.MaintainUpsert(point.PointId,
                new VectorPointEmbeddingSource(this, point.CollectionId), slab.Dimensions);

        return Result.Success();
    }

    private Result MaintainIvfOnUpsert(VectorCollectionIvfHost ivf, VectorEmbeddingSlab slab, VectorPointRecord point)
    {
        // A compact moves the whole mapping, so an IVF built against an older mapping is rebuilt
        // rather than assigned incrementally.
        bool stalePointer = slab.IsMapped && slab.MappedPointer != 0 &&
                            ivf.MappedGeneration != 0 && ivf.MappedGeneration != slab.MappedPointer;
        // Example: IVF generation A while the slab is now mapped at B, both nonzero, triggers a
        // full rebuild and sets the generation to B. A zero on either side skips this check.
        if (stalePointer)
        {
            Result rebuilt = ivf.Rebuild(CollectCandidates(point.CollectionId, null));
            ivf.MappedGeneration = slab.MappedPointer;
            return rebuilt;
        }

        // For a mapped slab, the current pointer is recorded as the IVF generation before the
        // incremental assignment.
        if (slab.IsMapped)
            ivf.MappedGeneration = slab.MappedPointer;

        return ivf.MaintainUpsert(ToCandidate(point));
    }

    private Result ApplySparseTerms(uint collectionId, ulong pointId, ImmutableArray<(string Term, float Weight)> terms)
    {
        // No terms means the point's sparse vector is removed and its estimated bytes are taken
        // off the collection counter.
        if (terms.IsDefaultOrEmpty)
        {
            AdjustSparseBytes(collectionId, -EstimateSparseBytes(GetSparse(collectionId, pointId)));
            _points.RemoveSparse(collectionId, pointId);
            return Result.Success();
        }

        Result<SparseVector> sp = SparseVector.TryCreate(terms);
        if (!sp.IsSuccess(out SparseVector? sparse, out IError? err))
            return Result.Error(err!);

        // The old size is read before the write, so the counter moves by the difference. For
        // example, 10 old terms (240 bytes) replaced by 4 terms (96 bytes) gives −144.
        long oldBytes = EstimateSparseBytes(GetSparse(collectionId, pointId));
        // Terms that pass validation but produce an empty vector are treated the same as no terms.
        if (sparse!.IsEmpty)
        {
            _points.RemoveSparse(collectionId, pointId);
            AdjustSparseBytes(collectionId, -oldBytes);
        }
        else
        {
            _points.SetSparse(collectionId, pointId, sparse);
            AdjustSparseBytes(collectionId, EstimateSparseBytes(sparse) - oldBytes);
        }

        return Result.Success();
    }

    private void AdjustSparseBytes(uint collectionId, long delta)
    {
        // A collection with no counter starts at 0, and the result is clamped at 0, so a decrement
        // larger than the counter can't make it negative.
        long next = _collectionSparseBytes.GetValueOrDefault(collectionId) + delta;
        _collectionSparseBytes[collectionId] = Math.Max(0, next);
    }

    private void RebuildSparseByteCounters()
    {
        // Recomputes every counter from the stored sparse vectors, replacing whatever the
        // incremental updates had left.
        _collectionSparseBytes.Clear();
        foreach ((VectorPointKey key, SparseVector sparse) in _points.SparseEntries)
            AdjustSparseBytes(key.CollectionId, EstimateSparseBytes(sparse));
    }

    private Result ApplyDelete(byte[] payload)
    {
        Result<(ulong, uint?)> decoded = VectorWalCodec.TryDecodeDeletePoint(payload);
        if (!decoded.IsSuccess(out (ulong, uint?) key, out IError? err))
            return Result.Error(err!);

        // With a collection id, only that bucket's point is removed. Without one, the point is
        // removed from every collection that holds it.
        if (key.Item2 is uint collectionId)
            RemovePointUnlocked(collectionId, key.Item1);
        else
            RemovePointUnlocked(key.Item1);

        return Result.Success();
    }

    private Result ApplyDeletePoints(byte[] payload)
    {
        // A batch that fails to decode is rejected before any point is removed. Each decoded entry
        // follows the same rule as a single delete.
        Result<ImmutableArray<(ulong Id, uint? CollectionId)>> decoded = VectorWalCodec.TryDecodeDeletePoints(payload);
        if (!decoded.IsSuccess(out ImmutableArray<(ulong Id, uint? CollectionId)> entries, out IError? err))
            return Result.Error(err!);

        foreach ((ulong id, uint? cid) in entries)
        {
            if (cid is uint collectionId)
                RemovePointUnlocked(collectionId, id);
            else
                RemovePointUnlocked(id);
        }

        return Result.Success();
    }

    private void RemovePointUnlocked(ulong pointId)
    {
        if (!_points.TryGetOwners(pointId, out List<uint>? owners) || owners is null || owners.Count == 0)
        {
            ClearExpiryForPoint(pointId);
            return;
        }

        // The owners are copied to an array before removing, since each removal may change the
        // owner list.
        foreach (uint cid in owners.ToArray())
            RemovePointUnlocked(cid, pointId);
    }

    private void RemovePointUnlocked(uint collectionId, ulong pointId)
    {
        if (_points.TryGet(collectionId, pointId, out VectorPointRecord? p) && p is not null)
        {
            // ANN removal runs first, while the record still exists, on whichever host kind is
            // configured. IVF and DiskANN are updated only when ready.
            if (_annHosts.TryGetValue(p.CollectionId, out VectorCollectionAnnHost? ann))
                ann.MaintainDelete(pointId);
            else if (_ivfHosts.TryGetValue(p.CollectionId, out VectorCollectionIvfHost? ivf) && ivf.Ready)
                ivf.MaintainDelete(pointId);
            else if (_diskAnnHosts.TryGetValue(p.CollectionId, out VectorCollectionDiskAnnHost? diskAnn) && diskAnn.Ready)
                diskAnn.MaintainDelete(pointId);

            _points.AdjustCount(p.CollectionId, -1);
            IdsOf(p.CollectionId).Remove(pointId);
            // Sparse bytes and postings are updated from the stored vector before the record that
            // holds it is removed.
            SparseVector oldSparse = GetSparse(collectionId, pointId);
            AdjustSparseBytes(collectionId, -EstimateSparseBytes(oldSparse));
            _sparsePostings.Remove(p.CollectionId, pointId, oldSparse);
            SlabOf(p.CollectionId).Remove(pointId);
        }

        // These steps run whether or not the record was found. UnindexPoint must come before
        // RemoveRecord because it reads the stored payload.
        UnindexPoint(collectionId, pointId);
        _points.RemoveRecord(collectionId, pointId);
        ClearExpiryForPoint(collectionId, pointId);
    }

    private Result ApplyDefineField(byte[] payload)
    {
        Result<VectorPayloadSchemaEntry> se = VectorWalCodec.TryDecodeDefinePayloadField(payload);
        if (!se.IsSuccess(out VectorPayloadSchemaEntry? e, out IError? err))
            return Result.Error(err!);

        if (!_catalog.ContainsId(e!.CollectionId))
            return Result.Error(VectorErrors.WalFrame($"DefinePayloadField unknown collection_id {e.CollectionId}."));

        // The result of the schema's TryDefine becomes the result of the op.
        return GetOrCreateSchema(e.CollectionId).TryDefine(e.FieldName, PayloadMapper.ToModel(e.Kind));
    }

    private Result ApplyCreateIndex(byte[] payload)
    {
        Result<(uint, string)> k = VectorWalCodec.TryDecodeCreatePayloadIndex(payload);
        if (!k.IsSuccess(out (uint CollectionId, string FieldName) key, out IError? err))
            return Result.Error(err!);

        (uint cid, string field) = (key.CollectionId, key.FieldName);
        // Creating an index that already exists is a no-op, so replaying the op changes nothing.
        if (!_indexes.ContainsKey((cid, field)))
        {
            _indexes[(cid, field)] = new PayloadSecondaryIndex();
            // A new index is filled from its persisted file when one exists, otherwise by scanning
            // the collection's payloads.
            RebuildIndex((cid, field));
        }

        return Result.Success();
    }

    private PayloadSchema GetOrCreateSchema(uint collectionId)
    {
        // Creates and stores an empty schema for any id, including ids not in the catalog, so read
        // paths can add entries too.
        if (!_schemas.TryGetValue(collectionId, out PayloadSchema? schema))
        {
            schema = new PayloadSchema();
            _schemas[collectionId] = schema;
        }

        return schema;
    }

    private void UnindexPoint(uint collectionId, ulong pointId)
    {
        // An unknown point is ignored. Otherwise, each indexed payload field has this point's
        // stored value removed from its index.
        if (!_points.TryGet(collectionId, pointId, out VectorPointRecord? point) || point is null)
            return;

        foreach (KeyValuePair<string, PayloadValue> kv in GetPayload(collectionId, pointId).Fields)
        {
            string field = kv.Key;
            PayloadValue value = kv.Value;
            if (_indexes.TryGetValue((point.CollectionId, field), out PayloadSecondaryIndex? idx))
                idx.Remove(pointId, value);
        }
    }

    private void IndexPoint(ulong pointId, uint collectionId, PayloadDocument document)
    {
        // Only fields that have an index are touched; other fields in the document are ignored.
        foreach (KeyValuePair<string, PayloadValue> kv in document.Fields)
        {
            string field = kv.Key;
            PayloadValue value = kv.Value;
            if (_indexes.TryGetValue((collectionId, field), out PayloadSecondaryIndex? idx))
                idx.Index(pointId, value);
        }
    }

    private void RebuildAllIndexes()
    {
        // The keys are copied before iterating, and each index is rebuilt in turn.
        foreach ((uint cid, string field) in _indexes.Keys.ToArray())
            RebuildIndex((cid, field));
    }

    private void RebuildIndex((uint CollectionId, string Field) key)
    {
        PayloadSecondaryIndex idx = _indexes[key];
        // A persisted index that imports successfully is used instead of a scan.
        if (TryLoadPersistedIndex(key, idx))
            return;

        // Otherwise the index is cleared and refilled from every point in the collection that has
        // a value for the field.
        idx.Clear();
        foreach (ulong pointId in IdsOf(key.CollectionId))
        {
            if (_points.TryGet(key.CollectionId, pointId, out VectorPointRecord? point) && point is not null
                                                                                      && GetPayload(key.CollectionId, point.PointId).TryGet(
                    key.Field,
                    out PayloadValue value))
                idx.Index(point.PointId, value);
        }
    }

    /// <summary>True when collection row was dropped in catalog.</summary>
    public bool IsDropped(uint collectionId) => _catalog.IsDropped(collectionId);

    /// <summary>Validates drop-collection before WAL.</summary>
    public Result TryPlanDropCollection(string collectionName)
    {
        return _catalog.TryPlanDrop(collectionName);
    }

    /// <summary>Returns collection-scoped ids.</summary>
    public IReadOnlyList<ulong> ListCollectionPointIds(uint collectionId)
    {
        // Returns a copy, so callers can't change the live id list.
        return [.. IdsOf(collectionId)];
    }

    private List<ulong> IdsOf(uint collectionId) => _points.IdsOf(collectionId);

    // Inverted postings are runtime-only; rebuilt from the sparse-point map after checkpoint/WAL seeding.
    private void RebuildSparsePostings()
    {
        _sparsePostings.Clear();
        // Each non-empty vector is added with Empty as its old value, so all of its terms are
        // inserted fresh.
        foreach (VectorPointRecord point in _points.Values)
            if (_points.TryGetSparse(point.CollectionId, point.PointId, out SparseVector? terms))
                if (terms is not null && !terms.IsEmpty)
                    _sparsePostings.Upsert(point.CollectionId, point.PointId, SparseVector.Empty, terms);
    }

    private Result ApplyDropCollection(byte[] payload)
    {
        Result<uint> dc = VectorWalCodec.TryDecodeDropCollection(payload);
        if (!dc.IsSuccess(out uint collectionId, out IError? err))
            return Result.Error(err!);

        if (!_catalog.ContainsId(collectionId))
            return Result.Error(VectorErrors.Collection($"Unknown collection_id {collectionId}."));

        // Points are removed one at a time over a copy of the id list, so ANN, payload indexes,
        // sparse counters and expiries are cleaned for each point before the catalog drop.
        foreach (ulong pid in IdsOf(collectionId).ToArray())
            RemovePointUnlocked(collectionId, pid);

        _catalog.Drop(collectionId);
        _annHosts.Remove(collectionId);
        _ivfHosts.Remove(collectionId);
        _diskAnnHosts.Remove(collectionId);
        // The slab is disposed as well as removed from the map.
        if (_slabs.Remove(collectionId, out VectorEmbeddingSlab? slab))
            slab.Dispose();
        return Result.Success();
    }

    /// <summary>Restores ANN from persisted graphs or rebuilds from slabs.</summary>
    public Result TryRestoreOrRebuildAnn(IFileAccessPort files, string primaryPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Storage is bound first, because LoadAllSlabs and lazy slab loads need the file port and
        // path.
        BindStorage(files, primaryPath);
        LoadAllSlabs();
        foreach ((uint cid, VectorCollectionAnnHost host) in _annHosts)
        {
            AttachSlab(host, cid);
            string graphPath = VectorPaths.HnswGraph(primaryPath, cid);
            if (files.FileExists(graphPath))
            {
                // A persisted graph is imported when its file exists. A successful import marks
                // the host ready and skips the rebuild.
                Result imported = host.Index.TryImportGraph(files.ReadAllBytes(graphPath));
                if (imported.IsSuccess())
                {
                    host.Ready = true;
                    continue;
                }
            }

            // Fallback: build from the points loaded into dense slabs.
            // Mapped slabs stage to heap for graph (restore-time cost).
            SlabOf(cid).EnsureWritableHeap();
            AttachSlab(host, cid);
            IReadOnlyList<AnnExactCandidate> rows = CollectCandidates(cid, null);
            // A collection with no candidates is left without a build.
            if (rows.Count == 0)
                continue;

            // A build error stops the restore at this collection and is returned; the remaining
            // collections are not processed.
            Result rebuilt = host.RebuildWithProgress(rows, CreateAnnBuildProgressReporter(files));
            if (rebuilt.IsError(out IError? rebErr))
                return Result.Error(rebErr!);
        }

        // IVF hosts were seeded before the slabs loaded, so ready ones are built again from them.
        foreach ((uint cid, VectorCollectionIvfHost ivf) in _ivfHosts.Where(kv => kv.Value.Ready))
        {
            Result ivfRebuilt = ivf.Rebuild(CollectCandidates(cid, null));
            if (ivfRebuilt.IsError(out IError? ivfErr))
                return Result.Error(ivfErr!);
        }

        // DiskANN is restored last, after the slabs, HNSW graphs and IVF indexes.
        return RestoreOrRebuildDiskAnn(files, primaryPath);
    }

    /// <summary>Persists ready HNSW graphs for fast reopen.</summary>
    public void PersistHnswGraphs(IFileAccessPort files, string primaryPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Ready graphs are written atomically and non-ready ones have their file deleted. Slabs
        // and payload indexes are written after the graphs.
        foreach ((uint cid, VectorCollectionAnnHost host) in _annHosts)
            PersistReadyGraph(files, VectorPaths.HnswGraph(primaryPath, cid), host.Ready, host.Index.TryExportGraph);

        foreach ((uint cid, VectorCollectionDiskAnnHost host) in _diskAnnHosts)
            PersistReadyGraph(files, VectorPaths.DiskAnnGraph(primaryPath, cid), host.Ready, host.Index.TryExportGraph);

        PersistSlabs(files, primaryPath);
        PersistPayloadIndexes(files, primaryPath);
    }

    private void LoadAllSlabs()
    {
        // Walks ids 0 to Count-1. Collections whose tier uses Eager warmup are opened eagerly; the
        // rest are opened on demand.
        uint count = (uint)_catalog.Count;
        for (uint cid = 0; cid < count; cid++)
        {
            bool eager = _tiers.TryGetValue(cid, out VectorCollectionTierState? t)
                         && t.WarmupPolicy == AnnWarmupPolicy.Eager;
            EnsureSlabLoaded(cid, eager);
        }
    }

    private bool EnsureSlabForPoint(VectorPointRecord point)
    {
        // Loads the point's collection slab so Materialize can copy its dense values. It returns
        // true in every case.
        EnsureSlabLoaded(point.CollectionId);
        return true;
    }

    private void EnsureSlabLoaded(uint collectionId, bool eager = false)
    {
        // A slab that already holds points is left alone, so repeated calls cost little.
        if (_slabs.TryGetValue(collectionId, out VectorEmbeddingSlab? existing) && existing.Count > 0)
            return;

        // Without bound storage, or without a slab file, nothing is loaded and the slab keeps
        // whatever it already holds.
        if (_files is null || string.IsNullOrWhiteSpace(_primaryPath))
            return;

        string path = VectorPaths.EmbeddingSlab(_primaryPath, collectionId);
        if (!_files.FileExists(path))
            return;

        VectorEmbeddingSlab slab = SlabOf(collectionId);
        // Mapping is the primary copy; don't also heap-import the whole slab (vector_data is mostly dense).
        if ((VectorMappedEmbeddingSlab.TryOpen(path, eager, writable: true, out VectorMappedEmbeddingSlab? mapped)
             || VectorMappedEmbeddingSlab.TryOpen(path, eager, writable: false, out mapped))
            && mapped is not null)
        {
            // A writable mapping is tried first, then a read-only one. A successful mapping is
            // attached as the slab's storage.
            slab.AttachMapped(mapped);
        }
        else
        {
            slab.TryImport(_files.ReadAllBytes(path)); // heap fallback keeps the slab usable
            VectorMappedSlab.TryMapPhysical(path, eager);
        }

        // The HNSW host is reattached because loading changed where the embeddings live.
        if (_annHosts.TryGetValue(collectionId, out VectorCollectionAnnHost? host))
            AttachSlab(host, collectionId);
    }

    private void PersistSlabs(IFileAccessPort files, string primaryPath)
    {
        // Slabs with no points are not written, and a failed export is skipped without reporting
        // an error.
        foreach ((uint cid, VectorEmbeddingSlab slab) in _slabs)
        {
            if (slab.Count == 0)
                continue;

            Result<byte[]> exportSlab = slab.TryExport();
            if (exportSlab.IsSuccess(out byte[]? bytes, out _))
                files.WriteAllBytesAtomic(VectorPaths.EmbeddingSlab(primaryPath, cid), bytes!);
        }
    }

    private void PersistPayloadIndexes(IFileAccessPort files, string primaryPath)
    {
        // Each index is written to its own path for its (collection, field) pair; failed exports
        // are skipped.
        foreach (KeyValuePair<(uint CollectionId, string Field), PayloadSecondaryIndex> kv in _indexes)
        {
            (uint cid, string field) = kv.Key;
            Result<byte[]> exported = kv.Value.TryExport();
            if (exported.IsSuccess(out byte[]? bytes, out _))
                files.WriteAllBytesAtomic(VectorPaths.PayloadIndex(primaryPath, cid, field), bytes!);
        }
    }

    private bool TryLoadPersistedIndex((uint CollectionId, string Field) key, PayloadSecondaryIndex index)
    {
        // Returns false without bound storage, without the file, or when the import fails, which
        // makes RebuildIndex fall back to a scan.
        if (_files is null || string.IsNullOrWhiteSpace(_primaryPath))
            return false;

        string path = VectorPaths.PayloadIndex(_primaryPath, key.CollectionId, key.Field);
        return _files.FileExists(path) && index.TryImport(_files.ReadAllBytes(path)).IsSuccess();
    }

    private static void PersistReadyGraph(IFileAccessPort files, string path, bool ready,
        Func<Result<byte[]>> export)
    {
        if (!ready)
        {
            // An older graph would not match the slabs written with this checkpoint.
            files.DeleteFileIfExists(path);
            return;
        }

        // The export delegate is called only for ready graphs, and a failed export writes nothing.
        Result<byte[]> exported = export();
        if (exported.IsSuccess(out byte[]? bytes, out _))
            files.WriteAllBytesAtomic(path, bytes!);
    }

    private Result RestoreOrRebuildDiskAnn(IFileAccessPort files, string primaryPath)
    {
        foreach ((uint cid, VectorCollectionDiskAnnHost host) in _diskAnnHosts)
        {
            // Candidates are collected up front because both the graph import and a rebuild need
            // them.
            IReadOnlyList<AnnExactCandidate> rows = CollectCandidates(cid, null);
            string graphPath = VectorPaths.DiskAnnGraph(primaryPath, cid);
            if (files.FileExists(graphPath) && host.Index.TryImportGraph(files.ReadAllBytes(graphPath), rows).IsSuccess())
            {
                host.Ready = true;
                // After an import, tier residency is applied again so the Warm, Cold and budget
                // rules take effect.
                Result tierEnsure = ApplyTierResidency(cid);
                if (tierEnsure.IsError(out IError? tierErr))
                    return Result.Error(tierErr!);

                continue;
            }

            // With no imported graph and no candidates, the host is left as it was configured.
            if (rows.Count == 0)
                continue;

            Result rebuilt = host.Rebuild(rows);
            if (rebuilt.IsError(out IError? diskErr))
                return Result.Error(diskErr!);

            Result tieringRestore = ApplyTierResidency(cid);
            if (tieringRestore.IsError(out IError? restoreErr))
                return Result.Error(restoreErr!);
        }

        return Result.Success();
    }

    /// <summary>
    /// Returns false when the collection has no slab or the slab's TryCopy fails for the point.
    /// </summary>
    internal bool TryCopyDense(uint collectionId, ulong pointId, Span<float> destination) =>
        _slabs.TryGetValue(collectionId, out VectorEmbeddingSlab? s) && s.TryCopy(pointId, destination);

    internal float[] SlabDataOrEmpty(uint collectionId)
    {
        // Returns the slab's Data array, or an empty array when the collection has no slab.
        return _slabs.TryGetValue(collectionId, out VectorEmbeddingSlab? s) ? s.Data : [];
    }

    internal int SlabDimensions(uint collectionId)
    {
        // 0 signals that the collection has no slab.
        return _slabs.TryGetValue(collectionId, out VectorEmbeddingSlab? s) ? s.Dimensions : 0;
    }

    private void InternDense(VectorPointRecord point)
    {
        // A record with no dense values leaves the slab untouched.
        if (point.Dense.Length == 0)
            return;

        // A Cold collection's released slab is brought back first, so the write keeps its vectors.
        EnsureSlabLoaded(point.CollectionId);
        VectorEmbeddingSlab slab = SlabOf(point.CollectionId);
        // The array and mapped pointer are recorded before the write, so the checks below can
        // detect storage that the upsert moved.
        float[] before = slab.Data;
        nint beforePtr = slab.MappedPointer;
        int offset = slab.Upsert(point.PointId, point.Dense);
        // Cosine collections store unit-length vectors; for example, [3, 4] is stored as [0.6,
        // 0.8].
        if (_catalog.ContainsId(point.CollectionId) && _catalog.Get(point.CollectionId).Metric == (int)AnnMetric.Cosine)
        {
            // A mapped slab is normalized through a copy that is written back, while a heap slab
            // is normalized in place at the returned offset.
            if (slab.IsMapped)
            {
                float[] normalized = new float[slab.Dimensions];
                if (slab.TryCopy(point.PointId, normalized))
                {
                    AnnDistance.NormalizeL2InPlace(normalized);
                    slab.Upsert(point.PointId, normalized);
                }
            }
            else
                AnnDistance.NormalizeL2InPlace(slab.Data.AsSpan(offset, slab.Dimensions));
        }

        // Only an HNSW index that reads external embeddings needs to be told when the storage
        // moves.
        if (!_annHosts.TryGetValue(point.CollectionId, out VectorCollectionAnnHost? host) || !host.Index.UsesExternalEmbeddings)
            return;

        // A new mapped pointer is reattached. Otherwise a replaced heap array is handed over, and
        // an unchanged array needs nothing.
        if (slab.IsMapped && slab.MappedPointer != 0 && slab.MappedPointer != beforePtr)
            host.Index.AttachMappedEmbeddings(slab.MappedPointer, slab.MappedFloatCount, slab.Dimensions);
        else if (!ReferenceEquals(before, slab.Data))
            host.Index.ReplaceExternalEmbeddings(slab.Data);
    }

    private VectorPointRecord Materialize(VectorPointRecord point)
    {
        // Returns the record unchanged when no slab entry exists; otherwise returns a copy with
        // Dense filled from the slab.
        if (!_slabs.TryGetValue(point.CollectionId, out VectorEmbeddingSlab? slab)
            || !slab.TryGetOffset(point.PointId, out int _))
            return point;

        return point with { Dense = slab.CopyOf(point.PointId) };
    }

    private AnnExactCandidate ToCandidate(VectorPointRecord point)
    {
        // Prefers the slab: mapped storage yields a pointer-based candidate and heap storage an
        // array-plus-offset candidate. Without a slab entry, the record's own Dense is used.
        if (!_slabs.TryGetValue(point.CollectionId, out VectorEmbeddingSlab? slab)
            || !slab.TryGetOffset(point.PointId, out int offset))
            return new AnnExactCandidate(point.PointId, point.Dense);

        return slab.IsMapped && slab.MappedPointer != 0
            ? new AnnExactCandidate(point.PointId, slab.MappedPointer, offset, slab.Dimensions)
            : new AnnExactCandidate(point.PointId, slab.Data, offset, slab.Dimensions);
    }

    /// <summary>Persists a collection's dense slab, then drops it from RAM (lazy-load seam).</summary>
    internal void UnloadSlab(uint collectionId)
    {
        // The slab is exported to the cold store only when one is bound and the slab holds points.
        // Removal and disposal happen either way.
        if (_cold is not null && _slabs.TryGetValue(collectionId, out VectorEmbeddingSlab? loaded) && loaded.Count > 0)
        {
            Result<byte[]> exported = loaded.TryExport();
            if (exported.IsSuccess(out byte[]? bytes, out _))
                _cold.PutSlab(collectionId, bytes!);
        }

        if (_slabs.Remove(collectionId, out VectorEmbeddingSlab? slab))
            slab.Dispose();
    }

    private VectorEmbeddingSlab SlabOf(uint collectionId)
    {
        // Creates and stores an empty slab on first access, so callers always receive a slab.
        if (!_slabs.TryGetValue(collectionId, out VectorEmbeddingSlab? slab))
        {
            slab = new VectorEmbeddingSlab();
            _slabs[collectionId] = slab;
        }

        return slab;
    }

    private void AttachSlab(VectorCollectionAnnHost host, uint collectionId)
    {
        VectorEmbeddingSlab slab = SlabOf(collectionId);
        // Mapped storage is attached by pointer. A heap slab is attached only when it has
        // dimensions and data, so an empty slab attaches nothing.
        if (slab.IsMapped && slab.MappedPointer != 0)
            host.Index.AttachMappedEmbeddings(slab.MappedPointer, slab.MappedFloatCount, slab.Dimensions);
        else if (slab.Dimensions > 0 && slab.Data.Length > 0)
            host.Index.AttachExternalEmbeddings(slab.Data, slab.Dimensions);
    }

    /// <summary>Validates configure-DiskANN before WAL.</summary>
    public Result TryPlanConfigureDiskAnn(string collectionName, AnnDiskAnnParameters parameters, AnnPqParameters? pqParameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (!_catalog.TryGetId(collectionName, out uint cid))
            return Result.Error(VectorErrors.Collection($"Unknown collection '{collectionName}'."));

        // Any PQ parameters are refused as not implemented, so only plain DiskANN passes planning.
        if (pqParameters is not null)
            return Result.Error(VectorErrors.NotImplemented(
                "DiskANN product quantization is not implemented. Hint: omit pqParameters or use TryConfigureIvf with IVF-PQ."));

        return Result.Success();
    }

    /// <summary>Applies configure-DiskANN without WAL (replay/tests).</summary>
    public Result ApplyConfigureDiskAnnInMemory(uint collectionId, AnnDiskAnnParameters parameters,
        AnnPqParameters? pqParameters, bool ready, bool rebuild = true)
    {
        if (!_catalog.ContainsId(collectionId))
            return Result.Error(VectorErrors.Collection($"Unknown collection_id {collectionId}."));

        // As with the other kinds, the collection's HNSW and IVF hosts are removed first.
        _annHosts.Remove(collectionId);
        _ivfHosts.Remove(collectionId);
        var host = new VectorCollectionDiskAnnHost(
            (AnnMetric)_catalog.Get(collectionId).Metric,
            parameters,
            pqParameters,
            ready: false);
        if (rebuild)
        {
            Result built = host.Rebuild(CollectCandidates(collectionId, null));
            if (built.IsError(out IError? buildErr))
                return Result.Error(buildErr!);
        }

        // Without a rebuild, readiness depends on the new host's own flag as well as the ready
        // argument.
        host.Ready = ready && (rebuild || host.Ready);
        _diskAnnHosts[collectionId] = host;
        // The tier entry is ensured and residency applied, which may rebuild, demote or evict the
        // index and can return an error.
        EnsureTier(collectionId);
        return ApplyTierResidency(collectionId);
    }

    /// <summary>Returns DiskANN host when configured (test seam).</summary>
    public bool TryGetDiskAnnHost(uint collectionId, out VectorCollectionDiskAnnHost? host)
    {
        return _diskAnnHosts.TryGetValue(collectionId, out host);
    }

    /// <summary>True when tier + warmup already match.</summary>
    public bool CollectionTierMatches(uint collectionId, CollectionStorageTier tier, AnnWarmupPolicy warmup)
    {
        // With no stored tier, only Hot with DemandDriven matches, the same defaults EnsureTier
        // would create.
        return _tiers.TryGetValue(collectionId, out VectorCollectionTierState? state)
            ? state.Tier == tier && state.WarmupPolicy == warmup
            : tier == CollectionStorageTier.Hot && warmup == AnnWarmupPolicy.DemandDriven;
    }

    /// <summary>True when stored memory budget already matches.</summary>
    public bool CollectionMemoryBudgetMatches(uint collectionId, long maxAnnResidentBytes)
    {
        // With no stored tier, only a zero budget matches.
        return _tiers.TryGetValue(collectionId, out VectorCollectionTierState? state)
            ? state.Budget.MaxAnnResidentBytes == maxAnnResidentBytes
            : maxAnnResidentBytes == 0;
    }

    /// <summary>DiskANN configuration rows for checkpoint.</summary>
    public ImmutableArray<VectorDiskAnnConfigEntry> SnapshotDiskAnnConfigs() =>
        ImmutableArray.ToImmutableArray(_diskAnnHosts
            .OrderBy(kv => kv.Key)
            .Select(kv => kv.Value.ToConfigEntry(kv.Key)));

    /// <summary>Per-collection tier rows for checkpoint.</summary>
    public ImmutableArray<VectorTierConfigEntry> SnapshotTierConfigs() =>
        ImmutableArray.ToImmutableArray(_tiers
            .OrderBy(kv => kv.Key)
            .Select(kv => new VectorTierConfigEntry(
                kv.Key,
                (byte)kv.Value.Tier,
                kv.Value.Budget.MaxAnnResidentBytes,
                (byte)kv.Value.WarmupPolicy)));

    /// <summary>Validates tier assignment before WAL commit.</summary>
    public Result TryPlanSetTier(string collectionName, CollectionStorageTier tier, AnnWarmupPolicy warmup)
    {
        if (!_catalog.ContainsName(collectionName))
            return Result.Error(VectorErrors.Collection($"Unknown collection '{collectionName}'."));

        // Undefined enum values are refused here. ApplySetCollectionTier casts the logged bytes
        // straight to the enums without this check.
        if (!Enum.IsDefined(typeof(CollectionStorageTier), tier) || !Enum.IsDefined(typeof(AnnWarmupPolicy), warmup))
            return Result.Error(VectorErrors.Argument("Unknown tier or warmup policy."));

        return Result.Success();
    }

    /// <summary>Current tier of a collection; Hot when no tier was ever set.</summary>
    public Result TryGetCollectionTier(string collectionName, out CollectionStorageTier tier)
    {
        // Defaults to Hot. Unknown or dropped collections report an error.
        tier = CollectionStorageTier.Hot;
        if (!_catalog.TryGetId(collectionName, out uint collectionId) || _catalog.IsDropped(collectionId))
            return Result.Error(VectorErrors.Collection($"Unknown collection '{collectionName}'."));

        if (_tiers.TryGetValue(collectionId, out VectorCollectionTierState? state))
            tier = state.Tier;
        return Result.Success();
    }

    /// <summary>Validates memory budget before WAL commit.</summary>
    public Result TryPlanSetMemoryBudget(string collectionName, CollectionMemoryBudget budget)
    {
        ArgumentNullException.ThrowIfNull(budget);
        if (!_catalog.ContainsName(collectionName))
            return Result.Error(VectorErrors.Collection($"Unknown collection '{collectionName}'."));

        return Result.Success();
    }

    /// <summary>Applies tier assignment without WAL (replay/tests).</summary>
    public Result ApplySetTierInMemory(uint collectionId, CollectionStorageTier tier, AnnWarmupPolicy warmup)
    {
        // Stores the tier and warmup, then applies residency at once, so setting Cold can unload
        // the slab immediately.
        VectorCollectionTierState state = EnsureTier(collectionId);
        state.Tier = tier;
        state.WarmupPolicy = warmup;
        return ApplyTierResidency(collectionId);
    }

    /// <summary>Applies memory budget without WAL (replay/tests).</summary>
    public Result ApplySetBudgetInMemory(uint collectionId, CollectionMemoryBudget budget)
    {
        // A new budget is checked against residency right away. An over-budget DiskANN index is
        // evicted and an error returned.
        VectorCollectionTierState state = EnsureTier(collectionId);
        state.Budget = budget;
        return ApplyTierResidency(collectionId);
    }

    /// <summary>Ensures resident Ann for Cold collections before search.</summary>
    public Result TryEnsureAnnResidentForSearch(uint collectionId)
    {
        if (!_diskAnnHosts.TryGetValue(collectionId, out VectorCollectionDiskAnnHost? host) || host is null)
            return Result.Success(); // Flat / HNSW paths

        VectorCollectionTierState tier = EnsureTier(collectionId);
        // A ready host, or a Hot or Warm tier, needs nothing here.
        if (host.Ready)
            return Result.Success();

        if (tier.Tier is CollectionStorageTier.Hot or CollectionStorageTier.Warm)
            return Result.Success();

        // Cold with Eager warmup is refused rather than rebuilt during a search.
        if (tier.WarmupPolicy != AnnWarmupPolicy.DemandDriven)
            return Result.Error(VectorErrors.IndexNotReady(
                "Collection Ann is Cold under Eager warmup. Hint: TryWarmCollection or set DemandDriven."));

        // Cold with DemandDriven warmup rebuilds the index from candidates, then demotes it to
        // Warm.
        Result r = RebuildDiskAnn(collectionId, host);
        if (r.IsError(out IError? err))
            return Result.Error(err!);

        host.DemoteToWarm();
        return Result.Success();
    }

    /// <summary>Estimated resident Ann bytes for one collection (0 when Cold).</summary>
    public long EstimateResidentAnnBytes(uint collectionId)
    {
        // Checks DiskANN first and gives 0 when it isn't ready. HNSW and IVF are counted only when
        // ready.
        if (_diskAnnHosts.TryGetValue(collectionId, out VectorCollectionDiskAnnHost? disk) && disk is not null)
        {
            if (!disk.Ready)
                return 0;

            return disk.EstimateResidentBytes();
        }

        if (_annHosts.TryGetValue(collectionId, out VectorCollectionAnnHost? hnsw) && hnsw is not null
                                                                                   && hnsw.Ready)
            return hnsw.EstimateMemoryBytes();

        if (_ivfHosts.TryGetValue(collectionId, out VectorCollectionIvfHost? ivf) && ivf is not null
                                                                                   && ivf.Ready)
            return ivf.EstimateMemoryBytes();

        return 0;
    }

    /// <summary>Sum of resident Ann bytes across all collections.</summary>
    public long EstimateTotalResidentAnnBytes()
    {
        long total = 0;
        // Sums over ids 0 to Count-1; ids with no host add 0.
        foreach (uint cid in Enumerable.Range(0, _catalog.Count).Select(i => (uint)i))
            total += EstimateResidentAnnBytes(cid);

        return total;
    }

    private VectorCollectionTierState EnsureTier(uint collectionId)
    {
        if (!_tiers.TryGetValue(collectionId, out VectorCollectionTierState? tier))
        {
            // The default state is Hot with DemandDriven warmup, constructed with a null budget
            // argument.
            tier = new VectorCollectionTierState(CollectionStorageTier.Hot, null, AnnWarmupPolicy.DemandDriven);
            _tiers[collectionId] = tier;
        }

        return tier;
    }

    private Result ApplyTierResidency(uint collectionId)
    {
        VectorCollectionTierState tier = EnsureTier(collectionId);
        if (!_diskAnnHosts.TryGetValue(collectionId, out VectorCollectionDiskAnnHost? host) || host is null)
        {
            // HNSW is durable; Cold releases the dense slab new searches reload, but a ready host keeps
            // its mapping because in-flight HNSW reads dereference it.
            if (tier.Tier is CollectionStorageTier.Cold &&
                !(_annHosts.TryGetValue(collectionId, out VectorCollectionAnnHost? ann) && ann.Ready))
                UnloadSlab(collectionId);

            return Result.Success();
        }

        // For DiskANN, Cold evicts the index and unloads the slab.
        if (tier.Tier is CollectionStorageTier.Cold)
        {
            host.EvictToCold();
            UnloadSlab(collectionId);
            return Result.Success();
        }

        // Hot and Warm need a built index, so one that is not ready or is empty is rebuilt first.
        if (!host.Ready || host.Index.Count == 0)
        {
            Result built = RebuildDiskAnn(collectionId, host);
            if (built.IsError(out IError? err))
                return Result.Error(err!);
        }

        // Hot counts the full memory estimate, while Warm counts only the graph bytes.
        long est = tier.Tier is CollectionStorageTier.Hot ? host.EstimateMemoryBytes() : host.Index.EstimateGraphBytes();
        // A positive budget below the estimate evicts to Cold, records Cold in the tier and
        // returns Overload; for example, a 1,000,000-byte budget against a 1,500,000-byte
        // estimate. A budget of 0 skips this check.
        if (tier.Budget.MaxAnnResidentBytes > 0 && est > tier.Budget.MaxAnnResidentBytes)
        {
            host.EvictToCold();
            tier.Tier = CollectionStorageTier.Cold;
            return Result.Error(VectorErrors.Overload(
                $"Collection Ann residency {est} exceeds MaxAnnResidentBytes={tier.Budget.MaxAnnResidentBytes}. Hint: raise budget or keep Cold."));
        }

        // Within budget, a Warm tier demotes the resident index.
        if (tier.Tier is CollectionStorageTier.Warm)
            host.DemoteToWarm();

        return Result.Success();
    }

    private Result RebuildDiskAnn(uint collectionId, VectorCollectionDiskAnnHost host)
    {
        IReadOnlyList<AnnExactCandidate> rows = CollectCandidates(collectionId, null);
        Result built = host.Rebuild(rows);
        if (built.IsError(out IError? err))
            return Result.Error(err!);

        // A Warm tier is demoted again after each rebuild.
        if (EnsureTier(collectionId).Tier is CollectionStorageTier.Warm)
            host.DemoteToWarm();

        return Result.Success();
    }

    private Result ApplyConfigureDiskAnn(byte[] payload)
    {
        Result<(uint, int, float, int, int, int)> decoded = VectorWalCodec.TryDecodeConfigureDiskAnn(payload);
        if (!decoded.IsSuccess(out (uint, int, float, int, int, int) cfg, out IError? derr))
            return Result.Error(derr!);

        // Items 2 to 4 are the DiskANN parameters. A positive item 5 enables PQ, with item 6 as
        // the codebook size and no residual.
        Result<AnnDiskAnnParameters> p = AnnDiskAnnParameters.TryCreate(cfg.Item2, cfg.Item3, cfg.Item4);
        if (!p.IsSuccess(out AnnDiskAnnParameters? dp, out IError? perr))
            return Result.Error(perr!);

        AnnPqParameters? pq = null;
        if (cfg.Item5 > 0)
        {
            Result<AnnPqParameters> pqOk = AnnPqParameters.TryCreate(cfg.Item5, cfg.Item6, false);
            if (!pqOk.IsSuccess(out pq, out IError? pqErr))
                return Result.Error(pqErr!);
        }

        return ApplyConfigureDiskAnnInMemory(cfg.Item1, dp!, pq, ready: true);
    }

    private Result ApplySetCollectionTier(byte[] payload)
    {
        Result<(uint, byte, byte)> decoded = VectorWalCodec.TryDecodeSetCollectionTier(payload);
        if (!decoded.IsSuccess(out (uint, byte, byte) v, out IError? err))
            return Result.Error(err!);

        return ApplySetTierInMemory(v.Item1, (CollectionStorageTier)v.Item2, (AnnWarmupPolicy)v.Item3);
    }

    private Result ApplySetCollectionMemoryBudget(byte[] payload)
    {
        Result<(uint, long)> decoded = VectorWalCodec.TryDecodeSetCollectionMemoryBudget(payload);
        if (!decoded.IsSuccess(out (uint, long) v, out IError? err))
            return Result.Error(err!);

        // The raw budget is validated through CollectionMemoryBudget.TryCreate before it is
        // applied.
        Result<CollectionMemoryBudget> budget = CollectionMemoryBudget.TryCreate(v.Item2);
        if (!budget.IsSuccess(out CollectionMemoryBudget? b, out IError? berr))
            return Result.Error(berr!);

        return ApplySetBudgetInMemory(v.Item1, b!);
    }

    private void SeedDiskAnnAndTiers(VectorPrimaryImage.Snapshot snapshot)
    {
        foreach (VectorTierConfigEntry cfg in snapshot.TierConfigs)
        {
            // Tier rows are stored directly, without applying residency; the DiskANN configuration
            // below then applies them.
            _tiers[cfg.CollectionId] = new VectorCollectionTierState(
                (CollectionStorageTier)cfg.Tier,
                new CollectionMemoryBudget(cfg.MaxAnnResidentBytes),
                (AnnWarmupPolicy)cfg.WarmupPolicy);
        }

        foreach (VectorDiskAnnConfigEntry cfg in snapshot.DiskAnnConfigs)
        {
            Result<AnnDiskAnnParameters> p = AnnDiskAnnParameters.TryCreate(cfg.MaxDegree, cfg.Alpha, cfg.BeamWidth);
            if (!p.IsSuccess(out AnnDiskAnnParameters? dp, out _))
                continue;

            AnnPqParameters? pq = null;
            if (cfg.HasPq)
            {
                Result<AnnPqParameters> pqOk = AnnPqParameters.TryCreate(cfg.Subspaces, cfg.CodebookSize, false);
                if (!pqOk.IsSuccess(out pq, out _))
                    continue;
            }

            // Hosts are configured without a build, but the residency step inside may still build
            // them for tiers other than Cold.
            ApplyConfigureDiskAnnInMemory(cfg.CollectionId, dp!, pq, ready: false, rebuild: false);
        }
    }

    // Tenant registry / admission control.
    /// <summary>Validates register-tenant before WAL commit.</summary>
    public Result<uint> TryPlanRegisterTenant(TenantName name, TenantBudgets budgets)
        => _tenants.TryPlanRegister(name, budgets);

    /// <summary>Validates tenant budget update before WAL commit.</summary>
    public Result TryPlanSetTenantBudgets(string tenantName, TenantBudgets budgets)
        => _tenants.TryPlanSetBudgets(tenantName, budgets);

    /// <summary>Validates collection->tenant binding before WAL commit.</summary>
    public Result TryPlanBindCollectionTenant(string collectionName, string tenantName)
    {
        // The collection must exist before the tenant catalog checks the binding.
        if (!_catalog.TryGetId(collectionName, out uint cId))
            return Result.Error(VectorErrors.Collection($"Unknown collection '{collectionName}'."));

        return _tenants.TryPlanBind(cId, tenantName);
    }

    /// <summary>Resolves tenant id by name; false when unknown.</summary>
    public bool TryResolveTenantId(string tenantName, out uint tenantId)
        => _tenants.TryResolveTenantId(tenantName, out tenantId);

    /// <summary>True when stored budgets match the candidate (idempotent replay).</summary>
    public bool TenantBudgetsMatch(uint tenantId, TenantBudgets budgets)
    {
        // All five budget fields must be equal, and an unknown tenant never matches.
        return _tenants.TryGetRecord(tenantId, out _, out TenantBudgets existing)
               && existing.MaxRamBytes == budgets.MaxRamBytes
               && existing.MaxQps == budgets.MaxQps
               && existing.MaxStorageBytes == budgets.MaxStorageBytes
               && existing.DefaultTtlMilliseconds == budgets.DefaultTtlMilliseconds
               && existing.MaxConcurrentOps == budgets.MaxConcurrentOps;
    }

    /// <summary>True when collection already binds to the same tenant id.</summary>
    public bool CollectionAlreadyBoundTo(uint collectionId, uint tenantId)
    {
        return _tenants.TryGetTenantForCollection(collectionId, out uint tid) && tid == tenantId;
    }

    /// <summary>Tenant default TTL for one collection (0 = tenant has no default).</summary>
    public long TenantDefaultTtlMilliseconds(uint collectionId)
    {
        // An unbound collection or a missing tenant record gives 0.
        return _tenants.TryGetTenantForCollection(collectionId, out uint tenantId)
               && _tenants.TryGetRecord(tenantId, out _, out TenantBudgets budgets)
            ? budgets.DefaultTtlMilliseconds
            : 0;
    }

    /// <summary>Admits one operation against the bound tenant (if any).</summary>
    public Result TryAdmitCollection(uint collectionId, long extraDenseBytes = 0, long extraSparseBytes = 0)
    {
        // An unbound collection is always admitted.
        if (!_tenants.TryGetTenantForCollection(collectionId, out uint tenantId))
            return Result.Success();

        (long ramBytes, long storageBytes, _) = EstimateTenantUsage(tenantId);
        // The extra bytes count against both RAM and storage. For example, usage of 4,000 and
        // 3,000 bytes with 512 extra dense bytes is checked as 4,512 and 3,512.
        return _tenants.TryAdmit(
            collectionId,
            ramBytes + extraDenseBytes + extraSparseBytes,
            storageBytes + extraDenseBytes + extraSparseBytes);
    }

    /// <summary>True when collection belongs to tenant.</summary>
    public bool IsBoundToTenant(uint collectionId, string tenantName)
        => _tenants.IsBoundToTenant(collectionId, tenantName);

    /// <summary>Bound tenant display name (null when unbound).</summary>
    public bool TryGetTenantNameForCollection(uint collectionId, out string? name)
    {
        name = null;
        // Returns false for an unbound collection, or for a binding whose tenant record is
        // missing.
        if (!_tenants.TryGetTenantForCollection(collectionId, out uint tenantId))
            return false;

        if (!_tenants.TryGetRecord(tenantId, out string existing, out _))
            return false;

        name = existing;
        return true;
    }

    /// <summary>Marks query start for concurrency caps.</summary>
    public void EnterQuery(uint collectionId) => _tenants.EnterQuery(collectionId);

    /// <summary>Marks query end.</summary>
    public void ExitQuery(uint collectionId) => _tenants.ExitQuery(collectionId);

    /// <summary>Tenant snapshot rows.</summary>
    public ImmutableArray<VectorTenantEntry> SnapshotTenants() => _tenants.SnapshotTenants();

    /// <summary>Tenant bindings snapshot.</summary>
    public ImmutableArray<(uint CollectionId, uint TenantId)> SnapshotTenantBindings() => _tenants.SnapshotBindings();

    /// <summary>Usage counters for one tenant by name.</summary>
    public Result<TenantUsageSnapshot> TryGetTenantUsage(string tenantName)
    {
        if (!_tenants.TryResolveTenantId(tenantName, out uint tenantId))
            return Result.Error<TenantUsageSnapshot>(
                VectorErrors.Tenant($"Unknown tenant '{tenantName}'. Hint: TryRegisterTenant first."));

        if (!_tenants.TryGetRecord(tenantId, out string name, out TenantBudgets budgets))
            return Result.Error<TenantUsageSnapshot>(VectorErrors.Tenant($"Unknown tenant_id {tenantId}."));

        (long ramBytes, long storageBytes, long pointCount) = EstimateTenantUsage(tenantId);
        (long totalQuery, long rejectedQuery) = _tenants.SnapshotCounters(tenantId);
        // The snapshot combines the estimated bytes and point count with the tenant's query
        // counters and budget limits.
        return Result.Success(new TenantUsageSnapshot(
            name,
            tenantId,
            pointCount,
            ramBytes,
            storageBytes,
            totalQuery,
            rejectedQuery,
            budgets.MaxQps,
            budgets.MaxRamBytes,
            budgets.MaxStorageBytes));
    }

    /// <summary>Usage counters for all tenants.</summary>
    public Result<IReadOnlyList<TenantUsageSnapshot>> TryListTenantUsage()
    {
        var list = new List<TenantUsageSnapshot>();
        // Tenants are listed by ascending id. Ids with no record are skipped, and any per-tenant
        // error aborts the whole list.
        foreach (uint tenantId in _tenants.TenantIds.OrderBy(id => id))
        {
            if (!_tenants.TryGetRecord(tenantId, out string name, out _))
                continue;

            Result<TenantUsageSnapshot> one = TryGetTenantUsage(name);
            if (!one.IsSuccess(out TenantUsageSnapshot? snap, out IError? err))
                return Result.Error<IReadOnlyList<TenantUsageSnapshot>>(err!);

            list.Add(snap!);
        }

        return Result.Success<IReadOnlyList<TenantUsageSnapshot>>(list);
    }

    /// <summary>Projected RAM delta for one upsert under collection tenant scope.</summary>
    public long EstimateUpsertDenseBytes(uint collectionId)
    {
        // Dimensions × 4 bytes per float; for example, 768 dimensions give 3,072 bytes. Unknown
        // collections give 0.
        return _catalog.ContainsId(collectionId) ? (long)_catalog.Get(collectionId).Dimensions * sizeof(float) : 0;
    }

    public long EstimateSparseBytes(SparseVector? sparse)
        => sparse is null || sparse.IsEmpty ? 0 : sparse.TermCount * SparseTermBytes;

    private Result ApplyRegisterTenant(byte[] payload)
    {
        Result<(uint TenantId, string Name, long MaxRamBytes, double MaxQps, long MaxStorageBytes, long DefaultTtlMilliseconds, int MaxConcurrentOps)> decoded =
            VectorWalCodec.TryDecodeRegisterTenant(payload);
        if (!decoded.IsSuccess(out var v, out IError? err))
            return Result.Error(err!);

        // Decoded limits go through TenantBudgets.TryCreate, so invalid values from the WAL are
        // rejected before registration.
        Result<TenantBudgets> budgets = TenantBudgets.TryCreate(v.MaxRamBytes, v.MaxQps, v.MaxStorageBytes, v.DefaultTtlMilliseconds, v.MaxConcurrentOps);
        if (!budgets.IsSuccess(out TenantBudgets? b, out IError? berr))
            return Result.Error(berr!);

        return _tenants.ApplyRegister(v.TenantId, v.Name, b!);
    }

    private Result ApplySetTenantBudgets(byte[] payload)
    {
        Result<(uint TenantId, long MaxRamBytes, double MaxQps, long MaxStorageBytes, long DefaultTtlMilliseconds, int MaxConcurrentOps)> decoded =
            VectorWalCodec.TryDecodeSetTenantBudgets(payload);
        if (!decoded.IsSuccess(out var v, out IError? err))
            return Result.Error(err!);

        Result<TenantBudgets> budgets = TenantBudgets.TryCreate(v.MaxRamBytes, v.MaxQps, v.MaxStorageBytes, v.DefaultTtlMilliseconds, v.MaxConcurrentOps);
        if (!budgets.IsSuccess(out TenantBudgets? b, out IError? berr))
            return Result.Error(berr!);

        return _tenants.ApplySetBudgets(v.TenantId, b!);
    }

    private Result ApplyBindCollectionTenant(byte[] payload)
    {
        Result<(uint CollectionId, uint TenantId)> decoded = VectorWalCodec.TryDecodeBindCollectionTenant(payload);
        if (!decoded.IsSuccess(out var v, out IError? err))
            return Result.Error(err!);

        // Binding needs the collection to be in the catalog; the tenant side is checked inside
        // ApplyBind.
        if (!_catalog.ContainsId(v.CollectionId))
            return Result.Error(VectorErrors.Collection($"Unknown collection_id {v.CollectionId}."));

        return _tenants.ApplyBind(v.CollectionId, v.TenantId);
    }

    private (long RamBytes, long StorageBytes, long PointCount) EstimateTenantUsage(uint tenantId)
    {
        long ram = 0;
        long storage = 0;
        long pointCount = 0;
        foreach (uint cId in _tenants.CollectionsForTenant(tenantId))
        {
            // Bindings to ids not in the catalog are skipped.
            if (!_catalog.ContainsId(cId))
                continue;

            int countInCollection = _points.CountOf(cId);
            pointCount += countInCollection;
            long densePer = (long)_catalog.Get(cId).Dimensions * sizeof(float);
            long sparse = _collectionSparseBytes.GetValueOrDefault(cId);
            // Dense bytes assume every counted point holds a full vector; for example, 1,000
            // points of 128 dimensions give 512,000 bytes.
            long denseInCollection = countInCollection * densePer;
            storage += denseInCollection + sparse;
            // Dense and sparse bytes count toward both storage and RAM.
            ram += denseInCollection + sparse;
            // RAM adds the index estimate of the single configured ANN kind, checked in HNSW, IVF,
            // DiskANN order.
            if (_annHosts.TryGetValue(cId, out VectorCollectionAnnHost? ann))
            {
                ram += ann.EstimateMemoryBytes();
            }
            else if (_ivfHosts.TryGetValue(cId, out VectorCollectionIvfHost? ivf))
            {
                ram += ivf.EstimateMemoryBytes();
            }
            else if (_diskAnnHosts.TryGetValue(cId, out VectorCollectionDiskAnnHost? disk))
            {
                ram += disk.EstimateResidentBytes();
            }
        }

        return (ram, storage, pointCount);
    }

    private void ClearTtl() => _expiryUnixMs.Clear();

    private void SeedTtl(VectorPrimaryImage.Snapshot snapshot)
    {
        foreach (VectorTtlEntry e in snapshot.TtlEntries)
        {
            // Rows without a collection id use the point's unique owner. Only rows for existing
            // points with a positive expiry are kept.
            uint cid = e.CollectionId ?? UniqueOwnerOrDefault(e.PointId);
            if (ContainsPoint(cid, e.PointId) && e.ExpiresAtUnixMilliseconds > 0)
                _expiryUnixMs[new VectorPointKey(cid, e.PointId)] = e.ExpiresAtUnixMilliseconds;
        }
    }

    /// <summary>True when point has an expiry and is now past it.</summary>
    public bool IsExpired(ulong pointId, long nowUnixMilliseconds)
    {
        // Only a point held by exactly one collection can report expired through this id-only
        // form.
        return _points.TryGetOwners(pointId, out List<uint>? owners) && owners is not null && owners.Count == 1
               && IsExpired(owners[0], pointId, nowUnixMilliseconds);
    }

    /// <summary>True when point has an expiry in-collection and is now past it.</summary>
    public bool IsExpired(uint collectionId, ulong pointId, long nowUnixMilliseconds)
    {
        // The comparison is inclusive: an expiry of 1,000 counts as expired at time 1,000.
        return _expiryUnixMs.TryGetValue(new VectorPointKey(collectionId, pointId), out long exp)
               && exp <= nowUnixMilliseconds;
    }

    /// <summary>Returns stored expiry unix-ms; null when point has no expiry.</summary>
    public long? TryGetExpiryUnixMilliseconds(ulong pointId)
    {
        // Unknown ids, and ids held by more than one collection, give null.
        return _points.TryGetOwners(pointId, out List<uint>? owners) && owners is not null && owners.Count == 1
            ? TryGetExpiryUnixMilliseconds(owners[0], pointId)
            : null;
    }

    /// <summary>Returns stored expiry unix-ms; null when point has no expiry.</summary>
    public long? TryGetExpiryUnixMilliseconds(uint collectionId, ulong pointId)
    {
        return _expiryUnixMs.TryGetValue(new VectorPointKey(collectionId, pointId), out long exp) ? exp : null;
    }

    /// <summary>True when current expiry already matches the requested value.</summary>
    public bool PointExpiryMatches(ulong pointId, long requested)
    {
        // Reports no match unless exactly one collection holds the id.
        if (!_points.TryGetOwners(pointId, out List<uint>? owners) || owners is null || owners.Count != 1)
            return false;

        return ExpiryValueMatches(TryGetExpiryUnixMilliseconds(owners[0], pointId), requested);
    }

    /// <summary>True when current expiry already matches the requested value.</summary>
    public bool PointExpiryMatches(uint collectionId, ulong pointId, long requested)
    {
        return ExpiryValueMatches(TryGetExpiryUnixMilliseconds(collectionId, pointId), requested);
    }

    private static bool ExpiryValueMatches(long? stored, long requested)
    {
        // A requested value ≤ 0 means "clear", which matches when nothing or a non-positive value
        // is stored; a positive request must equal the stored value. Example: requested 0 with
        // nothing stored gives true; requested 5,000 with 4,000 stored gives false.
        return requested <= 0 ? stored is null or <= 0 : stored == requested;
    }

    /// <summary>Snapshots expiry rows for checkpoint.</summary>
    public ImmutableArray<VectorTtlEntry> SnapshotTtl()
    {
        var builder = ImmutableArray.CreateBuilder<VectorTtlEntry>(_expiryUnixMs.Count);
        foreach ((VectorPointKey key, long exp) in _expiryUnixMs.OrderBy(kv => kv.Key.PointId))
        {
            // Entries for points that no longer exist, or with non-positive values, are left out.
            if (ContainsPoint(key.CollectionId, key.PointId) && exp > 0)
                builder.Add(new VectorTtlEntry(key.PointId, exp, key.CollectionId));
        }

        return builder.ToImmutable();
    }

    /// <summary>Ids whose expiry has elapsed; stable order by point id.</summary>
    public List<VectorPointKey> ListExpiredKeys(long nowUnixMilliseconds)
    {
        var keys = new List<VectorPointKey>();
        foreach ((VectorPointKey key, long exp) in _expiryUnixMs)
        {
            if (exp <= nowUnixMilliseconds && ContainsPoint(key.CollectionId, key.PointId))
                keys.Add(key);
        }

        // Sorted by point id, then collection id, so the same point in collections 3 and 1 lists
        // collection 1 first.
        keys.Sort((left, right) =>
        {
            int byPoint = left.PointId.CompareTo(right.PointId);
            return byPoint != 0 ? byPoint : left.CollectionId.CompareTo(right.CollectionId);
        });
        return keys;
    }

    private Result ApplySetPointExpiry(byte[] payload)
    {
        Result<(ulong PointId, long ExpiresAtUnixMilliseconds, uint? CollectionId)> decoded =
            VectorWalCodec.TryDecodeSetPointExpiry(payload);

        if (!decoded.IsSuccess(out var cmd, out IError? err))
            return Result.Error(err!);

        // The point must resolve. Without a collection id, a missing or ambiguous id fails the op.
        Result<VectorPointRecord> got = cmd.CollectionId is uint cid
            ? TryGet(cid, cmd.PointId)
            : TryGet(cmd.PointId);

        if (!got.IsSuccess(out VectorPointRecord? point, out IError? getErr))
            return Result.Error(getErr!);

        VectorPointKey key = new(point!.CollectionId, cmd.PointId);
        // A value ≤ 0 removes the expiry instead of storing it.
        if (cmd.ExpiresAtUnixMilliseconds <= 0)
            _expiryUnixMs.Remove(key);
        else
            _expiryUnixMs[key] = cmd.ExpiresAtUnixMilliseconds;

        return Result.Success();
    }

    private void ClearExpiryForPoint(ulong pointId)
    {
        // Removes the expiry entry under each collection that holds the id.
        if (!_points.TryGetOwners(pointId, out List<uint>? owners) || owners is null)
            return;

        foreach (uint cid in owners)
            _expiryUnixMs.Remove(new VectorPointKey(cid, pointId));
    }

    private void ClearExpiryForPoint(uint collectionId, ulong pointId)
    {
        _expiryUnixMs.Remove(new VectorPointKey(collectionId, pointId));
    }

}
