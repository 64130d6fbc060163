/*
 * Copies a sparse vector's terms, in their stored order, into the term-weight list that the WAL
 * upsert codec takes; an empty vector yields an empty list.
 */
using BelvoNia.Model;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    internal static List<(string Term, float Weight)> ToSparseTerms(SparseVector sparse)
    {
        if (sparse.IsEmpty)
        {
            return [];
        }

        var terms = new List<(string Term, float Weight)>(sparse.TermCount);
        foreach (var term in sparse.Terms)
        {
            terms.Add((term.Term, term.Weight));
        }

        return terms;
    }
}
