using Lorrovex.Ann;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Optional request-time vectorization seam: turns raw content into a dense vector with the
/// target collection's geometry. A failed vectorization rides the port's typed <see cref="Result{T}"/> error.
/// </summary>
public interface IVectorizerPort
{
    /// <summary>
    /// Dimensions and metric come from the target collection. A vector of any other length would
    /// not fit it.
    /// </summary>
    Result<float[]> TryVectorize(string content, uint dimensions, AnnMetric metric);
}
