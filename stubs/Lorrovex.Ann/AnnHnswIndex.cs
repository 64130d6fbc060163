// Stand-in for the Lorrovex.Ann package, which no registry serves: the HNSW (hierarchical
// navigable small world) graph index and its graph statistics.
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>Shape of an HNSW graph; an empty graph has no entry point.</summary>
public sealed class AnnHnswGraphStats
{
    internal AnnHnswGraphStats(int nodeCount, long edgeCount, ulong? entryPointId)
    {
        NodeCount = nodeCount;
        EdgeCount = edgeCount;
        EntryPointId = entryPointId;
    }

    public int NodeCount { get; }

    /// <summary>Directed links summed over all layers.</summary>
    public long EdgeCount { get; }

    public ulong? EntryPointId { get; }
}

/// <summary>
/// HNSW index. A node with an embedding offset reads its vector from the attached embeddings (a
/// float[] slab or a mapped pointer, addressed in floats); any other node keeps its own copy.
/// Callers serialise writes; searches on an unchanged index may run concurrently.
/// </summary>
/// <remarks>
/// Export format, little-endian: magic "LVXHNSW1", int32 version 1, byte metric, int32 dims,
/// int32 M, int32 node count, int32 max level, int32 entry node (-1 when empty); then per node:
/// uint64 id, int32 level, int32 embedding offset (-1 for a node with its own copy, whose dims
/// floats follow), and for each layer 0..level an int32 link count and that many int32 node
/// numbers. Offset nodes need the same embeddings attached before import; own copies travel in
/// the graph, so an index that never read external embeddings still imports searchable.
/// </remarks>
public sealed unsafe class AnnHnswIndex
{
    private const int Seed = 0x484E5357;
    private const int MaxLevelCap = 30;
    private const int FormatVersion = 1;
    private static readonly byte[] Magic = "LVXHNSW1"u8.ToArray();

    private readonly AnnMetric _metric;
    private readonly AnnHnswParameters _parameters;
    private readonly double _levelFactor;
    private List<Node?> _nodes = [];
    private Dictionary<ulong, int> _byId = [];
    private Stack<int> _free = new();
    private Random _random = new(Seed);
    private int _dims;
    private int _entry = -1;
    private int _maxLevel = -1;
    private float[]? _external;
    private nint _mapped;
    private int _mappedFloats;
    private int _stride;

    public AnnHnswIndex(AnnMetric metric, AnnHnswParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        _metric = metric;
        _parameters = parameters;
        // mL = 1/ln(M); M = 1 would divide by zero, so it levels like M = 2.
        _levelFactor = 1.0 / Math.Log(Math.Max(parameters.M, 2));
    }

    /// <summary>True while a slab array or a mapped pointer is attached.</summary>
    public bool UsesExternalEmbeddings => _external is not null || _mapped != 0;

    /// <summary>Reads offset nodes from a heap slab whose rows are stride floats long.</summary>
    public void AttachExternalEmbeddings(float[] embeddings, int stride)
    {
        ArgumentNullException.ThrowIfNull(embeddings);
        (_external, _mapped, _mappedFloats) = (embeddings, 0, 0);
        SetStride(stride);
    }

    /// <summary>Reads offset nodes from mapped memory holding floatCount floats.</summary>
    public void AttachMappedEmbeddings(nint floats, int floatCount, int dimensions)
    {
        (_external, _mapped, _mappedFloats) = (null, floats, floats == 0 ? 0 : Math.Max(floatCount, 0));
        SetStride(dimensions);
    }

    /// <summary>Swaps in the grown heap slab (also after a mapping went to heap); offsets stay.</summary>
    public void ReplaceExternalEmbeddings(float[] embeddings) =>
        AttachExternalEmbeddings(embeddings, _stride > 0 ? _stride : _dims);

