// Stand-in for the Lorrovex.Ann package, which no registry serves: product quantization, plus the
// k-means and row checks the IVF and DiskANN indexes share with it.
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>
/// Product quantizer: the vector cut into equal subspaces, each with its own k-means codebook;
/// codes are one byte per subspace, kept by posting index, and ranked through lookup tables.
/// </summary>
public sealed class AnnProductQuantizer
{
    private const int TrainIterations = 8;
    private const int Seed = 0x5051;
    private readonly AnnPqParameters _parameters;
    private float[][] _codebooks = [];
    private int _subDimensions;
    private int _codewords;
    private byte[] _codes = [];
    private bool[] _encoded = [];

    /// <summary>Codes do not depend on the metric; the index applies it when it ranks by them.</summary>
    public AnnProductQuantizer(AnnMetric metric, AnnPqParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        _parameters = parameters;
    }

    /// <summary>False until a build saw at least one vector; an untrained quantizer ranks nothing.</summary>
    internal bool IsTrained => _codebooks.Length > 0;

    internal int Dimensions { get; private set; }

    /// <summary>
    /// Trains the codebooks on the non-empty rows, then encodes training[i] at posting index i,
    /// so the list must be in posting-index order. No rows leaves the quantizer untrained.
    /// </summary>
    public Result TryBuild(IReadOnlyList<AnnExactCandidate> training)
    {
        ArgumentNullException.ThrowIfNull(training);
        if (!AnnRows.TryDimensions(training).IsSuccess(out var dims, out var error))
        {
            return Result.Error(error);
        }

        var subspaces = _parameters.Subspaces;
        if (dims % subspaces != 0)
        {
            return Result.Error(AnnErrors.Argument($"Dims {dims} do not split into {subspaces} equal subspaces."));
        }

        var rows = training.Where(row => !row.DenseSpan.IsEmpty).ToList();
        (_codebooks, _codes, _encoded, Dimensions) = ([], [], [], 0);
        if (rows.Count == 0)
        {
            return Result.Success();
        }

        var sub = dims / subspaces;
        var codewords = Math.Min(_parameters.CodebookSize, rows.Count);
        var slice = new float[rows.Count * sub];
        var codebooks = new float[subspaces][];
        for (var s = 0; s < subspaces; s++)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                rows[i].DenseSpan.Slice(s * sub, sub).CopyTo(slice.AsSpan(i * sub, sub));
            }

            codebooks[s] = AnnKMeans.Train(slice, rows.Count, sub, codewords, TrainIterations, Seed + s, cosine: false);
        }

        (_codebooks, _subDimensions, _codewords, Dimensions) = (codebooks, sub, codewords, dims);
        for (var i = 0; i < training.Count; i++)
        {
            if (!training[i].DenseSpan.IsEmpty)
            {
                TryEncodeAt(i, training[i].DenseSpan);
            }
        }

        return Result.Success();
    }

    /// <summary>Stores the code of a vector at a posting index, growing the code table as needed.</summary>
    public Result TryEncodeAt(int postingIndex, ReadOnlySpan<float> vector)
    {
        if (!IsTrained || postingIndex < 0)
        {
            return Result.Error(AnnErrors.Argument($"Cannot encode at {postingIndex}. Hint: TryBuild with vectors first."));
        }

        if (vector.Length != Dimensions)
        {
            return Result.Error(AnnErrors.Dimension($"Vector dims {vector.Length} != quantizer dims {Dimensions}."));
        }

        if (postingIndex >= _encoded.Length)
        {
            var capacity = Math.Max(postingIndex + 1, _encoded.Length * 2);
            Array.Resize(ref _encoded, capacity);
            Array.Resize(ref _codes, capacity * _codebooks.Length);
        }

        for (var s = 0; s < _codebooks.Length; s++)
        {
            var part = vector.Slice(s * _subDimensions, _subDimensions);
            _codes[postingIndex * _codebooks.Length + s] = (byte)AnnKMeans.Nearest(part, _codebooks[s], _codewords, _subDimensions, cosine: false);
        }

        _encoded[postingIndex] = true;
        return Result.Success();
    }

    public long EstimateMemoryBytes() => 64 + _codes.Length + _encoded.Length + _codebooks.Sum(c => (long)c.Length * sizeof(float));

    /// <summary>
    /// Asymmetric distance table for a target: per subspace and codeword, the squared distance
    /// (or the dot product when innerProduct) between the target's slice and the codeword.
    /// </summary>
    internal float[] BuildTable(ReadOnlySpan<float> target, bool innerProduct)
    {
        var table = new float[_codebooks.Length * _codewords];
        for (var s = 0; s < _codebooks.Length; s++)
        {
            var part = target.Slice(s * _subDimensions, _subDimensions);
            for (var c = 0; c < _codewords; c++)
            {
                var word = _codebooks[s].AsSpan(c * _subDimensions, _subDimensions);
                table[s * _codewords + c] = innerProduct ? AnnDistance.Dot(part, word) : AnnDistance.SquaredDistance(part, word);
            }
        }

        return table;
    }

    /// <summary>Sums a table over a posting's codes; false when that posting has no code.</summary>
    internal bool TryLookup(float[] table, int postingIndex, out float value)
    {
        value = 0f;
        if (postingIndex < 0 || postingIndex >= _encoded.Length || !_encoded[postingIndex])
        {
            return false;
        }

        for (var s = 0; s < _codebooks.Length; s++)
        {
            value += table[s * _codewords + _codes[postingIndex * _codebooks.Length + s]];
        }

        return true;
    }
}

