using System.Collections.Generic;
using BelvoNia.Model;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// Transactional staging that replays mutations on the live database in commit order.
/// </summary>
public sealed class BelvoNiaBufferedWrites : IBelvoNiaBufferedWrites
{
    private readonly IBelvoNiaMutations _live;
    /// <summary>
    /// Upserts are grouped per collection so each collection is flushed with one batch call on
    /// commit.
    /// </summary>
    private readonly Dictionary<string, List<VectorBulkUpsertItem>> _upserts = new(StringComparer.Ordinal);
    private readonly List<(ulong Id, string? CollectionName)> _deletes = [];
    /// <summary>Points whose staged upsert a later delete dropped; their delete may find nothing live.</summary>
    private readonly HashSet<ulong> _droppedUpserts = [];
    private bool _committed;
    private bool _disposed;

    /// <summary>Creates a write batch bound to a live database facade.</summary>
    public BelvoNiaBufferedWrites(IBelvoNiaMutations live)
    {
        ArgumentNullException.ThrowIfNull(live);
        _live = live;
    }

    /// <inheritdoc />
    public Result TryUpsert(ulong pointId, string collectionName, float[] dense, PayloadDocument? payload = null, SparseVector? sparse = null)
    {
        ThrowIfClosed();
        ArgumentNullException.ThrowIfNull(dense);
        if (!_upserts.TryGetValue(collectionName, out List<VectorBulkUpsertItem>? list))
        {
            list = [];
            _upserts[collectionName] = list;
        }

        list.Add(new VectorBulkUpsertItem(pointId, dense, payload, sparse));
        return Result.Success();
    }

    /// <inheritdoc />
    public Result TryDelete(ulong pointId)
    {
        ThrowIfClosed();
        DropStagedUpserts(pointId, _upserts.Values);
        _deletes.Add((pointId, null));
        return Result.Success();
    }

    /// <inheritdoc />
    public Result TryDelete(ulong pointId, string collectionName)
    {
        ThrowIfClosed();
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionName);
        DropStagedUpserts(pointId, _upserts.TryGetValue(collectionName, out var list) ? [list] : []);
        _deletes.Add((pointId, collectionName));
        return Result.Success();
    }

    /// <inheritdoc />
    public Result TryCommit()
    {
        ThrowIfClosed();
        // Deletes replay before upserts, so a point deleted and then upserted in the same batch
        // ends up present; an upsert staged before a delete of its point was dropped when the
        // delete was staged, so that point ends up absent.
        foreach ((ulong id, string? col) in _deletes)
        {
            Result del = col is null ? _live.TryDelete(id) : _live.TryDelete(id, col);
            // The first failure stops the commit; earlier deletes are already applied to the live
            // database and are not rolled back. A point that only this batch upserted is not live.
            if (del.IsError(out IError err) && !(err.Code == "MVT_NOT_FOUND" && _droppedUpserts.Contains(id)))
            {
                return Result.Error(err);
            }
        }

        Result flushed = FlushUpserts();
        if (flushed.IsError(out IError flushError))
        {
            return Result.Error(flushError);
        }

        // Only a fully successful commit closes the batch; after a failure the batch stays open
        // and a retry replays every staged delete and upsert again.
        _committed = true;
        return Result.Success();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose does not commit; staged writes are dropped and any later call throws
        // ObjectDisposedException.
        _disposed = true;
        _upserts.Clear();
        _deletes.Clear();
    }

    private void DropStagedUpserts(ulong pointId, IEnumerable<List<VectorBulkUpsertItem>> lists)
    {
        foreach (List<VectorBulkUpsertItem> list in lists)
        {
            if (list.RemoveAll(item => item.PointId == pointId) > 0)
            {
                _droppedUpserts.Add(pointId);
            }
        }
    }

    private Result FlushUpserts()
    {
        foreach ((string name, List<VectorBulkUpsertItem> items) in _upserts)
        {
            if (items.Count == 0)
            {
                continue;
            }

            // Collections are flushed in dictionary order, not in the order they were first
            // staged.
            Result<VectorBulkUpsertResult> bulk = _live.TryUpsertBatchParallel(name, items);
            if (bulk.IsError(out IError err))
            {
                return Result.Error(err);
            }
        }

        return Result.Success();
    }

    private void ThrowIfClosed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_committed)
        {
            throw new InvalidOperationException("Buffered writes already committed. Hint: begin a new session.");
        }
    }
}