    /// <summary>
    /// Rebuilds the graph; empty vectors (deleted points) are skipped. A posting whose vector lies
    /// inside the attached embeddings (it was taken from the same slab) keeps reading it there at
    /// that offset; any other posting is copied. Each posting is read once, before the old graph goes.
    /// </summary>
    public Result TryBuildWithProgress(IReadOnlyList<AnnExactCandidate> postings, Action<long, long>? progress)
    {
        ArgumentNullException.ThrowIfNull(postings);
        var rows = new List<(ulong Id, int Offset, float[]? Own)>(postings.Count);
        var dims = 0;
        foreach (var posting in postings)
        {
            var dense = posting.DenseSpan;
            if (dense.IsEmpty)
            {
                continue;
            }

            if (dims != 0 && dense.Length != dims)
            {
                return Result.Error(AnnErrors.Dimension($"Point {posting.Id} dims {dense.Length} != {dims}."));
            }

            dims = dense.Length;
            var offset = OffsetInStorage(dense);
            rows.Add((posting.Id, offset, offset < 0 ? dense.ToArray() : null));
        }

        (_nodes, _byId, _free, _random) = ([], [], new Stack<int>(), new Random(Seed));
        (_entry, _maxLevel, _dims) = (-1, -1, dims != 0 ? dims : _stride);
        long total = postings.Count;
        var step = Math.Max(1, rows.Count / 100);
        progress?.Invoke(0, total);
        for (var i = 0; i < rows.Count; i++)
        {
            Add(rows[i].Id, rows[i].Offset, rows[i].Own);
            if ((i + 1) % step == 0 && i + 1 < total)
            {
                progress?.Invoke(i + 1, total);
            }
        }

        progress?.Invoke(total, total);
        return Result.Success();
    }

    /// <summary>Inserts, or replaces, a point with its own copy of the vector.</summary>
    public Result TryInsert(ulong id, float[] dense)
    {
        ArgumentNullException.ThrowIfNull(dense);
        if (dense.Length == 0 || (_byId.Count > 0 && dense.Length != _dims))
        {
            return Result.Error(AnnErrors.Dimension($"Point {id} dims {dense.Length} != index dims {_dims}."));
        }

        _dims = dense.Length;
        Add(id, -1, (float[])dense.Clone());
        return Result.Success();
    }

    /// <summary>Inserts, or replaces, a point read from the attached embeddings at a float offset.</summary>
    public Result TryInsertAtOffset(ulong id, int embeddingOffset)
    {
        if (!UsesExternalEmbeddings || _stride < 1)
        {
            return Result.Error(AnnErrors.Argument($"Point {id}: no embeddings are attached. Hint: attach the slab first."));
        }

        if (_byId.Count > 0 && _stride != _dims)
        {
            return Result.Error(AnnErrors.Dimension($"Attached stride {_stride} != index dims {_dims}."));
        }

        if (embeddingOffset < 0 || (long)embeddingOffset + _stride > StorageFloats())
        {
            return Result.Error(AnnErrors.Argument($"Point {id}: offset {embeddingOffset} is outside the {StorageFloats()} attached floats."));
        }

        _dims = _stride;
        Add(id, embeddingOffset, null);
        return Result.Success();
    }

    /// <summary>Unlinks a point and reconnects the nodes that linked to it.</summary>
    public Result TryRemove(ulong id) => _byId.ContainsKey(id)
        ? RemoveCore(id)
        : Result.Error(AnnErrors.Argument($"Point {id} is not in the index."));

