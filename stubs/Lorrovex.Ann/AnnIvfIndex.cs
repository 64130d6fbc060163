// Stand-in for the Lorrovex.Ann package, which no registry serves: the inverted-file (IVF) index.
using System.Collections.Immutable;
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>
/// Inverted-file index: k-means coarse centroids, one posting list per centroid, the Nprobe best
/// lists searched. Keeps its own copy of every vector; a posting keeps its index until removed,
/// and a build gives postings[i] the posting index i.
/// </summary>
public sealed class AnnIvfIndex
{
    private const int TrainIterations = 10;
    private const int Seed = 0x1F5;
    private readonly AnnMetric _metric;
    private readonly AnnIvfParameters _parameters;
    private readonly List<ulong> _ids = [];
    private readonly List<float[]?> _vectors = [];
    private readonly List<float> _norms = [];
    private readonly List<int> _lists = [];
    private readonly Dictionary<ulong, int> _byId = [];
    private float[] _centroids = [];
    private List<int>[] _members = [];
    private int _dimensions;

    public AnnIvfIndex(AnnMetric metric, AnnIvfParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        _metric = metric;
        _parameters = parameters;
    }

    private int ListCount => _members.Length;

    /// <summary>
    /// Trains min(Nlist, count) coarse lists on the postings and assigns each one. Empty rows (points
    /// deleted meanwhile) and earlier duplicates of an id keep their index as a hole.
    /// </summary>
    public Result TryBuild(IReadOnlyList<AnnExactCandidate> postings)
    {
        ArgumentNullException.ThrowIfNull(postings);
        if (!AnnRows.TryDimensions(postings).IsSuccess(out var dims, out var error))
        {
            return Result.Error(error);
        }

        _ids.Clear();
        _vectors.Clear();
        _norms.Clear();
        _lists.Clear();
        _byId.Clear();
        _centroids = [];
        _members = [];
        _dimensions = dims;
        foreach (var posting in postings)
        {
            var vector = posting.DenseSpan.IsEmpty ? null : posting.DenseSpan.ToArray();
            Append(posting.Id, vector);
            if (vector is not null && _byId.Remove(posting.Id, out var earlier))
            {
                _vectors[earlier] = null;
            }

            if (vector is not null)
            {
                _byId[posting.Id] = _ids.Count - 1;
            }
        }

        if (_byId.Count == 0)
        {
            return Result.Success();
        }

        var data = _vectors.OfType<float[]>().SelectMany(vector => vector).ToArray();
        var lists = Math.Min(_parameters.Nlist, _byId.Count);
        _centroids = AnnKMeans.Train(data, _byId.Count, dims, lists, TrainIterations, Seed, _metric == AnnMetric.Cosine);
        _members = Enumerable.Range(0, lists).Select(_ => new List<int>()).ToArray();

        for (var i = 0; i < _vectors.Count; i++)
        {
            if (_vectors[i] is { } vector)
            {
                _lists[i] = Assign(vector);
                _members[_lists[i]].Add(i);
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// One candidate per posting index, in index order and with the same id: the vector minus the
    /// centroid of its list (holes come back with an empty vector).
    /// </summary>
    public Result<IReadOnlyList<AnnExactCandidate>> TryBuildResidualPostings()
    {
        var rows = new List<AnnExactCandidate>(_ids.Count);
        for (var i = 0; i < _ids.Count; i++)
        {
            rows.Add(new AnnExactCandidate(_ids[i], _vectors[i] is { } vector ? Minus(vector, Centroid(_lists[i])) : []));
        }

        return Result.Success<IReadOnlyList<AnnExactCandidate>>(rows);
    }

    /// <summary>
    /// Adds a posting at a new index in the list of its nearest centroid; an id already present
    /// is replaced. The first vector of a never-trained index becomes its only centroid.
    /// </summary>
    public Result TryInsert(AnnExactCandidate posting)
    {
        ArgumentNullException.ThrowIfNull(posting);
        var dense = posting.DenseSpan;
        if (dense.IsEmpty)
        {
            return Result.Error(AnnErrors.Argument($"Point {posting.Id} has no vector."));
        }

        if (_dimensions != 0 && dense.Length != _dimensions)
        {
            return Result.Error(AnnErrors.Dimension($"Point {posting.Id} dims {dense.Length} != index dims {_dimensions}."));
        }

        if (ListCount == 0)
        {
            _dimensions = dense.Length;
            _centroids = dense.ToArray();
            _members = [[]];
        }

        TryRemove(posting.Id);
        var vector = dense.ToArray();
        Append(posting.Id, vector);
        var index = _ids.Count - 1;
        _lists[index] = Assign(vector);
        _members[_lists[index]].Add(index);
        _byId[posting.Id] = index;
        return Result.Success();
    }

    public Result TryRemove(ulong id)
    {
        if (!_byId.Remove(id, out var index))
        {
            return Result.Error(AnnErrors.Argument($"Point {id} is not in the IVF index."));
        }

        _members[_lists[index]].Remove(index);
        _vectors[index] = null;
        _lists[index] = -1;
        return Result.Success();
    }

    public bool TryGetPostingIndex(ulong id, out int postingIndex) => _byId.TryGetValue(id, out postingIndex);

    /// <summary>A copy of the centroid of the list the posting is assigned to.</summary>
    public bool TryGetCentroid(int postingIndex, out float[] centroid)
    {
        if (postingIndex < 0 || postingIndex >= _lists.Count || _lists[postingIndex] < 0)
        {
            centroid = [];
            return false;
        }

        centroid = Centroid(_lists[postingIndex]).ToArray();
        return true;
    }

    /// <summary>
    /// Probes the Nprobe best lists (more while an allow set leaves fewer than k candidates).
    /// Candidates are scored exactly; with a trained quantizer they are first ranked by their
    /// codes into a shortlist of max(k * 10, 50) that is then re-ranked exactly. Residual codes
    /// approximate the vector minus its list's centroid.
    /// </summary>
    public Result<ImmutableArray<AnnExactHit>> TrySearch(
        ReadOnlySpan<float> query,
        int k,
        AnnProductQuantizer? quantizer,
        bool residual,
        IReadOnlySet<ulong>? allowIds)
    {
        if (k < 1)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument($"k must be at least 1 (got {k})."));
        }

        if (_dimensions != 0 && query.Length != _dimensions)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Dimension($"Query dims {query.Length} != index dims {_dimensions}."));
        }

