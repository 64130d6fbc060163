using System.Text;
using Robotico.Result;

namespace BelvoNia.Model;

/// <summary>One term of a sparse vector and its weight.</summary>
public readonly record struct SparseTerm(string Term, float Weight);

/// <summary>
/// A bag of weighted terms: one entry per term (ordinal), kept in ordinal term order. Terms whose
/// weights sum to zero are dropped. Immutable.
/// </summary>
public sealed class SparseVector
{
    private readonly SparseTerm[] _terms;
    private readonly Dictionary<string, float> _weights;

    private SparseVector(SparseTerm[] terms)
    {
        _terms = terms;
        _weights = new Dictionary<string, float>(terms.Length, StringComparer.Ordinal);
        foreach (SparseTerm term in terms)
        {
            _weights[term.Term] = term.Weight;
            WeightSum += term.Weight;
        }
    }

    public static SparseVector Empty { get; } = new([]);

    public bool IsEmpty => _terms.Length == 0;

    public int TermCount => _terms.Length;

    public IReadOnlyList<SparseTerm> Terms => _terms;

    /// <summary>Sum of all weights.</summary>
    public float WeightSum { get; }

    /// <summary>Sums the weights of repeated terms. A blank term or a non-finite weight is an Argument error.</summary>
    public static Result<SparseVector> TryCreate(IEnumerable<(string Term, float Weight)> terms)
    {
        ArgumentNullException.ThrowIfNull(terms);
        var sums = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach ((string term, float weight) in terms)
        {
            if (string.IsNullOrWhiteSpace(term))
                return Result.Error<SparseVector>(VectorErrors.Argument("Sparse terms must be non-blank. Hint: drop empty terms."));

            if (!float.IsFinite(weight))
                return Result.Error<SparseVector>(VectorErrors.Argument($"Sparse term '{term}' has weight {weight}. Hint: pass finite weights."));

            float sum = sums.GetValueOrDefault(term) + weight;
            if (!float.IsFinite(sum))
                return Result.Error<SparseVector>(VectorErrors.Argument($"Sparse term '{term}' sums to a non-finite weight. Hint: pass smaller weights."));

            sums[term] = sum;
        }

        SparseTerm[] list = sums
            .Where(static kv => kv.Value != 0f)
            .OrderBy(static kv => kv.Key, StringComparer.Ordinal)
            .Select(static kv => new SparseTerm(kv.Key, kv.Value))
            .ToArray();
        return Result.Success(list.Length == 0 ? Empty : new SparseVector(list));
    }

    /// <summary>Term frequencies of the text's tokens; text with no word gives the empty vector.</summary>
    public static Result<SparseVector> TryFromText(string text)
    {
        Result<IReadOnlyList<string>> tokens = SparseTextTokenizer.TryTokenize(text);
        if (!tokens.IsSuccess(out IReadOnlyList<string>? parts, out var error))
            return Result.Error<SparseVector>(error);

        return TryCreate(parts.Select(static t => (t, 1f)));
    }

    public bool ContainsTerm(string term) => _weights.ContainsKey(term);

    public bool TryGetWeight(string term, out float weight) => _weights.TryGetValue(term, out weight);
}

/// <summary>Splits text into lower-cased (invariant) runs of letters and digits.</summary>
internal static class SparseTextTokenizer
{
    /// <summary>Null is an Argument error; blank text or text with no word gives no tokens.</summary>
    public static Result<IReadOnlyList<string>> TryTokenize(string text)
    {
        if (text is null)
            return Result.Error<IReadOnlyList<string>>(VectorErrors.Argument("Text is null. Hint: pass a string."));

        var tokens = new List<string>();
        var current = new StringBuilder();
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (Rune.IsLetterOrDigit(rune))
            {
                current.Append(Rune.ToLowerInvariant(rune).ToString());
                continue;
            }

            Flush(tokens, current);
        }

        Flush(tokens, current);
        return Result.Success<IReadOnlyList<string>>(tokens);
    }

    private static void Flush(List<string> tokens, StringBuilder current)
    {
        if (current.Length == 0)
            return;

        tokens.Add(current.ToString());
        current.Clear();
    }
}
