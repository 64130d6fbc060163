/*
 * Operator-facing calls: a health snapshot, drain and resume, a shard listing and single-process
 * slab compaction. Drain only sets _draining, which the write wrappers check. Writes that already
 * hold a lock finish, and later writes are refused. The admin calls here use WriteBypassDrain, so
 * they work while draining.
 */
using System.Collections.Immutable;
using Robotico.Result;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    public Result<VectorHealthSnapshot> TryGetHealth() => Read(() =>
    {
        var walPresent = _files.FileExists(_walPath);
        // Draining takes precedence in the status text.
        var status = _draining ? "draining" : _disposed ? "closed" : "ok";
        return Result.Success(new VectorHealthSnapshot(
            open: !_disposed,
            draining: _draining,
            collectionCount: _state.CollectionCount,
            pointCount: _state.PointCount,
            walPresent: walPresent,
            lastBackupUnixMilliseconds: _lastBackupUnixMilliseconds,
            status: status));
    });

    public Result TryDrain(string? correlationId = null) => WriteBypassDrain(() =>
    {
        // This takes the catalog write lock, so writes already holding a lock finish before the
        // flag is set.
        _draining = true;
        _metrics.Set("belvonia_draining", 1, []);
        _log.Write(new VectorLogEvent("info", "Drain engaged; mutations refused until resume.", VectorCorrelation.Resolve(correlationId), "drain"));
        return Result.Success();
    });

    public Result TryResume(string? correlationId = null) => WriteBypassDrain(() =>
    {
        _draining = false;
        _metrics.Set("belvonia_draining", 0, []);
        _log.Write(new VectorLogEvent("info", "Drain cleared; mutations accepted.", VectorCorrelation.Resolve(correlationId), "resume"));
        return Result.Success();
    });

    public Result<VectorShardLayout> TryDescribeShards() => Read(() =>
    {
        var catalog = _state.SnapshotCollections();
        var builder = ImmutableArray.CreateBuilder<(uint CollectionId, string Name, int PointCount)>(catalog.Length);
        // Dropped collections are left out of the layout.
        foreach (var entry in catalog.Where(e => !e.Dropped))
        {
            builder.Add((entry.CollectionId, entry.Name, _state.CollectionPointCount(entry.CollectionId)));
        }

        return Result.Success(new VectorShardLayout(builder.ToImmutable()));
    });

    /// <summary>single-process: compacts collection slabs (cheap intra-process move). Not a cross-process rebalance.</summary>
    public Result TryRebalance(string? correlationId = null)
    {
        var cid = VectorCorrelation.Resolve(correlationId);
        return WriteBypassDrain(() =>
        {
            var slabs = _state.CompactAllSlabs();
            // The published HNSW snapshot is cleared right after compaction, before logging and
            // metrics, and WriteBypassDrain clears it again on exit.
            InvalidatePublishedHnsw();
            var shards = _state.CollectionCount;
            _log.Write(new VectorLogEvent("info",
                $"Rebalance compacted {slabs} slab(s) across {shards} collection stripe(s). Single-process only; no cross-process move.",
                cid, "rebalance"));
            _metrics.Inc("belvonia_rebalance_total", 1, []);
            // The shard count gauge is the collection count.
            _metrics.Set("belvonia_shard_count", shards, []);
            return Result.Success();
        });
    }
}
