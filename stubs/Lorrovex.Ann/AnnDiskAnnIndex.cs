// Stand-in for the Lorrovex.Ann package, which no registry serves: the DiskANN (Vamana) graph index.
using System.Collections.Immutable;
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>
/// Vamana graph: a random start graph refined by two passes of greedy search and robust pruning
/// (alpha 1, then Alpha) to MaxDegree links, searched greedily from the medoid with a list of
/// max(BeamWidth, k). Vectors stay resident until DropVectors; after that they are read through
/// the embedding source each call is given.
/// </summary>
public sealed class AnnDiskAnnIndex
{
    private const int FormatVersion = 1;
    private const int Seed = 0x5EED;

    // The build lets link lists overfill by this factor before pruning them, then trims them.
    private const float BuildSlack = 1.3f;
    private static readonly byte[] Magic = "LXDA"u8.ToArray();
    private readonly AnnMetric _metric;
    private readonly AnnDiskAnnParameters _parameters;
    private readonly List<ulong> _ids = [];
    private readonly List<List<int>?> _neighbors = [];
    private readonly Dictionary<ulong, int> _slots = [];
    private readonly Stack<int> _free = new();
    private float[] _vectors = [];
    private int _dimensions;
    private int _entry = -1;

    public AnnDiskAnnIndex(AnnMetric metric, AnnDiskAnnParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        _metric = metric;
        _parameters = parameters;
    }

    public int Count => _slots.Count;

    /// <summary>True while the index holds its own vectors (until DropVectors).</summary>
    public bool VectorsResident { get; private set; } = true;

    /// <summary>
    /// Builds the graph over the postings' ids, reading each vector through the source. Empty
    /// rows (points deleted meanwhile) and repeated ids are skipped; no rows gives an empty index.
    /// </summary>
    public Result TryBuild(IReadOnlyList<AnnExactCandidate> postings, IAnnEmbeddingSource source)
    {
        ArgumentNullException.ThrowIfNull(postings);
        if (!AnnRows.TryDimensions(postings).IsSuccess(out var dims, out var error))
        {
            return Result.Error(error);
        }

        var ids = postings.Where(p => !p.DenseSpan.IsEmpty).Select(p => p.Id).Distinct().ToList();
        if (!TryRead(ids, dims, source).IsSuccess(out var vectors, out error))
        {
            return Result.Error(error);
        }

        var n = ids.Count;
        var random = new Random(Seed);
        var links = new List<int>[n];
        for (var s = 0; s < n; s++)
        {
            var picked = new HashSet<int>();
            while (picked.Count < Math.Min(_parameters.MaxDegree, n - 1))
            {
                var other = random.Next(n);
                if (other != s)
                {
                    picked.Add(other);
                }
            }

            links[s] = [.. picked];
        }

        Install(ids, vectors, dims, links, Medoid(vectors, n, dims));
        var reader = new VectorReader(this, null);
        var order = Enumerable.Range(0, n).ToArray();
        random.Shuffle(order);
        foreach (var alpha in new[] { 1f, _parameters.Alpha })
        {
            foreach (var s in order)
            {
                reader.TryGet(s, out var vector);
                Link(s, vector, alpha, reader, BuildSlack);
            }
        }

        for (var s = 0; s < n; s++)
        {
            if (_neighbors[s]!.Count > _parameters.MaxDegree && reader.TryGet(s, out var vector))
            {
                _neighbors[s] = Prune(s, vector, _neighbors[s]!, _parameters.Alpha, reader);
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Reads a point through the source and links it into the graph, pruning the back-edges it
    /// adds; an id already present is replaced.
    /// </summary>
    public Result TryInsert(ulong id, int dimensions, IAnnEmbeddingSource source)
    {
        if (dimensions < 1)
        {
            return Result.Error(AnnErrors.Argument($"Dimensions must be positive (got {dimensions})."));
        }

        if (Count > 0 && dimensions != _dimensions)
        {
            return Result.Error(AnnErrors.Dimension($"Point {id} dims {dimensions} != index dims {_dimensions}."));
        }

        if (!TryRead([id], dimensions, source).IsSuccess(out var vector, out var error))
        {
            return Result.Error(error);
        }

        if (_slots.Remove(id, out var old))
        {
            Unlink(old, new VectorReader(this, source));
        }

        _dimensions = dimensions;
        if (!_free.TryPop(out var slot))
        {
            slot = _ids.Count;
            _ids.Add(id);
            _neighbors.Add([]);
        }

        _ids[slot] = id;
        _neighbors[slot] = [];
        _slots[id] = slot;
        if (VectorsResident)
        {
            if (_vectors.Length < (slot + 1) * dimensions)
            {
                Array.Resize(ref _vectors, Math.Max((slot + 1) * dimensions, _vectors.Length * 2));
            }

            vector.CopyTo(_vectors, slot * dimensions);
        }

        if (_entry < 0)
        {
            _entry = slot;
        }
        else
        {
            Link(slot, vector, _parameters.Alpha, new VectorReader(this, source), 1f);
        }

        return Result.Success();
    }

    /// <summary>Unlinks a point; each node that linked to it is re-pruned over its links plus the point's.</summary>
    public Result TryRemove(ulong id)
    {
        if (!_slots.Remove(id, out var slot))
        {
            return Result.Error(AnnErrors.Argument($"Point {id} is not in the DiskANN graph."));
        }

        Unlink(slot, new VectorReader(this, null));
        return Result.Success();
    }

    /// <summary>
    /// Greedy beam search; every node reached is a candidate, scored exactly. With an allow set
    /// the list grows while fewer than k allowed points were reached. reserved is unused.
    /// </summary>
    public Result<ImmutableArray<AnnExactHit>> TrySearch(
        ReadOnlySpan<float> query,
        int k,
        IAnnEmbeddingSource source,
        object? reserved,
        IReadOnlySet<ulong>? allowIds)
    {
        if (k < 1)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument($"k must be at least 1 (got {k})."));
        }

        if (Count > 0 && query.Length != _dimensions)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Dimension($"Query dims {query.Length} != index dims {_dimensions}."));
        }

