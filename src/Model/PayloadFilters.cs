using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Model;

/// <summary>A payload predicate: one of the six filters below.</summary>
public abstract class PayloadFilter
{
    private protected PayloadFilter()
    {
    }
}

/// <summary>The field equals the value (an array field equals the whole array).</summary>
public sealed class PayloadEqFilter : PayloadFilter
{
    public PayloadEqFilter(string field, PayloadValue value)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(value);
        Field = field;
        Value = value;
    }

    public string Field { get; }

    public PayloadValue Value { get; }
}

/// <summary>The field equals one of the values; no values match nothing.</summary>
public sealed class PayloadInFilter : PayloadFilter
{
    public PayloadInFilter(string field, IReadOnlyList<PayloadValue> values)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(values);
        Field = field;
        Values = values.Select(static v => v ?? throw new ArgumentException("In-filter values cannot be null.", nameof(values))).ToArray();
    }

    public string Field { get; }

    public IReadOnlyList<PayloadValue> Values { get; }
}

/// <summary>
/// The field lies within the inclusive bounds; a null bound is open. Only Int64, Double,
/// DateTimeUnixMilliseconds and Boolean fields are ordered; on other fields nothing matches.
/// </summary>
public sealed class PayloadRangeFilter : PayloadFilter
{
    public PayloadRangeFilter(string field, PayloadValue? minInclusive, PayloadValue? maxInclusive)
    {
        ArgumentNullException.ThrowIfNull(field);
        Field = field;
        MinInclusive = minInclusive;
        MaxInclusive = maxInclusive;
    }

    public string Field { get; }

    public PayloadValue? MinInclusive { get; }

    public PayloadValue? MaxInclusive { get; }
}

/// <summary>Every child matches. No children match nothing, as in the indexed path.</summary>
public sealed class PayloadAndFilter : PayloadFilter
{
    public PayloadAndFilter(IReadOnlyList<PayloadFilter> children)
    {
        ArgumentNullException.ThrowIfNull(children);
        Children = children.Select(static c => c ?? throw new ArgumentException("Filter children cannot be null.", nameof(children))).ToArray();
    }

    public IReadOnlyList<PayloadFilter> Children { get; }
}

/// <summary>At least one child matches; no children match nothing.</summary>
public sealed class PayloadOrFilter : PayloadFilter
{
    public PayloadOrFilter(IReadOnlyList<PayloadFilter> children)
    {
        ArgumentNullException.ThrowIfNull(children);
        Children = children.Select(static c => c ?? throw new ArgumentException("Filter children cannot be null.", nameof(children))).ToArray();
    }

    public IReadOnlyList<PayloadFilter> Children { get; }
}

/// <summary>The child does not match (a point lacking the field matches).</summary>
public sealed class PayloadNotFilter : PayloadFilter
{
    public PayloadNotFilter(PayloadFilter child)
    {
        ArgumentNullException.ThrowIfNull(child);
        Child = child;
    }

    public PayloadFilter Child { get; }
}

/// <summary>
/// Matches a filter against one document. The whole filter is checked against the schema first,
/// whatever the document holds; matching then agrees with PayloadSecondaryIndex: equality by the
/// value's string key, ranges by the index's long range key.
/// </summary>
internal static class PayloadFilterEvaluator
{
    public static Result<bool> TryMatch(PayloadFilter filter, PayloadDocument document, PayloadSchema schema)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(schema);

        IError? error = Validate(filter, schema);
        return error is null ? Result.Success(Match(filter, document)) : Result.Error<bool>(error);
    }

    private static IError? Validate(PayloadFilter filter, PayloadSchema schema)
    {
        switch (filter)
        {
            case PayloadEqFilter eq:
                return CheckValues(eq.Field, schema, eq.Value);
            case PayloadInFilter inn:
                return CheckValues(inn.Field, schema, [.. inn.Values]);
            case PayloadRangeFilter range:
                return CheckValues(range.Field, schema, range.MinInclusive, range.MaxInclusive);
            case PayloadAndFilter and:
                return and.Children.Select(c => Validate(c, schema)).FirstOrDefault(e => e is not null);
            case PayloadOrFilter or:
                return or.Children.Select(c => Validate(c, schema)).FirstOrDefault(e => e is not null);
            case PayloadNotFilter not:
                return Validate(not.Child, schema);
            default:
                return VectorErrors.Argument($"Unsupported filter type {filter.GetType().Name}. Hint: build filters from the Payload*Filter classes.");
        }
    }

    private static IError? CheckValues(string field, PayloadSchema schema, params PayloadValue?[] values)
    {
        if (!schema.Fields.TryGetValue(field, out PayloadFieldKind kind))
            return VectorErrors.PayloadField($"Filter field '{field}' is not defined. Hint: TryDefinePayloadField first.");

        foreach (PayloadValue? value in values)
        {
            if (value is not null && value.Kind != kind)
                return VectorErrors.PayloadType(
                    $"Filter on field '{field}' passes a {value.Kind} value, but the field is {kind}. Hint: pass a {kind} value.");
        }

        return null;
    }

    private static bool Match(PayloadFilter filter, PayloadDocument document) => filter switch
    {
        PayloadEqFilter eq => document.TryGet(eq.Field, out PayloadValue? v) && v.Equals(eq.Value),
        PayloadInFilter inn => document.TryGet(inn.Field, out PayloadValue? v) && inn.Values.Any(v.Equals),
        PayloadRangeFilter range => document.TryGet(range.Field, out PayloadValue? v) && InRange(v, range),
        PayloadAndFilter and => and.Children.Count > 0 && and.Children.All(c => Match(c, document)),
        PayloadOrFilter or => or.Children.Any(c => Match(c, document)),
        PayloadNotFilter not => !Match(not.Child, document),
        _ => false,
    };

    private static bool InRange(PayloadValue value, PayloadRangeFilter range)
    {
        if (!PayloadSecondaryIndex.TryRangeKey(value, out long key))
            return false;

        long min = range.MinInclusive is { } mn && PayloadSecondaryIndex.TryRangeKey(mn, out long lo) ? lo : long.MinValue;
        long max = range.MaxInclusive is { } mx && PayloadSecondaryIndex.TryRangeKey(mx, out long hi) ? hi : long.MaxValue;
        return key >= min && key <= max;
    }
}
