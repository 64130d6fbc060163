/*
 * Turns catalog and index-configuration requests into WAL frames. Each public method validates its
 * input and takes the catalog write lock through Write, then asks the live state to plan the
 * change. When the requested configuration is already in place it writes nothing; otherwise it
 * appends and applies one frame through AppendThenApply. HNSW configuration is split into three
 * locked steps around a graph build that runs with no lock held, so other callers can use the
 * database during the build. IVF configuration is written in one locked step.
 */
using Lorrovex.Ann;
using BelvoNia.Model;
using BelvoNia.Format;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    public Result<uint> TryRegisterCollection(string name, uint dimensions, AnnMetric metric, VectorModality modality = VectorModality.Unknown)
    {
        // The name is validated before any lock is taken, so a malformed name never waits on the
        // catalog lock.
        var nameResolved = CollectionName.TryCreate(name);
        if (!nameResolved.IsSuccess(out var collectionName, out IError? nameError))
        {
            return Result.Error<uint>(nameError!);
        }

        return Write(() =>
        {
            var planned = _state.TryPlanRegister(collectionName!, dimensions, metric, modality);
            if (!planned.IsSuccess(out VectorCatalogEntry? entry, out IError? planError))
            {
                return Result.Error<uint>(planError!);
            }

            var payload = VectorWalCodec.EncodeRegisterCollection(entry!);
            // The collection id comes from the planned entry and is returned only after the frame
            // is appended and applied.
            return AppendThenApply(VectorWalOp.RegisterCollection, payload, () => Result.Success(entry!.CollectionId));
        });
    }

    public Result TryDropCollection(string name)
    {
        var nameResolved = CollectionName.TryCreate(name);
        if (!nameResolved.IsSuccess(out var collectionName, out IError? nameError))
        {
            return Result.Error(nameError!);
        }

        return Write(() =>
        {
            var planned = _state.TryPlanDropCollection(collectionName!.Value);
            if (planned.IsError(out IError? planError))
            {
                return Result.Error(planError!);
            }

            // The entry is looked up again after planning because the planning result carries no
            // value, and the drop frame needs the collection id.
            var resolved = _state.TryResolveCollection(collectionName.Value);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            var payload = VectorWalCodec.EncodeDropCollection(entry!.CollectionId);
            return AppendThenApply(VectorWalOp.DropCollection, payload);
        });
    }

    public Result TryConfigureHnsw(string collectionName, AnnHnswParameters? parameters = null)
    {
        var knobs = parameters ?? AnnHnswParameters.Default;
        // First locked step: if a ready HNSW host already has exactly these parameters, nothing is
        // written and the call succeeds.
        var probe = Write(() => HnswConfigureIsCurrent(collectionName, knobs));
        if (!probe.IsSuccess(out bool current, out IError? probeError))
        {
            return Result.Error(probeError!);
        }

        if (current)
        {
            return Result.Success();
        }

        // Second locked step: writes the ConfigureHnsw frame, stages the host as not ready and
        // captures the points to index.
        var work = Write(() => TryBeginHnswBuild(collectionName, knobs));
        if (!work.IsSuccess(out HnswBuildWork? prepared, out IError? prepareError))
        {
            return Result.Error(prepareError!);
        }

        // The build runs outside every lock. If it fails, the collection keeps the not-ready host
        // from the second step and the error is returned.
        var built = BuildHnswOffline(prepared!);
        return built.IsError(out IError? buildError)
            ? Result.Error(buildError!)
            : Write(() => FinishHnswBuild(prepared!));
    }

    public Result TryConfigureIvf(string collectionName, AnnIvfParameters? ivfParameters = null, AnnPqParameters? pqParameters = null)
    {
        var ivf = ivfParameters ?? AnnIvfParameters.Default;
        return Write(() =>
        {
            var planned = _state.TryPlanConfigureIvf(collectionName, ivf, pqParameters);
            if (planned.IsError(out IError? planError))
            {
                return Result.Error(planError!);
            }

            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            // Re-configuring a ready host with the same IVF and PQ settings writes no frame.
            if (_state.TryGetIvfHost(entry!.CollectionId, out VectorCollectionIvfHost? existing) && existing is not null &&
                existing.Ready &&
                IvfConfigureMatches(existing, ivf, pqParameters))
            {
                return Result.Success();
            }

            // Without PQ parameters the frame carries zero subspaces, zero codebook size and no
            // residual.
            var subspaces = pqParameters?.Subspaces ?? 0;
            var codebook = pqParameters?.CodebookSize ?? 0;
            var residual = pqParameters?.Residual ?? false;
            var payload = VectorWalCodec.EncodeConfigureIvf(entry.CollectionId, ivf.Nlist, ivf.Nprobe, subspaces, codebook, residual);
            return AppendThenApply(VectorWalOp.ConfigureIvf, payload);
        });
    }

    /// <summary>
    /// Equal when nlist and nprobe match and the PQ settings are either both absent or equal field
    /// by field. A host with PQ never matches a request without PQ, and the reverse also holds.
    /// </summary>
    private static bool IvfConfigureMatches(VectorCollectionIvfHost host, AnnIvfParameters ivf, AnnPqParameters? pq)
    {
        if (host.IvfParameters.Nlist != ivf.Nlist || host.IvfParameters.Nprobe != ivf.Nprobe)
        {
            return false;
        }

        if (host.PqParameters is null && pq is null)
        {
            return true;
        }

        if (host.PqParameters is null || pq is null)
        {
            return false;
        }

        return host.PqParameters.Subspaces == pq.Subspaces &&
            host.PqParameters.CodebookSize == pq.CodebookSize &&
            host.PqParameters.Residual == pq.Residual;
    }
}
