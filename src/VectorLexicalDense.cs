/*
 * Turns text into a fixed-size dense vector. Each token from SparseTextTokenizer is hashed into
 * two positions, the second with a hash-chosen sign, and the sum is scaled to unit length.
 */
using Robotico.Result;
using BelvoNia.Model;

namespace BelvoNia;

/// <summary>
/// Deterministic hashing-trick dense vector for lexical text retrieval over the shared mmap embedding slab.
/// </summary>
internal static class VectorLexicalDense
{
    public static Result<float[]> TryHash(string text, int dimensions)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (dimensions < 1)
        {
            return Result.Error<float[]>(VectorErrors.Dimension(
                "Collection dimensions must be ≥ 1. Hint: register the collection first."));
        }

        var tokens = SparseTextTokenizer.TryTokenize(text);
        if (!tokens.IsSuccess(out var parts, out var error))
        {
            return Result.Error<float[]>(error!);
        }

        var vector = new float[dimensions];
        // Text with no tokens gets a unit vector on position 0, so the result is not all zero.
        if (parts.Count == 0)
        {
            vector[0] = 1f;
            return Result.Success(vector);
        }

        foreach (var token in parts)
        {
            AddToken(vector, token);
        }

        var norm = 0f;
        for (var i = 0; i < vector.Length; i++)
        {
            norm += vector[i] * vector[i];
        }

        // Tokens can cancel out. When a and b coincide and the sign is negative, that position
        // gets +1 and then -1.
        if (norm <= 0f)
        {
            vector[0] = 1f;
            return Result.Success(vector);
        }

        var inv = 1f / MathF.Sqrt(norm);
        for (var i = 0; i < vector.Length; i++)
        {
            vector[i] *= inv;
        }

        return Result.Success(vector);
    }

    private static void AddToken(float[] vector, string token)
    {
        // FNV-1a over the token's UTF-16 chars. Position a comes from the whole hash, b from its
        // upper 16 bits, and the lowest bit sets b's sign.
        var hash = 2166136261u;
        foreach (var ch in token)
        {
            hash ^= ch;
            hash *= 16777619u;
        }

        var dim = vector.Length;
        var a = (int)(hash % (uint)dim);
        var b = (int)((hash >> 16) % (uint)dim);
        vector[a]++;
        vector[b] += (hash & 1u) == 0 ? 1f : -1f;
    }
}
