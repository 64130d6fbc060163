/*
 * Typed payload values, payload documents and the per-collection schema that checks them.
 * PayloadValue fills only the backing field its kind uses and builds a canonical string key once.
 * Equality, hashing and ToString all read that key. PayloadSchema records each field's declared
 * kind and checks documents against it, returning errors as Results, while reading a value as the
 * wrong kind throws.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Robotico.Result;

namespace BelvoNia.Model;

/// <summary>
/// One typed payload value. Immutable; equality and <see cref="ToString"/> are value-based, and
/// the string form is the key of the payload equality index, so its format never changes.
/// </summary>
public sealed class PayloadValue : IEquatable<PayloadValue>
{
    /// <summary>
    /// Only the fields Kind uses are set and the rest keep their defaults; Int64, Boolean and
    /// DateTimeUnixMilliseconds all share _int64, kept apart by the tag in _key.
    /// </summary>
    private readonly string? _string;
    private readonly long _int64;
    private readonly double _double;
    private readonly ImmutableArray<string> _strings;
    private readonly ImmutableArray<long> _int64s;
    private readonly string _key;

    private PayloadValue(PayloadFieldKind kind, string? text = null, long int64 = 0, double number = 0,
        ImmutableArray<string> strings = default, ImmutableArray<long> int64s = default)
    {
        Kind = kind;
        _string = text;
        _int64 = int64;
        _double = number;
        _strings = strings;
        _int64s = int64s;
        // Must run last, because BuildKey reads Kind and the backing fields assigned above.
        _key = BuildKey();
    }

    public PayloadFieldKind Kind { get; }

    /// <summary>The value of a Boolean payload.</summary>
    public bool Boolean => Expect(PayloadFieldKind.Boolean)._int64 != 0;

    public static PayloadValue Utf8String(string value)
    {
        // Null throws, but an empty string is allowed and keys as "s:".
        ArgumentNullException.ThrowIfNull(value);
        return new PayloadValue(PayloadFieldKind.Utf8String, text: value);
    }

    public static PayloadValue Int64(long value) => new(PayloadFieldKind.Int64, int64: value);

    public static PayloadValue Double(double value) => new(PayloadFieldKind.Double, number: value);

    /// <summary>
    /// Stored as 1 or 0 in _int64; the Boolean property reads back any nonzero as true.
    /// </summary>
    public static PayloadValue FromBoolean(bool value) => new(PayloadFieldKind.Boolean, int64: value ? 1 : 0);

    public static PayloadValue DateTimeUnixMs(long value) => new(PayloadFieldKind.DateTimeUnixMilliseconds, int64: value);

    /// <summary>A default array is taken as empty; a null element throws.</summary>
    public static PayloadValue Utf8StringArray(ImmutableArray<string> values)
    {
        // A default array is replaced by an empty one, so the null check and BuildKey's loop run
        // over an initialized array.
        ImmutableArray<string> items = values.IsDefault ? [] : values;
        if (items.Any(static s => s is null))
            throw new ArgumentException("String array payloads cannot hold null. Hint: use an empty string.", nameof(values));

        return new PayloadValue(PayloadFieldKind.Utf8StringArray, strings: items);
    }

    /// <summary>A default array is taken as empty.</summary>
    public static PayloadValue Int64Array(ImmutableArray<long> values) =>
        new(PayloadFieldKind.Int64Array, int64s: values.IsDefault ? [] : values);

    /// <summary>
    /// Each accessor goes through Expect, so asking for the wrong kind throws
    /// InvalidOperationException instead of returning another kind's default.
    /// </summary>
    public string AsUtf8String() => Expect(PayloadFieldKind.Utf8String)._string!;

    public long AsInt64() => Expect(PayloadFieldKind.Int64)._int64;

    public double AsDouble() => Expect(PayloadFieldKind.Double)._double;

    public long AsDateTimeUnixMs() => Expect(PayloadFieldKind.DateTimeUnixMilliseconds)._int64;

    public ImmutableArray<string> AsUtf8StringArray() => Expect(PayloadFieldKind.Utf8StringArray)._strings;

    public ImmutableArray<long> AsInt64Array() => Expect(PayloadFieldKind.Int64Array)._int64s;

    /// <summary>
    /// A kind tag, then the value in invariant form: <c>s:abc</c>, <c>i:42</c>, <c>d:0.5</c>,
    /// <c>b:true</c>, <c>t:1700000000000</c>, <c>sa:3:abc1:d</c> (each string length-prefixed),
    /// <c>ia:1,2</c>. Equal values give equal strings, different values different strings.
    /// </summary>
    public override string ToString() => _key;

    /// <summary>
    /// Comparing keys is enough because of the kind tag: Int64(5) keys as "i:5" and
    /// DateTimeUnixMs(5) as "t:5", so they differ.
    /// </summary>
    public bool Equals(PayloadValue? other) => other is not null && string.Equals(_key, other._key, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as PayloadValue);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(_key);

    private PayloadValue Expect(PayloadFieldKind kind) =>
        Kind == kind
            ? this
            : throw new InvalidOperationException($"Payload value is {Kind}, not {kind}. Hint: check Kind first.");

    private string BuildKey()
    {
        // Invariant culture keeps keys identical across machines; a comma-decimal culture would
        // print 0.5 as "0,5".
        CultureInfo inv = CultureInfo.InvariantCulture;
        switch (Kind)
        {
            case PayloadFieldKind.Utf8String:
                return "s:" + _string;
            case PayloadFieldKind.Int64:
                return "i:" + _int64.ToString(inv);
            case PayloadFieldKind.Double:
                // The round-trip "R" format prints each double so it parses back to the same
                // value.
                return "d:" + _double.ToString("R", inv);
            case PayloadFieldKind.Boolean:
                return _int64 != 0 ? "b:true" : "b:false";
            case PayloadFieldKind.DateTimeUnixMilliseconds:
                return "t:" + _int64.ToString(inv);
            case PayloadFieldKind.Utf8StringArray:
                // The length prefix keeps element boundaries apart: ["ab","c"] gives "sa:2:ab1:c"
                // and ["a","bc"] gives "sa:1:a2:bc".
                var sb = new StringBuilder("sa:");
                foreach (string s in _strings)
                    sb.Append(s.Length.ToString(inv)).Append(':').Append(s);
                return sb.ToString();
            default:
                // Int64Array is the one kind left that a factory can produce; [1, 2] gives
                // "ia:1,2" and an empty array gives "ia:".
                return "ia:" + string.Join(",", _int64s.Select(v => v.ToString(inv)));
        }
    }
}

/// <summary>A point's payload: field name to value, compared by ordinal name. Immutable.</summary>
public sealed class PayloadDocument
{
    public PayloadDocument(IReadOnlyDictionary<string, PayloadValue> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // Null names or values are refused before the entries are rebuilt into an immutable
        // dictionary keyed by ordinal name.
        if (fields.Any(static kv => kv.Key is null || kv.Value is null))
            throw new ArgumentException("Payload fields need a name and a value. Hint: omit absent fields.", nameof(fields));

        Fields = fields.ToImmutableDictionary(StringComparer.Ordinal);
    }

    public static PayloadDocument Empty { get; } = new(ImmutableDictionary<string, PayloadValue>.Empty);

    public IReadOnlyDictionary<string, PayloadValue> Fields { get; }

    public bool IsEmpty => Fields.Count == 0;

    public bool TryGet(string fieldName, [MaybeNullWhen(false)] out PayloadValue value) =>
        Fields.TryGetValue(fieldName, out value);
}

/// <summary>A collection's declared payload fields. Names are trimmed and compared ordinally.</summary>
internal sealed class PayloadSchema
{
    /// <summary>
    /// TryDefine stores names trimmed, but document and filter lookups use the given name as is.
    /// </summary>
    private readonly Dictionary<string, PayloadFieldKind> _fields = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, PayloadFieldKind> Fields => _fields;

    /// <summary>Declares a field. The same kind again succeeds without change; another kind fails.</summary>
    public Result TryDefine(string fieldName, PayloadFieldKind kind)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
            return Result.Error(VectorErrors.Argument("Payload field name must be non-empty. Hint: use stable names like 'tenant' or 'score'."));

        // Catches casts that are not members, such as (PayloadFieldKind)0.
        if (!Enum.IsDefined(kind))
            return Result.Error(VectorErrors.PayloadType($"Unknown payload field kind {(byte)kind}. Hint: use a PayloadFieldKind member."));

        string name = fieldName.Trim();
        // Defining 'score' as Double twice succeeds, but Int64 after Double returns a PayloadType
        // error and keeps Double.
        if (_fields.TryGetValue(name, out PayloadFieldKind existing))
        {
            return existing == kind
                ? Result.Success()
                : Result.Error(VectorErrors.PayloadType(
                    $"Payload field '{name}' already defined as {existing}; cannot redefine as {kind}. Hint: choose a new field name."));
        }

        _fields[name] = kind;
        return Result.Success();
    }

    /// <summary>Every field of the document must be declared, with its declared kind.</summary>
    public Result TryValidateDocument(PayloadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Ordinal name order makes the reported field the same every time when several are wrong.
        // Declared fields the document lacks are allowed.
        foreach ((string name, PayloadValue value) in document.Fields.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (!_fields.TryGetValue(name, out PayloadFieldKind kind))
                return Result.Error(VectorErrors.PayloadField(
                    $"Payload field '{name}' is not defined. Hint: TryDefinePayloadField first."));

            if (value.Kind != kind)
                return Result.Error(VectorErrors.PayloadType(
                    $"Payload field '{name}' is {kind}, but the value is {value.Kind}. Hint: pass a {kind} value."));
        }

        return Result.Success();
    }

    /// <summary>Declared fields in ordinal name order.</summary>
    public IEnumerable<(string Name, PayloadFieldKind Kind)> Snapshot() =>
        _fields.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => (kv.Key, kv.Value)).ToArray();
}
