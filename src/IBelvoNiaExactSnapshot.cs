using System.Collections.Immutable;
using BelvoNia.Model;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// A read view pinned at one moment: later writes to the store do not change what it returns.
/// </summary>
public interface IBelvoNiaExactSnapshot : IDisposable
{
    Result<IReadOnlyList<VectorCollectionView>> TryListCollections();

    Result TryGet(ulong pointId, out VectorPointView point);

    Result<ImmutableArray<VectorExactHit>> TrySearchExact(string collectionName, float[] query, int k, PayloadFilter? filter = null);
}
