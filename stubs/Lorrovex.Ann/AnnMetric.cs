// Stand-in for the Lorrovex.Ann package, which no registry serves: metrics and scoring.
using System.Numerics;
using System.Runtime.InteropServices;
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>Dense similarity metric; stored as a byte, so values never change.</summary>
public enum AnnMetric : byte
{
    L2 = 0,
    Cosine = 1,
    InnerProduct = 2,
}

/// <summary>The published set of metrics.</summary>
public static class AnnMetricCatalog
{
    public static Result TryValidate(AnnMetric metric) =>
        Enum.IsDefined(metric)
            ? Result.Success()
            : Result.Error(AnnErrors.Argument($"Unknown metric value {(byte)metric}. Hint: L2, Cosine or InnerProduct."));
}

/// <summary>
/// Scores where higher is better: cosine similarity, minus the Euclidean distance, or the dot
/// product.
/// </summary>
public static class AnnDistance
{
    public static Result<float> TryScore(AnnMetric metric, ReadOnlySpan<float> query, ReadOnlySpan<float> candidate)
    {
        if (query.Length != candidate.Length)
        {
            return Result.Error<float>(AnnErrors.Dimension($"Query dims {query.Length} != candidate dims {candidate.Length}."));
        }

        if (!Enum.IsDefined(metric))
        {
            return Result.Error<float>(AnnErrors.Argument($"Unknown metric value {(byte)metric}."));
        }

        return Result.Success(Score(metric, query, candidate));
    }

    /// <summary>Scores two vectors of equal length under a defined metric.</summary>
    internal static float Score(AnnMetric metric, ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        switch (metric)
        {
            case AnnMetric.L2:
                return -MathF.Sqrt(SquaredDistance(a, b));
            case AnnMetric.InnerProduct:
                return Dot(a, b);
            default:
                var norms = MathF.Sqrt(Dot(a, a)) * MathF.Sqrt(Dot(b, b));
                return norms > 0f ? Dot(a, b) / norms : 0f;
        }
    }

    public static void NormalizeL2InPlace(Span<float> vector)
    {
        var norm = MathF.Sqrt(Dot(vector, vector));
        if (norm <= 0f)
        {
            return;
        }

        for (var i = 0; i < vector.Length; i++)
        {
            vector[i] /= norm;
        }
    }

    internal static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var sum = Vector<float>.Zero;
        var va = MemoryMarshal.Cast<float, Vector<float>>(a);
        var vb = MemoryMarshal.Cast<float, Vector<float>>(b);
        for (var i = 0; i < va.Length; i++)
        {
            sum += va[i] * vb[i];
        }

        var total = Vector.Sum(sum);
        for (var i = va.Length * Vector<float>.Count; i < a.Length; i++)
        {
            total += a[i] * b[i];
        }

        return total;
    }

    internal static float SquaredDistance(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var sum = Vector<float>.Zero;
        var va = MemoryMarshal.Cast<float, Vector<float>>(a);
        var vb = MemoryMarshal.Cast<float, Vector<float>>(b);
        for (var i = 0; i < va.Length; i++)
        {
            var d = va[i] - vb[i];
            sum += d * d;
        }

        var total = Vector.Sum(sum);
        for (var i = va.Length * Vector<float>.Count; i < a.Length; i++)
        {
            var d = a[i] - b[i];
            total += d * d;
        }

        return total;
    }
}