        if (_byId.Count == 0 || ListCount == 0)
        {
            return Result.Success(ImmutableArray<AnnExactHit>.Empty);
        }

        var order = new AnnTopK(ListCount);
        for (var c = 0; c < ListCount; c++)
        {
            order.Add((ulong)c, AnnDistance.Score(_metric, query, Centroid(c)));
        }

        var pq = quantizer is { IsTrained: true } && quantizer.Dimensions == _dimensions ? quantizer : null;
        var innerProduct = _metric != AnnMetric.L2;
        var target = query.ToArray();
        if (_metric == AnnMetric.Cosine)
        {
            AnnDistance.NormalizeL2InPlace(target);
        }

        var shared = pq is not null && (!residual || innerProduct) ? pq.BuildTable(target, innerProduct) : null;
        var shortlist = pq is null ? null : new AnnTopK(Math.Max(k * 10, 50));
        var top = new AnnTopK(k);
        var found = 0;
        var probed = 0;
        foreach (var list in order.ToBestFirst())
        {
            if (probed++ >= _parameters.Nprobe && found >= k)
            {
                break;
            }

            var centroid = Centroid((int)list.Id);
            var table = shared;
            var offset = 0f;
            if (pq is not null && residual)
            {
                offset = innerProduct ? AnnDistance.Dot(target, centroid) : 0f;
                table = innerProduct ? shared : pq.BuildTable(Minus(query, centroid), innerProduct: false);
            }

            foreach (var index in _members[(int)list.Id])
            {
                if (allowIds is not null && !allowIds.Contains(_ids[index]))
                {
                    continue;
                }

                found++;
                if (pq is not null && pq.TryLookup(table!, index, out var approx))
                {
                    shortlist!.Add((ulong)index, _metric switch
                    {
                        AnnMetric.L2 => -approx,
                        AnnMetric.Cosine => _norms[index] > 0f ? (offset + approx) / _norms[index] : 0f,
                        _ => offset + approx,
                    });
                }
                else
                {
                    top.Add(_ids[index], AnnDistance.Score(_metric, query, _vectors[index]));
                }
            }
        }

        if (shortlist is not null)
        {
            foreach (var hit in shortlist.ToBestFirst())
            {
                var index = (int)hit.Id;
                top.Add(_ids[index], AnnDistance.Score(_metric, query, _vectors[index]));
            }
        }

        return Result.Success(top.ToBestFirst());
    }

    /// <summary>Centroids, per-index bookkeeping, and per posting its vector copy and lookups.</summary>
    public long EstimateMemoryBytes() =>
        64 + 4L * _centroids.Length + 24L * _ids.Count + _byId.Count * (4L * _dimensions + 52);

    private ReadOnlySpan<float> Centroid(int list) => _centroids.AsSpan(list * _dimensions, _dimensions);

    private static float[] Minus(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var difference = new float[a.Length];
        for (var d = 0; d < difference.Length; d++)
        {
            difference[d] = a[d] - b[d];
        }

        return difference;
    }

    private void Append(ulong id, float[]? vector)
    {
        _ids.Add(id);
        _vectors.Add(vector);
        _norms.Add(vector is null ? 0f : MathF.Sqrt(AnnDistance.Dot(vector, vector)));
        _lists.Add(-1);
    }

    private int Assign(ReadOnlySpan<float> vector) =>
        AnnKMeans.Nearest(vector, _centroids, ListCount, _dimensions, _metric == AnnMetric.Cosine);
}
