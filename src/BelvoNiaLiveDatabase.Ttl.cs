/*
 * Sets absolute point expiries and deletes expired points. An expiry change is skipped when the
 * stored value already matches. A sweep lists every expired point across collections and deletes
 * them all with one DeletePoints frame.
 */
using BelvoNia.Format;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    /// <summary>sets absolute expiry (unix ms).</summary>
    public Result TrySetPointExpiry(ulong pointId, long expiresAtUnixMilliseconds) => Write(() =>
    {
        // This overload finds the point by id alone and holds the catalog write lock, so every
        // collection writer waits.
        var lookup = _state.TryGet(pointId);
        if (!lookup.IsSuccess(out VectorPointRecord? record, out IError? lookupError))
        {
            return Result.Error(lookupError!);
        }

        if (_state.PointExpiryMatches(pointId, expiresAtUnixMilliseconds))
        {
            return Result.Success();
        }

        var payload = VectorWalCodec.EncodeSetPointExpiry(pointId, expiresAtUnixMilliseconds);
        return AppendThenApply(VectorWalOp.SetPointExpiry, payload);
    });

    public Result TrySetPointExpiry(ulong pointId, string collectionName, long expiresAtUnixMilliseconds)
    {
        // This overload holds only the named collection's write lock and checks that the point
        // belongs to that collection.
        return WriteCollection(collectionName, () =>
        {
            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            if (!_state.ContainsPoint(entry!.CollectionId, pointId))
            {
                return Result.Error(VectorErrors.NotFound(
                    $"Point {pointId} not found in '{collectionName}'. Hint: upsert before TrySetPointExpiry."));
            }

            if (_state.PointExpiryMatches(entry.CollectionId, pointId, expiresAtUnixMilliseconds))
            {
                return Result.Success();
            }

            var payload = VectorWalCodec.EncodeSetPointExpiry(pointId, expiresAtUnixMilliseconds, entry.CollectionId);
            return AppendThenApply(VectorWalOp.SetPointExpiry, payload);
        });
    }

    /// <summary>deletes points whose expiry is at or before <paramref name="nowUnixMilliseconds"/> (default: utc now).</summary>
    public Result<int> TrySweepExpired(long? nowUnixMilliseconds = null) => Write(() =>
    {
        var now = nowUnixMilliseconds ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The sweep holds the catalog write lock, so it runs between other operations, not during
        // them.
        var expired = _state.ListExpiredKeys(now);
        if (expired.Count == 0)
        {
            // With nothing expired, no frame is written.
            return Result.Success(0);
        }

        var keys = new (uint CollectionId, ulong PointId)[expired.Count];
        for (var i = 0; i < expired.Count; i++)
        {
            keys[i] = (expired[i].CollectionId, expired[i].PointId);
        }

        // All expired keys go into one frame, so the sweep is appended and applied as a single WAL
        // frame.
        var payload = VectorWalCodec.EncodeDeletePoints(keys);
        var deleted = AppendThenApply(VectorWalOp.DeletePoints, payload);
        if (deleted.IsError(out IError? deleteError))
        {
            return Result.Error<int>(deleteError!);
        }

        // The metric grows by the number of keys deleted, and only after the frame is applied.
        _metrics.Inc("belvonia_ttl_swept_total", expired.Count, []);
        return Result.Success(expired.Count);
    });
}