        var target = query.ToArray();
        Prepare(target);
        var reader = new VectorReader(this, source);
        var listSize = Math.Max(_parameters.BeamWidth, k);
        while (true)
        {
            var reached = new List<(float Distance, int Slot)>();
            Search(target, queryKey: true, listSize, reader, reached);
            var top = new AnnTopK(k);
            foreach (var (_, slot) in reached)
            {
                if ((allowIds is null || allowIds.Contains(_ids[slot])) && reader.TryGet(slot, out var vector))
                {
                    top.Add(_ids[slot], AnnDistance.Score(_metric, query, vector));
                }
            }

            if (top.Count >= k || allowIds is null || listSize >= Count)
            {
                return Result.Success(top.ToBestFirst());
            }

            listSize = (int)Math.Min(Count, listSize * 4L);
        }
    }

    /// <summary>Empties the index (graph and vectors).</summary>
    public void Clear()
    {
        _ids.Clear();
        _neighbors.Clear();
        _slots.Clear();
        _free.Clear();
        _vectors = [];
        _dimensions = 0;
        _entry = -1;
        VectorsResident = true;
    }

    /// <summary>Releases the resident vectors; the graph stays and reads go through a source.</summary>
    public void DropVectors()
    {
        _vectors = [];
        VectorsResident = false;
    }

    public long EstimateMemoryBytes() =>
        EstimateGraphBytes() + (VectorsResident ? (long)Count * _dimensions * sizeof(float) : 0);

    /// <summary>Bytes of the graph alone: ids, link counts and links of the live nodes.</summary>
    public long EstimateGraphBytes() =>
        Count == 0 ? 0 : 64 + _slots.Values.Sum(slot => 36L + 4L * _neighbors[slot]!.Count);

    /// <summary>
    /// Little-endian: "LXDA", int version, metric byte, int dims, int node count, int entry node
    /// (-1 when empty), then per node its ulong id, int link count and int links as node
    /// numbers (positions in this list). Vectors are not included.
    /// </summary>
    public Result<byte[]> TryExportGraph()
    {
        var live = _slots.Values.Order().ToList();
        var number = new Dictionary<int, int>();
        foreach (var slot in live)
        {
            number[slot] = number.Count;
        }

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(Magic);
            writer.Write(FormatVersion);
            writer.Write((byte)_metric);
            writer.Write(_dimensions);
            writer.Write(live.Count);
            writer.Write(_entry < 0 ? -1 : number[_entry]);
            foreach (var slot in live)
            {
                writer.Write(_ids[slot]);
                writer.Write(_neighbors[slot]!.Count);
                _neighbors[slot]!.ForEach(link => writer.Write(number[link]));
            }
        }

        return Result.Success(stream.ToArray());
    }

    /// <summary>
    /// Loads an exported graph and takes each node's vector from its row; rows the graph lacks
    /// are then inserted. A bad or truncated graph, another metric, or a node without a row of
    /// the graph's dims is an error that leaves the index as it was.
    /// </summary>
    public Result TryImportGraph(byte[] graph, IReadOnlyList<AnnExactCandidate> rows)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(rows);
        ulong[] ids;
        List<int>[] links;
        int dims;
        int entry;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(graph, writable: false));
            if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic) || reader.ReadInt32() != FormatVersion
                || reader.ReadByte() != (byte)_metric)
            {
                return Result.Error(AnnErrors.Format("Not a DiskANN graph of this version and metric."));
            }

            dims = reader.ReadInt32();
            var count = reader.ReadInt32();
            entry = reader.ReadInt32();
            if (dims < 0 || count < 0 || count > graph.Length / 12 || entry < -1 || entry >= count || (count > 0) != (entry >= 0))
            {
                return Result.Error(AnnErrors.Format("The DiskANN graph header is out of range."));
            }

            ids = new ulong[count];
            links = new List<int>[count];
            for (var i = 0; i < count; i++)
            {
                ids[i] = reader.ReadUInt64();
                var degree = reader.ReadInt32();
                links[i] = [];
                for (var j = 0; j < degree && j < count; j++)
                {
                    links[i].Add(reader.ReadInt32());
                }

                if (degree < 0 || degree > count || links[i].Any(link => link < 0 || link >= count || link == i))
                {
                    return Result.Error(AnnErrors.Format($"Node {i} of the DiskANN graph has invalid links."));
                }
            }
        }
        catch (EndOfStreamException)
        {
            return Result.Error(AnnErrors.Format("The DiskANN graph is truncated."));
        }

        if (ids.Distinct().Count() != ids.Length)
        {
            return Result.Error(AnnErrors.Format("The DiskANN graph repeats a node id."));
        }

        var source = new AnnPostingEmbeddingSource(rows);
        if (!TryRead(ids, dims, source).IsSuccess(out var vectors, out var error))
        {
            return Result.Error(error);
        }

        Install(ids, vectors, dims, links, entry);
        foreach (var row in rows)
        {
            if (!row.DenseSpan.IsEmpty && !_slots.ContainsKey(row.Id)
                && TryInsert(row.Id, row.DenseSpan.Length, source).IsError(out error))
            {
                return Result.Error(error);
            }
        }

        return Result.Success();
    }

    private void Install(IReadOnlyList<ulong> ids, float[] vectors, int dims, IReadOnlyList<List<int>> links, int entry)
    {
        Clear();
        _dimensions = dims;
        _vectors = vectors;
        _entry = entry;
        for (var i = 0; i < ids.Count; i++)
        {
            _ids.Add(ids[i]);
            _neighbors.Add(links[i]);
            _slots[ids[i]] = i;
        }
    }

    /// <summary>Copies the ids' vectors through a source into one prepared flat array.</summary>
    private Result<float[]> TryRead(IReadOnlyList<ulong> ids, int dims, IAnnEmbeddingSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var vectors = new float[ids.Count * dims];
        for (var i = 0; i < ids.Count; i++)
        {
            var row = vectors.AsSpan(i * dims, dims);
            if (source.TryCopyDense(ids[i], row).IsError(out var error))
            {
                return Result.Error<float[]>(error);
            }

            Prepare(row);
        }

        return Result.Success(vectors);
    }

    /// <summary>Cosine works on unit vectors, so its graph distance is 1 - dot.</summary>
    private void Prepare(Span<float> vector)
    {
        if (_metric == AnnMetric.Cosine)
        {
            AnnDistance.NormalizeL2InPlace(vector);
        }
    }

    /// <summary>Graph distance: 1 - cosine for Cosine, else Euclidean.</summary>
    private float Distance(ReadOnlySpan<float> a, ReadOnlySpan<float> b) => _metric == AnnMetric.Cosine
        ? MathF.Max(0f, 1f - AnnDistance.Dot(a, b))
        : MathF.Sqrt(AnnDistance.SquaredDistance(a, b));

    /// <summary>Search order: -dot for InnerProduct queries, else the graph distance.</summary>
    private float Key(ReadOnlySpan<float> target, ReadOnlySpan<float> vector, bool queryKey) =>
        queryKey && _metric == AnnMetric.InnerProduct ? -AnnDistance.Dot(target, vector) : Distance(target, vector);

    /// <summary>The row nearest to the mean, or -1 when there are none.</summary>
    private static int Medoid(float[] vectors, int n, int dims)
    {
        var mean = new float[dims];
        for (var i = 0; i < vectors.Length; i++)
        {
            mean[i % dims] += vectors[i] / n;
        }

        var best = -1;
        var bestDistance = float.PositiveInfinity;
        for (var s = 0; s < n; s++)
        {
            var distance = AnnDistance.SquaredDistance(mean, vectors.AsSpan(s * dims, dims));
            if (distance < bestDistance)
            {
                (best, bestDistance) = (s, distance);
            }
        }

        return best;
    }

    /// <summary>
    /// Searches for a node's vector, prunes the nodes expanded into its links and adds back-edges;
    /// a neighbour's list is pruned back to MaxDegree once it would pass slack times that.
    /// </summary>
    private void Link(int slot, ReadOnlySpan<float> vector, float alpha, VectorReader reader, float slack)
    {
        var pool = new List<int>(_neighbors[slot]!);
        pool.AddRange(Search(vector, queryKey: false, Math.Max(_parameters.BeamWidth, _parameters.MaxDegree), reader, null));
        _neighbors[slot] = Prune(slot, vector, pool, alpha, reader);
        foreach (var other in _neighbors[slot]!)
        {
            var back = _neighbors[other]!;
            if (back.Contains(slot))
            {
                continue;
            }

            if (back.Count < _parameters.MaxDegree * slack)
            {
                back.Add(slot);
            }
            else if (reader.TryGet(other, out var otherVector))
            {
                _neighbors[other] = Prune(other, otherVector, [.. back, slot], alpha, reader);
            }
        }
    }

    /// <summary>
    /// Frees a slot and repairs every node that linked to it: pruned when vectors can be read,
    /// else its own links first, then the removed node's, up to MaxDegree.
    /// </summary>
    private void Unlink(int slot, VectorReader reader)
    {
        var outgoing = _neighbors[slot]!;
        _neighbors[slot] = null;
        _free.Push(slot);
        for (var p = 0; p < _neighbors.Count; p++)
        {
            if (_neighbors[p] is not { } links || !links.Remove(slot))
            {
                continue;
            }

            var pool = links.Union(outgoing).Where(o => o != p && o != slot).ToList();
            _neighbors[p] = pool.Count <= _parameters.MaxDegree ? pool
                : reader.TryGet(p, out var vector) ? Prune(p, vector, pool, _parameters.Alpha, reader)
                : pool.Take(_parameters.MaxDegree).ToList();
        }

        if (_entry == slot)
        {
            _entry = outgoing.FirstOrDefault(o => _neighbors[o] is not null, _slots.Count > 0 ? _slots.Values.First() : -1);
        }
    }

    /// <summary>
    /// Robust pruning: nearest candidate first; a later one is dropped when alpha times its
    /// distance to a chosen link is within its distance to the node.
    /// </summary>
    private List<int> Prune(int slot, ReadOnlySpan<float> vector, List<int> candidates, float alpha, VectorReader reader)
    {
        var pool = new List<(float Distance, int Slot)>();
        foreach (var candidate in candidates.Distinct())
        {
            if (candidate != slot && reader.TryGet(candidate, out var other))
            {
                pool.Add((Distance(vector, other), candidate));
            }
        }

        pool.Sort();
        var chosen = new List<int>(_parameters.MaxDegree);
        var dropped = new bool[pool.Count];
        for (var i = 0; i < pool.Count && chosen.Count < _parameters.MaxDegree; i++)
        {
            if (dropped[i] || !reader.TryGet(pool[i].Slot, out var star))
            {
                continue;
            }

            chosen.Add(pool[i].Slot);
            for (var j = i + 1; j < pool.Count; j++)
            {
                dropped[j] = dropped[j] || (reader.TryGet(pool[j].Slot, out var other) && alpha * Distance(star, other) <= pool[j].Distance);
            }
        }

        return chosen;
    }

    /// <summary>
    /// Greedy beam search from the entry node keeping the listSize best nodes; returns the nodes
    /// expanded and adds every node reached, with its key, to reached.
    /// </summary>
    private List<int> Search(
        ReadOnlySpan<float> target,
        bool queryKey,
        int listSize,
        VectorReader reader,
        List<(float Distance, int Slot)>? reached)
    {
        var expanded = new List<int>();
        if (_entry < 0 || !reader.TryGet(_entry, out var start))
        {
            return expanded;
        }

        var beam = new List<(float Distance, int Slot)> { (Key(target, start, queryKey), _entry) };
        var seen = new HashSet<int> { _entry };
        var done = new HashSet<int>();
        reached?.Add(beam[0]);
        // Every beam entry before the cursor has been expanded.
        for (var cursor = 0; cursor < beam.Count; cursor++)
        {
            var slot = beam[cursor].Slot;
            if (!done.Add(slot))
            {
                continue;
            }

            expanded.Add(slot);
            foreach (var neighbour in _neighbors[slot]!)
            {
                if (!seen.Add(neighbour) || !reader.TryGet(neighbour, out var vector))
                {
                    continue;
                }

                var entry = (Distance: Key(target, vector, queryKey), Slot: neighbour);
                reached?.Add(entry);
                if (beam.Count < listSize || entry.Distance < beam[^1].Distance)
                {
                    var at = beam.BinarySearch(entry);
                    at = at < 0 ? ~at : at;
                    beam.Insert(at, entry);
                    cursor = Math.Min(cursor, at - 1);
                    if (beam.Count > listSize)
                    {
                        beam.RemoveAt(listSize);
                    }
                }
            }
        }

        return expanded;
    }

    /// <summary>
    /// Reads prepared vectors for one call: resident rows in place, else copies through the
    /// source (kept for the call; a failed read makes the node unreadable).
    /// </summary>
    private sealed class VectorReader(AnnDiskAnnIndex index, IAnnEmbeddingSource? source)
    {
        private readonly Dictionary<int, float[]?> _copies = [];

        public bool TryGet(int slot, out ReadOnlySpan<float> vector)
        {
            if (index.VectorsResident)
            {
                vector = index._vectors.AsSpan(slot * index._dimensions, index._dimensions);
                return true;
            }

            if (!_copies.TryGetValue(slot, out var copy))
            {
                copy = new float[index._dimensions];
                if (source?.TryCopyDense(index._ids[slot], copy).IsSuccess() == true)
                {
                    index.Prepare(copy);
                }
                else
                {
                    copy = null;
                }

                _copies[slot] = copy;
            }

            vector = copy;
            return copy is not null;
        }
    }
}
