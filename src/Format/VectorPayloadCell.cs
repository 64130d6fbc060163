/*
 * Stores one payload value in tagged form. Kind tells which property carries the value, and the
 * private constructor means a cell can only be built through the From factories. The array
 * properties start empty, and the array factories replace a default ImmutableArray with an empty
 * one. That lets the wire writer read Length and iterate without checking IsDefault.
 */
using System.Collections.Immutable;

namespace BelvoNia.Format;

/// <summary>One named payload value as it is written; Int64 also carries DateTimeUnixMilliseconds.</summary>
internal sealed class VectorPayloadCell
{
    private VectorPayloadCell(string name, VectorPayloadKind kind)
    {
        Name = name;
        Kind = kind;
    }

    public string Name { get; }

    public VectorPayloadKind Kind { get; }

    public string? Utf8 { get; private init; }

    public long Int64 { get; private init; }

    public double Double { get; private init; }

    public bool Boolean { get; private init; }

    public ImmutableArray<string> Utf8Array { get; private init; } = [];

    public ImmutableArray<long> Int64Array { get; private init; } = [];

    public static VectorPayloadCell FromUtf8(string name, string value) => new(name, VectorPayloadKind.Utf8) { Utf8 = value };

    public static VectorPayloadCell FromInt64(string name, long value) => new(name, VectorPayloadKind.Int64) { Int64 = value };

    public static VectorPayloadCell FromDouble(string name, double value) => new(name, VectorPayloadKind.Double) { Double = value };

    public static VectorPayloadCell FromBoolean(string name, bool value) => new(name, VectorPayloadKind.Boolean) { Boolean = value };

    /// <summary>
    /// A date shares the Int64 property with plain integers; only Kind tells them apart, and the
    /// writer encodes both through I64.
    /// </summary>
    public static VectorPayloadCell FromDateTimeUnixMs(string name, long value) =>
        new(name, VectorPayloadKind.DateTimeUnixMilliseconds) { Int64 = value };

    /// <summary>
    /// Passing a default array stores an empty one, so a later Length or foreach on the cell does
    /// not throw.
    /// </summary>
    public static VectorPayloadCell FromUtf8Array(string name, ImmutableArray<string> values) =>
        new(name, VectorPayloadKind.Utf8Array) { Utf8Array = values.IsDefault ? [] : values };

    public static VectorPayloadCell FromInt64Array(string name, ImmutableArray<long> values) =>
        new(name, VectorPayloadKind.Int64Array) { Int64Array = values.IsDefault ? [] : values };
}
