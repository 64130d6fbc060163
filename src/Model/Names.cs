/*
 * Validated names for collections and tenants. TryCreate refuses null, empty or all-whitespace
 * input with an argument error; otherwise it keeps the trimmed text, so Value and ToString never
 * carry outer whitespace.
 */
using Robotico.Result;

namespace BelvoNia.Model;

/// <summary>A collection name: not blank, trimmed.</summary>
public sealed class CollectionName
{
    private CollectionName(string value) => Value = value;

    public string Value { get; }

    /// <summary>
    /// Example: "  docs " becomes "docs", and "   " returns the error.
    /// </summary>
    public static Result<CollectionName> TryCreate(string name) =>
        string.IsNullOrWhiteSpace(name)
            ? Result.Error<CollectionName>(VectorErrors.Argument("Collection name is blank. Hint: pass a non-empty name."))
            : Result.Success(new CollectionName(name.Trim()));

    public override string ToString() => Value;
}

/// <summary>A tenant name: not blank, trimmed.</summary>
public sealed class TenantName
{
    private TenantName(string value) => Value = value;

    public string Value { get; }

    public static Result<TenantName> TryCreate(string name) =>
        string.IsNullOrWhiteSpace(name)
            ? Result.Error<TenantName>(VectorErrors.Argument("Tenant name is blank. Hint: pass a non-empty name."))
            : Result.Success(new TenantName(name.Trim()));

    public override string ToString() => Value;
}
