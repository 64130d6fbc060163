/*
 * Defines payload fields and payload indexes for a collection under the catalog write lock. Each
 * call plans the change first. If the field or index already exists as requested, it returns
 * success without writing; otherwise it appends and applies one WAL frame.
 */
using BelvoNia.Model;
using BelvoNia.Format;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    public Result TryDefinePayloadField(string collectionName, string fieldName, PayloadFieldKind kind)
    {
        return Write(() =>
        {
            // Planning runs before the no-op check, so invalid input is reported even when nothing
            // would be written.
            var planned = _state.TryPlanDefineField(collectionName, fieldName, kind);
            if (planned.IsError(out IError? planError))
            {
                return Result.Error(planError!);
            }

            // A field already defined with the same kind makes the call a no-op.
            if (_state.PayloadFieldAlreadyDefined(collectionName, fieldName, kind))
            {
                return Result.Success();
            }

            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            // The field name is trimmed before encoding, and the kind is mapped to its wire value.
            var payload = VectorWalCodec.EncodeDefinePayloadField(entry!.CollectionId, fieldName.Trim(), PayloadMapper.ToWire(kind));
            return AppendThenApply(VectorWalOp.DefinePayloadField, payload);
        });
    }

    public Result TryCreatePayloadIndex(string collectionName, string fieldName)
    {
        return Write(() =>
        {
            var planned = _state.TryPlanCreateIndex(collectionName, fieldName);
            if (planned.IsError(out IError? planError))
            {
                return Result.Error(planError!);
            }

            // An existing index on the field writes no frame.
            if (_state.PayloadIndexExists(collectionName, fieldName))
            {
                return Result.Success();
            }

            var resolved = _state.TryResolveCollection(collectionName);
            if (!resolved.IsSuccess(out VectorCatalogEntry? entry, out IError? resolveError))
            {
                return Result.Error(resolveError!);
            }

            var payload = VectorWalCodec.EncodeCreatePayloadIndex(entry!.CollectionId, fieldName);
            return AppendThenApply(VectorWalOp.CreatePayloadIndex, payload);
        });
    }
}
