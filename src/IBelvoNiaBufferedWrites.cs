using BelvoNia.Model;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Writes staged in memory and applied to the store on <see cref="TryCommit"/>; disposing without
/// a commit drops them.
/// </summary>
public interface IBelvoNiaBufferedWrites : IDisposable
{
    Result TryUpsert(ulong pointId, string collectionName, float[] dense, PayloadDocument? payload = null, SparseVector? sparse = null);

    Result TryDelete(ulong pointId);

    Result TryDelete(ulong pointId, string collectionName);

    Result TryCommit();
}
