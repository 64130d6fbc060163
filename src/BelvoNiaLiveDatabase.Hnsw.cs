/*
 * Implements the three phases behind TryConfigureHnsw. A locked begin step writes the
 * ConfigureHnsw frame, stages the host in memory as not ready, and captures the points and slab
 * into an HnswBuildWork. An unlocked step builds the graph from that capture. A locked finish step
 * installs the graph and marks the index ready through a SetAnnReady frame. HnswBuildWork carries
 * the data between the phases, and its Index is set only by a successful build.
 */
using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Format;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    /// <summary>
    /// Stride is the slab row width from SlabDimensions. Index stays null until the build phase
    /// succeeds.
    /// </summary>
    private sealed class HnswBuildWork
    {
        internal HnswBuildWork(
            string collectionName,
            uint collectionId,
            AnnMetric metric,
            AnnHnswParameters knobs,
            IReadOnlyList<AnnExactCandidate> postings,
            float[] slab,
            int stride)
        {
            CollectionName = collectionName;
            CollectionId = collectionId;
            Metric = metric;
            Knobs = knobs;
            Postings = postings;
            Slab = slab;
            Stride = stride;
        }

        internal string CollectionName { get; }

        internal uint CollectionId { get; }

        internal AnnMetric Metric { get; }

        internal AnnHnswParameters Knobs { get; }

        internal IReadOnlyList<AnnExactCandidate> Postings { get; }

        internal float[] Slab { get; }

        internal int Stride { get; }

        internal AnnHnswIndex? Index { get; set; }
    }

    private Result<bool> HnswConfigureIsCurrent(string collectionName, AnnHnswParameters knobs)
    {
        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? error))
        {
            return Result.Error<bool>(error!);
        }

        // A missing, null or not-ready host counts as not current, so the build runs again.
        if (!_state.TryGetAnnHost(entry!.CollectionId, out VectorCollectionAnnHost? host) || host is null || !host.Ready)
        {
            return Result.Success(false);
        }

        var existing = host.Parameters;
        // All six graph parameters must match; any difference forces a rebuild.
        return Result.Success(
            existing.M == knobs.M &&
            existing.EfConstruction == knobs.EfConstruction &&
            existing.EfSearch == knobs.EfSearch &&
            existing.ExtendCandidates == knobs.ExtendCandidates &&
            existing.ExtendPrune == knobs.ExtendPrune &&
            existing.KeepPrunedConnections == knobs.KeepPrunedConnections);
    }

    private Result<HnswBuildWork> TryBeginHnswBuild(string collectionName, AnnHnswParameters knobs)
    {
        var planned = _state.TryPlanConfigureHnsw(collectionName, knobs);
        if (planned.IsError(out IError? planError))
        {
            return Result.Error<HnswBuildWork>(planError!);
        }

        var resolved = _state.TryResolveCollection(collectionName);
        if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
        {
            return Result.Error<HnswBuildWork>(resolveError!);
        }

        var payload = VectorWalCodec.EncodeConfigureHnsw(
            entry!.CollectionId,
            knobs.M,
            knobs.EfConstruction,
            knobs.EfSearch,
            knobs.ExtendCandidates,
            knobs.ExtendPrune,
            knobs.KeepPrunedConnections);
        // The frame is appended directly, and the host is then staged in memory with ready and
        // rebuild both false. AppendThenApply would instead run ApplyWal on the frame.
        var appended = _wal.Append(VectorWalOp.ConfigureHnsw, payload);
        if (appended.IsError(out IError? walError))
        {
            return Result.Error<HnswBuildWork>(walError!);
        }

        var staged = _state.ApplyConfigureHnswInMemory(entry.CollectionId, knobs, ready: false, rebuild: false);
        if (staged.IsError(out IError? stageError))
        {
            return Result.Error<HnswBuildWork>(stageError!);
        }

        // Points and slab are captured while the catalog write lock is still held.
        var postings = _state.CollectCandidates(entry.CollectionId);
        return Result.Success(new HnswBuildWork(
            collectionName,
            entry.CollectionId,
            (AnnMetric)entry.Metric,
            knobs,
            postings,
            _state.SlabDataOrEmpty(entry.CollectionId),
            _state.SlabDimensions(entry.CollectionId)));
    }

    private Result BuildHnswOffline(HnswBuildWork work)
    {
        var index = new AnnHnswIndex(work.Metric, work.Knobs);
        // External embeddings are attached only when the collection has a non-empty slab with a
        // positive row width.
        if (work.Stride > 0 && work.Slab.Length > 0)
        {
            index.AttachExternalEmbeddings(work.Slab, work.Stride);
        }

        var built = index.TryBuildWithProgress(work.Postings, VectorAnnBuildProgress.Create(_files));
        if (built.IsError(out IError? buildError))
        {
            return Result.Error(buildError!);
        }

        work.Index = index;
        return Result.Success();
    }

    private Result FinishHnswBuild(HnswBuildWork work)
    {
        // A null Index means BuildHnswOffline never succeeded for this work item.
        if (work.Index is null)
        {
            return Result.Error(VectorErrors.IndexNotReady("HNSW offline build produced no index. Hint: retry TryConfigureHnsw."));
        }

        // The graph is staged before the ready frame, so the flag is never set on a host without
        // its graph.
        _state.StageHnswRebuild(work.CollectionId, work.Index);
        return SetAnnReadyUnlocked(work.CollectionName, ready: true);
    }
}
