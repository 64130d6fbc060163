// Stand-in for the Lorrovex.Ann package, which no registry serves: where an index reads vectors
// it does not keep itself.
using Robotico.Result;

namespace Lorrovex.Ann;

/// <summary>Copies a point's vector into a caller's buffer.</summary>
public interface IAnnEmbeddingSource
{
    Result TryCopyDense(ulong id, Span<float> destination);
}

/// <summary>An embedding source over a list of candidates.</summary>
public sealed class AnnPostingEmbeddingSource : IAnnEmbeddingSource
{
    private readonly Dictionary<ulong, AnnExactCandidate> _byId = [];

    public AnnPostingEmbeddingSource(IReadOnlyList<AnnExactCandidate> postings)
    {
        foreach (var posting in postings)
        {
            _byId[posting.Id] = posting;
        }
    }

    public Result TryCopyDense(ulong id, Span<float> destination)
    {
        if (!_byId.TryGetValue(id, out var posting))
        {
            return Result.Error(AnnErrors.Argument($"Point {id} is not in the postings."));
        }

        var dense = posting.DenseSpan;
        if (dense.Length != destination.Length)
        {
            return Result.Error(AnnErrors.Dimension($"Point {id} dims {dense.Length} != buffer {destination.Length}."));
        }

        dense.CopyTo(destination);
        return Result.Success();
    }
}