/// <summary>Row checks shared by the index builds.</summary>
internal static class AnnRows
{
    /// <summary>The length of the non-empty rows (0 when all are empty); rows that differ are a Dimension error.</summary>
    public static Result<int> TryDimensions(IReadOnlyList<AnnExactCandidate> rows)
    {
        var dims = 0;
        foreach (var row in rows)
        {
            var length = row.DenseSpan.Length;
            if (length != 0 && dims != 0 && length != dims)
            {
                return Result.Error<int>(AnnErrors.Dimension($"Point {row.Id} dims {length} != dims {dims} of the other rows."));
            }

            dims = length == 0 ? dims : length;
        }

        return Result.Success(dims);
    }
}

/// <summary>Deterministic Lloyd k-means over the rows of a flat array.</summary>
internal static class AnnKMeans
{
    /// <summary>
    /// Returns k centroids (k * dims floats, k at most n) trained on at most max(k * 64, 4096)
    /// sampled rows. Cosine assigns by cosine similarity, otherwise by squared distance.
    /// </summary>
    public static float[] Train(float[] data, int n, int dims, int k, int iterations, int seed, bool cosine)
    {
        var random = new Random(seed);
        var order = Enumerable.Range(0, n).ToArray();
        random.Shuffle(order);
        var sample = Math.Min(n, Math.Max(k * 64, 4096));
        var centroids = new float[k * dims];
        for (var c = 0; c < k; c++)
        {
            data.AsSpan(order[c] * dims, dims).CopyTo(centroids.AsSpan(c * dims, dims));
        }

        var assigned = new int[sample];
        var counts = new int[k];
        for (var iteration = 0; iteration < iterations; iteration++)
        {
            for (var i = 0; i < sample; i++)
            {
                assigned[i] = Nearest(data.AsSpan(order[i] * dims, dims), centroids, k, dims, cosine);
            }

            Array.Clear(centroids);
            Array.Clear(counts);
            for (var i = 0; i < sample; i++)
            {
                counts[assigned[i]]++;
                for (var d = 0; d < dims; d++)
                {
                    centroids[assigned[i] * dims + d] += data[order[i] * dims + d];
                }
            }

            for (var c = 0; c < k; c++)
            {
                // An empty cluster restarts at a random sampled row.
                var centroid = centroids.AsSpan(c * dims, dims);
                if (counts[c] == 0)
                {
                    data.AsSpan(order[random.Next(sample)] * dims, dims).CopyTo(centroid);
                }

                for (var d = 0; d < dims && counts[c] > 0; d++)
                {
                    centroid[d] /= counts[c];
                }
            }
        }

        return centroids;
    }

    /// <summary>Index of the centroid nearest to a vector; ties go to the lower index.</summary>
    public static int Nearest(ReadOnlySpan<float> vector, float[] centroids, int k, int dims, bool cosine)
    {
        var best = 0;
        var bestScore = float.NegativeInfinity;
        for (var c = 0; c < k; c++)
        {
            var centroid = centroids.AsSpan(c * dims, dims);
            var score = 0f;
            if (cosine)
            {
                score = AnnDistance.Score(AnnMetric.Cosine, vector, centroid);
            }
            else
            {
                // A plain loop that stops once it is worse: codebook slices are a few floats long.
                for (var d = 0; d < dims && score > bestScore; d++)
                {
                    var diff = vector[d] - centroid[d];
                    score -= diff * diff;
                }
            }

            if (score > bestScore)
            {
                (best, bestScore) = (c, score);
            }
        }

        return best;
    }
}
