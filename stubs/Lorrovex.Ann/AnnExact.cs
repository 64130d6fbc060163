// Stand-in for the Lorrovex.Ann package, which no registry serves: candidates, hits and exact
// brute-force search.
using System.Collections.Immutable;
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>
/// A point id with its vector: a whole float[], a row of a slab array, or a row of a mapped slab
/// read through a pointer. DenseSpan reads in place; Dense copies out a row.
/// </summary>
public sealed unsafe class AnnExactCandidate
{
    private readonly float[]? _array;
    private readonly nint _mapped;
    private readonly int _offset;
    private readonly int _dimensions;

    public AnnExactCandidate(ulong id, float[] dense)
        : this(id, dense, 0, dense.Length)
    {
    }

    public AnnExactCandidate(ulong id, float[] slab, int offset, int dimensions)
    {
        ArgumentNullException.ThrowIfNull(slab);
        Id = id;
        _array = slab;
        _offset = offset;
        _dimensions = dimensions;
    }

    public AnnExactCandidate(ulong id, nint mappedFloats, int offset, int dimensions)
    {
        Id = id;
        _mapped = mappedFloats;
        _offset = offset;
        _dimensions = dimensions;
    }

    public ulong Id { get; }

    public ReadOnlySpan<float> DenseSpan => _array is not null
        ? _array.AsSpan(_offset, _dimensions)
        : new ReadOnlySpan<float>((float*)_mapped + _offset, _dimensions);

    /// <summary>The vector itself for a whole-array candidate, else a copy of its row.</summary>
    public float[] Dense => _array is not null && _offset == 0 && _dimensions == _array.Length
        ? _array
        : DenseSpan.ToArray();
}

/// <summary>A search hit; higher scores are better.</summary>
public readonly record struct AnnExactHit(ulong Id, float Score);

/// <summary>Brute-force k nearest neighbours.</summary>
public static class AnnExactKnn
{
    public static Result<ImmutableArray<AnnExactHit>> TrySearch(
        ReadOnlySpan<float> query,
        IReadOnlyList<AnnExactCandidate> candidates,
        AnnMetric metric,
        int k)
    {
        if (k < 1)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument($"k must be at least 1 (got {k})."));
        }

        if (!Enum.IsDefined(metric))
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument($"Unknown metric value {(byte)metric}."));
        }

        var top = new AnnTopK(k);
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            var dense = candidate.DenseSpan;
            // A point deleted after the candidate list was taken shows up with an empty vector.
            if (dense.IsEmpty)
            {
                continue;
            }

            if (dense.Length != query.Length)
            {
                return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Dimension(
                    $"Point {candidate.Id} dims {dense.Length} != query dims {query.Length}."));
            }

            top.Add(candidate.Id, AnnDistance.Score(metric, query, dense));
        }

        return Result.Success(top.ToBestFirst());
    }
}

/// <summary>Keeps the k best hits seen; ties go to the smaller id.</summary>
internal sealed class AnnTopK(int k)
{
    // The root is the worst hit kept, so it is the one a better hit replaces.
    private readonly PriorityQueue<AnnExactHit, AnnExactHit> _heap = new(Worse.Instance);

    public int Count => _heap.Count;

    public void Add(ulong id, float score)
    {
        var hit = new AnnExactHit(id, score);
        if (_heap.Count < k)
        {
            _heap.Enqueue(hit, hit);
        }
        else if (Worse.Instance.Compare(_heap.Peek(), hit) < 0)
        {
            _heap.DequeueEnqueue(hit, hit);
        }
    }

    public ImmutableArray<AnnExactHit> ToBestFirst()
    {
        var hits = _heap.UnorderedItems.Select(item => item.Element).ToArray();
        Array.Sort(hits, (a, b) => Worse.Instance.Compare(b, a));
        return [.. hits];
    }

    /// <summary>Orders worst first: lower score, then larger id.</summary>
    private sealed class Worse : IComparer<AnnExactHit>
    {
        public static readonly Worse Instance = new();

        public int Compare(AnnExactHit x, AnnExactHit y)
        {
            var byScore = x.Score.CompareTo(y.Score);
            return byScore != 0 ? byScore : y.Id.CompareTo(x.Id);
        }
    }
}