    /// <summary>
    /// Greedy descent through the upper layers, then a beam of max(efSearch, k) at layer 0. With
    /// allowIds only allowed nodes become hits, while every node can still be walked through.
    /// </summary>
    public Result<ImmutableArray<AnnExactHit>> TrySearch(ReadOnlySpan<float> query, int k, int efSearch,
        IReadOnlySet<ulong>? allowIds = null)
    {
        if (k < 1)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Argument($"k must be at least 1 (got {k})."));
        }

        if (_dims != 0 && query.Length != _dims)
        {
            return Result.Error<ImmutableArray<AnnExactHit>>(AnnErrors.Dimension($"Query dims {query.Length} != index dims {_dims}."));
        }

        if (_entry < 0 || allowIds is { Count: 0 })
        {
            return Result.Success(ImmutableArray<AnnExactHit>.Empty);
        }

        var entry = (Node: _entry, Score: Sim(query, _entry));
        for (var level = _maxLevel; level > 0; level--)
        {
            entry = Greedy(query, entry, level);
        }

        var top = new AnnTopK(k);
        foreach (var (node, score) in SearchLayer(query, [entry], Math.Max(efSearch, k), 0, allowIds))
        {
            top.Add(_nodes[node]!.Id, score);
        }

        return Result.Success(top.ToBestFirst());
    }

    /// <summary>Bytes held by the graph and the nodes' own copies; attached slabs are not counted.</summary>
    public long EstimateMemoryBytes() => 128 + (_nodes.Count * 8L) + (_byId.Count * 24L) + _nodes.Sum(node => node is null
        ? 0
        : 64 + (node.Own is null ? 0 : 24 + (node.Own.Length * 4L))
          + node.Out.Zip(node.In).Sum(layer => 80 + ((layer.First.Capacity + layer.Second.Capacity) * 4L)));

    public Result<AnnHnswGraphStats> TryDescribeGraph()
    {
        var edges = _nodes.Sum(node => node?.Out.Sum(links => (long)links.Count) ?? 0);
        return Result.Success(new AnnHnswGraphStats(
            _byId.Count, edges, _entry < 0 ? null : _nodes[_entry]!.Id));
    }

    /// <summary>Writes the graph in the format given on the class; freed slots are left out.</summary>
    public Result<byte[]> TryExportGraph()
    {
        var numbers = new int[_nodes.Count];
        var count = 0;
        for (var i = 0; i < _nodes.Count; i++)
        {
            numbers[i] = _nodes[i] is null ? -1 : count++;
        }

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(Magic);
            writer.Write(FormatVersion);
            writer.Write((byte)_metric);
            writer.Write(_dims);
            writer.Write(_parameters.M);
            writer.Write(count);
            writer.Write(_maxLevel);
            writer.Write(_entry < 0 ? -1 : numbers[_entry]);
            foreach (var node in _nodes.OfType<Node>())
            {
                writer.Write(node.Id);
                writer.Write(node.Level);
                writer.Write(node.Offset);
                foreach (var value in node.Own ?? [])
                {
                    writer.Write(value);
                }

                foreach (var links in node.Out)
                {
                    writer.Write(links.Count);
                    links.ForEach(link => writer.Write(numbers[link]));
                }
            }
        }

        return Result.Success(stream.ToArray());
    }

    /// <summary>
    /// Replaces the graph with an exported one. Offset nodes read the embeddings attached at the
    /// time, so attach them first. On any error the current graph is kept.
    /// </summary>
    public Result TryImportGraph(byte[] graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        try
        {
            return ImportCore(graph);
        }
        catch (EndOfStreamException)
        {
            return Malformed("it is truncated");
        }
    }

    private Result ImportCore(byte[] graph)
    {
        using var reader = new BinaryReader(new MemoryStream(graph, writable: false));
        long Left() => graph.Length - reader.BaseStream.Position;
        if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
        {
            return Malformed("magic mismatch");
        }

        var (version, metric, dims) = (reader.ReadInt32(), reader.ReadByte(), reader.ReadInt32());
        reader.ReadInt32(); // M at export time, informational only.
        var (count, maxLevel, entry) = (reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        if (version != FormatVersion || metric != (byte)_metric)
        {
            return Malformed($"version {version} / metric {metric} does not match this index");
        }

        // A node takes at least 20 bytes, which bounds the count before anything is allocated.
        if (dims < 0 || count < 0 || count > Left() / 20 || (count == 0 ? entry != -1 : (uint)entry >= (uint)count || dims == 0))
        {
            return Malformed($"bad header (dims {dims}, nodes {count}, entry {entry})");
        }

        var nodes = new List<Node?>(count);
        var byId = new Dictionary<ulong, int>(count);
        for (var i = 0; i < count; i++)
        {
            var (id, level, offset) = (reader.ReadUInt64(), reader.ReadInt32(), reader.ReadInt32());
            if (level < 0 || level > maxLevel || level > MaxLevelCap || !byId.TryAdd(id, i) || (offset < 0 && dims * 4L > Left()))
            {
                return Malformed($"node {id} has level {level}, is repeated or is truncated");
            }

            if (offset >= 0 && (!UsesExternalEmbeddings || _stride != dims || (long)offset + dims > StorageFloats()))
            {
                return Malformed($"node {id} reads offset {offset} outside the attached embeddings. Hint: attach the slab first");
            }

            var node = new Node(id, level, offset, offset < 0 ? MemoryMarshal.Cast<byte, float>(reader.ReadBytes(dims * 4)).ToArray() : null);
            foreach (var links in node.Out)
            {
                var linkCount = reader.ReadInt32();
                if (linkCount < 0 || linkCount > Left() / 4)
                {
                    return Malformed($"node {id} has {linkCount} links");
                }

                for (var j = 0; j < linkCount; j++)
                {
                    links.Add(reader.ReadInt32());
                }

                if (links.Distinct().Count() != links.Count)
                {
                    return Malformed($"node {id} repeats a link");
                }
            }

            nodes.Add(node);
        }

        for (var i = 0; i < count; i++)
        {
            for (var level = 0; level <= nodes[i]!.Level; level++)
            {
                foreach (var link in nodes[i]!.Out[level])
                {
                    if ((uint)link >= (uint)count || link == i || nodes[link]!.Level < level)
                    {
                        return Malformed($"node {nodes[i]!.Id} links to a missing node");
                    }

                    nodes[link]!.In[level].Add(i);
                }
            }
        }

        if (count > 0 && nodes[entry]!.Level != maxLevel)
        {
            return Malformed($"the entry node is not on the top level {maxLevel}");
        }

        (_nodes, _byId, _free, _random) = (nodes, byId, new Stack<int>(), new Random(Seed ^ count));
        (_entry, _maxLevel, _dims) = (entry, count > 0 ? maxLevel : -1, count > 0 ? dims : _dims);
        return Result.Success();
    }

    private static Result Malformed(string why) => Result.Error(AnnErrors.Format($"HNSW graph: {why}."));

    private void SetStride(int stride)
    {
        _stride = Math.Max(stride, 0);
        if (_byId.Count == 0 && _stride > 0)
        {
            _dims = _stride;
        }
    }

    private long StorageFloats() => _external?.Length ?? _mappedFloats;

    /// <summary>The float offset of a vector lying inside the attached embeddings, else -1.</summary>
    private int OffsetInStorage(ReadOnlySpan<float> dense)
    {
        long bytes;
        if (_stride < 1 || dense.Length != _stride)
        {
            return -1;
        }

        if (_external is { Length: > 0 } array)
        {
            // Both references are tracked by the GC, so the difference holds even if the array moves.
            bytes = Unsafe.ByteOffset(ref MemoryMarshal.GetArrayDataReference(array), ref MemoryMarshal.GetReference(dense));
        }
        else if (_mapped != 0)
        {
            fixed (float* row = dense)
            {
                bytes = (byte*)row - (byte*)_mapped;
            }
        }
        else
        {
            return -1;
        }

        var offset = bytes / sizeof(float);
        return bytes % sizeof(float) == 0 && offset >= 0 && offset + dense.Length <= StorageFloats() ? (int)offset : -1;
    }

    /// <summary>A node's vector; a stale offset (storage shrank or went away) reads as empty.</summary>
    private ReadOnlySpan<float> VectorOf(int index)
    {
        var node = _nodes[index]!;
        if (node.Own is not null)
        {
            return node.Own;
        }

        if (_external is not null)
        {
            return (long)node.Offset + _dims <= _external.Length ? _external.AsSpan(node.Offset, _dims) : default;
        }

        return _mapped != 0 && (long)node.Offset + _dims <= _mappedFloats
            ? new ReadOnlySpan<float>((float*)_mapped + node.Offset, _dims)
            : default;
    }

    /// <summary>Similarity to a node, higher is closer; an unreadable node scores -infinity.</summary>
    private float Sim(ReadOnlySpan<float> vector, int index)
    {
        var other = VectorOf(index);
        return !other.IsEmpty && other.Length == vector.Length
            ? AnnDistance.Score(_metric, vector, other)
            : float.NegativeInfinity;
    }

    private int Cap(int level) => level == 0 ? 2 * _parameters.M : _parameters.M;

    private void Add(ulong id, int offset, float[]? own)
    {
        if (_byId.ContainsKey(id))
        {
            RemoveCore(id);
        }

        // level = floor(-ln(U) * mL) with U in (0, 1].
        var level = Math.Min((int)(-Math.Log(1.0 - _random.NextDouble()) * _levelFactor), MaxLevelCap);
        var node = new Node(id, level, offset, own);
        if (!_free.TryPop(out var index))
        {
            index = _nodes.Count;
            _nodes.Add(null);
        }

        _nodes[index] = node;
        _byId[id] = index;
        if (_entry < 0)
        {
            (_entry, _maxLevel) = (index, level);
            return;
        }

        var vector = VectorOf(index);
        var entry = (Node: _entry, Score: Sim(vector, _entry));
        for (var layer = _maxLevel; layer > level; layer--)
        {
            entry = Greedy(vector, entry, layer);
        }

        List<(int Node, float Score)> entries = [entry];
        for (var layer = Math.Min(level, _maxLevel); layer >= 0; layer--)
        {
            var found = SearchLayer(vector, entries, _parameters.EfConstruction, layer, null);
            var chosen = Select(index, found, Cap(layer), layer, extend: true);
            SetLinks(index, layer, chosen);
            foreach (var neighbour in chosen)
            {
                var links = _nodes[neighbour]!.Out[layer];
                if (!links.Contains(index))
                {
                    links.Add(index);
                    node.In[layer].Add(neighbour);
                }

                if (links.Count > Cap(layer))
                {
                    SetLinks(neighbour, layer, Select(neighbour, Scored(neighbour, links), Cap(layer), layer));
                }
            }

            entries = found.Count > 0 ? found : entries;
        }

        if (level > _maxLevel)
        {
            (_entry, _maxLevel) = (index, level);
        }
    }

    private Result RemoveCore(ulong id)
    {
        _byId.Remove(id, out var index);
        var node = _nodes[index]!;
        for (var layer = 0; layer <= node.Level; layer++)
        {
            var outs = node.Out[layer].ToArray();
            var ins = node.In[layer].ToArray();
            SetLinks(index, layer, []);
            foreach (var source in ins)
            {
                _nodes[source]!.Out[layer].Remove(index);
            }

            node.In[layer].Clear();
            // Each node that linked here keeps its links and adds, from the removed node's links and
            // in-links, what selection over all of them picks; failing that, the closest one.
            foreach (var source in ins)
            {
                var links = new List<int>(_nodes[source]!.Out[layer]);
                var pool = Scored(source, outs.Concat(ins).Concat(links).Where(other => other != source).Distinct());
                var fresh = Select(source, pool, Cap(layer), layer).Where(other => !links.Contains(other)).ToList();
                var closest = pool.Where(other => !links.Contains(other.Node) && !float.IsNegativeInfinity(other.Score))
                    .OrderByDescending(other => other.Score).Select(other => other.Node);
                links.AddRange((fresh.Count > 0 ? fresh : closest.Take(1)).Take(Cap(layer) - links.Count).ToArray());
                SetLinks(source, layer, links);
            }
        }

        _nodes[index] = null;
        _free.Push(index);
        if (_entry == index)
        {
            // The first node on the highest remaining level becomes the entry point.
            var top = _nodes.Select((other, i) => (Index: i, Level: other?.Level ?? -1)).MaxBy(other => other.Level);
            (_entry, _maxLevel) = top.Level < 0 ? (-1, -1) : top;
        }

        return Result.Success();
    }

    private List<(int Node, float Score)> Scored(int index, IEnumerable<int> others) =>
        others.Select(other => (other, Sim(VectorOf(index), other))).ToList();

    /// <summary>Replaces a node's links on one layer, keeping the reverse lists in step.</summary>
    private void SetLinks(int index, int layer, List<int> links)
    {
        var current = _nodes[index]!.Out[layer];
        foreach (var dropped in current.Where(old => !links.Contains(old)))
        {
            _nodes[dropped]!.In[layer].Remove(index);
        }

        foreach (var added in links.Where(link => !current.Contains(link)))
        {
            _nodes[added]!.In[layer].Add(index);
        }

        current.Clear();
        current.AddRange(links);
    }

    /// <summary>
    /// Picks up to count neighbours: on insert optionally widened by the candidates' own links,
    /// then closest-first or the diversity heuristic, optionally topped up with the pruned ones.
    /// Shrinking an overfull list and removal repair apply the same rules without the widening.
    /// </summary>
    private List<int> Select(int index, List<(int Node, float Score)> candidates, int count, int layer, bool extend = false)
    {
        var seen = new HashSet<int> { index };
        var pool = candidates.Where(c => seen.Add(c.Node) && !float.IsNegativeInfinity(c.Score)).ToList();
        if (extend && _parameters.ExtendCandidates)
        {
            var widened = pool.SelectMany(c => _nodes[c.Node]!.Out[layer]).Where(seen.Add).ToList();
            pool.AddRange(Scored(index, widened).Where(c => !float.IsNegativeInfinity(c.Score)));
        }

        pool.Sort((a, b) => a.Score != b.Score ? b.Score.CompareTo(a.Score) : _nodes[a.Node]!.Id.CompareTo(_nodes[b.Node]!.Id));
        // The widened pool is cut back to its best, which bounds the pruning loop below.
        var limit = Math.Max(candidates.Count, 2 * count);
        if (pool.Count > limit)
        {
            pool.RemoveRange(limit, pool.Count - limit);
        }

        if (!_parameters.ExtendPrune)
        {
            return pool.Take(count).Select(c => c.Node).ToList();
        }

        var chosen = new List<int>(count);
        var pruned = new List<int>();
        foreach (var (node, score) in pool)
        {
            if (chosen.Count >= count)
            {
                break;
            }

            // Kept only when it is closer to the node than to every neighbour already chosen.
            var vector = VectorOf(node);
            var keep = true;
            for (var i = 0; i < chosen.Count && keep; i++)
            {
                keep = Sim(vector, chosen[i]) < score;
            }

            (keep ? chosen : pruned).Add(node);
        }

        if (_parameters.KeepPrunedConnections)
        {
            chosen.AddRange(pruned.Take(count - chosen.Count));
        }

        return chosen;
    }

    private (int Node, float Score) Greedy(ReadOnlySpan<float> query, (int Node, float Score) entry, int layer)
    {
        for (var moved = true; moved;)
        {
            moved = false;
            foreach (var neighbour in _nodes[entry.Node]!.Out[layer])
            {
                var score = Sim(query, neighbour);
                if (score > entry.Score)
                {
                    (entry, moved) = ((neighbour, score), true);
                }
            }
        }

        return entry;
    }

    /// <summary>
    /// Beam search on one layer with per-call scratch state. Nodes outside allowIds are walked
    /// through but never kept, so the beam fills with allowed nodes only.
    /// </summary>
    private List<(int Node, float Score)> SearchLayer(ReadOnlySpan<float> query, List<(int Node, float Score)> entries,
        int ef, int layer, IReadOnlySet<ulong>? allowIds)
    {
        var visited = new HashSet<int>();
        var candidates = new PriorityQueue<int, float>();
        var results = new PriorityQueue<int, float>();
        foreach (var (node, score) in entries.Where(e => visited.Add(e.Node)))
        {
            candidates.Enqueue(node, -score);
            Keep(node, score);
        }

        while (candidates.TryDequeue(out var current, out var negated))
        {
            if (results.Count >= ef && results.TryPeek(out _, out var worst) && -negated < worst)
            {
                break;
            }

            foreach (var neighbour in _nodes[current]!.Out[layer])
            {
                var score = visited.Add(neighbour) ? Sim(query, neighbour) : float.NegativeInfinity;
                if (!float.IsNegativeInfinity(score) && (results.Count < ef || (results.TryPeek(out _, out var floor) && score > floor)))
                {
                    candidates.Enqueue(neighbour, -score);
                    Keep(neighbour, score);
                }
            }
        }

        return results.UnorderedItems.Select(item => (item.Element, item.Priority)).ToList();

        void Keep(int node, float score)
        {
            if (!float.IsNegativeInfinity(score) && (allowIds is null || allowIds.Contains(_nodes[node]!.Id)))
            {
                results.Enqueue(node, score);
                if (results.Count > ef)
                {
                    results.Dequeue();
                }
            }
        }
    }

    /// <summary>A point: its level, where its vector lives, and its links per layer both ways.</summary>
    private sealed class Node(ulong id, int level, int offset, float[]? own)
    {
        public ulong Id { get; } = id;

        public int Level { get; } = level;

        /// <summary>Float offset into the attached embeddings; unused when Own is set.</summary>
        public int Offset { get; } = offset;

        public float[]? Own { get; } = own;

        public List<int>[] Out { get; } = [.. Enumerable.Range(0, level + 1).Select(_ => new List<int>())];

        /// <summary>Nodes linking here, so removal can find and repair them.</summary>
        public List<int>[] In { get; } = [.. Enumerable.Range(0, level + 1).Select(_ => new List<int>())];
    }
}
