using System;
using System.Collections;
using System.Collections.Generic;
using Lorrovex.Ann;

namespace BelvoNia;

/// <summary>
/// Lazy collection-scoped ANN source/candidate view. The wrapper borrows
/// dense storage from the column store; only minimal candidate wrappers are allocated when
/// enumerated or indexed.
/// </summary>
internal sealed class VectorCandidateList(VectorLiveState state, uint collectionId, ulong[] ids)
    : IReadOnlyList<AnnExactCandidate>
{
    private readonly VectorLiveState _state = state ?? throw new ArgumentNullException(nameof(state));
    private readonly uint _collectionId = collectionId;
    private readonly ulong[] _ids = ids ?? throw new ArgumentNullException(nameof(ids));

    public int Count => _ids.Length;

    /// <summary>
    /// Builds a new candidate through the live state on every index or enumeration. Nothing is
    /// cached, so repeated reads reflect the current state.
    /// </summary>
    public AnnExactCandidate this[int index] => _state.CandidateOf(_collectionId, _ids[index]);

    public IEnumerator<AnnExactCandidate> GetEnumerator()
    {
        for (var i = 0; i < _ids.Length; i++)
        {
            yield return this[i];
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
