/*
 * Converts payloads in both directions between the model documents used by filtering and the cell
 * arrays stored in snapshots. Kinds map by numeric cast. Values map case by case per kind, and any
 * kind without a case throws InvalidOperationException.
 */
using System.Collections.Immutable;
using BelvoNia.Format;
using BelvoNia.Model;

namespace BelvoNia;

internal static class PayloadMapper
{
    /// <summary>
    /// Both casts are plain numeric conversions, so the two enums must keep the same underlying
    /// value for every kind; otherwise a kind maps to a different one without any error.
    /// </summary>
    public static VectorPayloadKind ToWire(PayloadFieldKind kind) => (VectorPayloadKind)kind;

    public static PayloadFieldKind ToModel(VectorPayloadKind kind) => (PayloadFieldKind)kind;

    public static ImmutableArray<VectorPayloadCell> ToCells(PayloadDocument document)
    {
        if (document.IsEmpty)
        {
            return ImmutableArray<VectorPayloadCell>.Empty;
        }

        var builder = ImmutableArray.CreateBuilder<VectorPayloadCell>(document.Fields.Count);
        // Fields are written in ordinal name order, so documents with the same fields always
        // produce the same cell order, whatever order the dictionary holds them in.
        foreach (var (name, value) in document.Fields.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            builder.Add(ToCell(name, value));
        }

        return builder.ToImmutable();
    }

    public static PayloadDocument ToDocument(ImmutableArray<VectorPayloadCell> cells)
    {
        // A default array counts as empty, so an uninitialized cell list maps to the shared empty
        // document.
        if (cells.IsDefaultOrEmpty)
        {
            return PayloadDocument.Empty;
        }

        var map = new Dictionary<string, PayloadValue>(cells.Length, StringComparer.Ordinal);
        foreach (var cell in cells)
        {
            // When a cell name repeats, the last value wins.
            map[cell.Name] = ToValue(cell);
        }

        return new PayloadDocument(map);
    }

    public static VectorPayloadCell ToCell(string name, PayloadValue value) => value.Kind switch
    {
        PayloadFieldKind.Utf8String => VectorPayloadCell.FromUtf8(name, value.AsUtf8String()),
        PayloadFieldKind.Int64 => VectorPayloadCell.FromInt64(name, value.AsInt64()),
        PayloadFieldKind.Double => VectorPayloadCell.FromDouble(name, value.AsDouble()),
        PayloadFieldKind.Boolean => VectorPayloadCell.FromBoolean(name, value.Boolean),
        PayloadFieldKind.DateTimeUnixMilliseconds => VectorPayloadCell.FromDateTimeUnixMs(name, value.AsDateTimeUnixMs()),
        PayloadFieldKind.Utf8StringArray => VectorPayloadCell.FromUtf8Array(name, value.AsUtf8StringArray()),
        PayloadFieldKind.Int64Array => VectorPayloadCell.FromInt64Array(name, value.AsInt64Array()),
        _ => throw new InvalidOperationException($"Unsupported kind {value.Kind}.")
    };

    /// <summary>
    /// A null UTF-8 string becomes empty, and date-times are read from the Int64 slot; for example,
    /// a DateTimeUnixMilliseconds cell with Int64 1700 becomes a date-time value of 1700 ms.
    /// </summary>
    public static PayloadValue ToValue(VectorPayloadCell cell) => cell.Kind switch
    {
        VectorPayloadKind.Utf8 => PayloadValue.Utf8String(cell.Utf8 ?? string.Empty),
        VectorPayloadKind.Int64 => PayloadValue.Int64(cell.Int64),
        VectorPayloadKind.Double => PayloadValue.Double(cell.Double),
        VectorPayloadKind.Boolean => PayloadValue.FromBoolean(cell.Boolean),
        VectorPayloadKind.DateTimeUnixMilliseconds => PayloadValue.DateTimeUnixMs(cell.Int64),
        VectorPayloadKind.Utf8Array => PayloadValue.Utf8StringArray(cell.Utf8Array),
        VectorPayloadKind.Int64Array => PayloadValue.Int64Array(cell.Int64Array),
        _ => throw new InvalidOperationException($"Unsupported kind {cell.Kind}.")
    };
}
