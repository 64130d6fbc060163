/*
 * Runs one k-nearest search over several collections that share dimensions and metric, and merges
 * the results into one ranked list. The public method checks the arguments; the rest of the search
 * runs under the catalog read lock. Names are resolved, checked for compatibility and optionally
 * narrowed to one tenant. Each collection is then searched in parallel under its own admission,
 * and the per-collection hits are merged and cut to k.
 */
using System.Collections.Immutable;
using Lorrovex.Ann;
using BelvoNia.Format;
using BelvoNia.Model;
using BelvoNia.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

public sealed partial class BelvoNiaLiveDatabase
{
    public Result<ImmutableArray<VectorCrossCollectionHit>> TrySearchCrossCollection(
        IReadOnlyList<string> collectionNames,
        float[] query,
        int k,
        PayloadFilter? filter = null,
        string? tenantName = null)
    {
        ArgumentNullException.ThrowIfNull(collectionNames);
        ArgumentNullException.ThrowIfNull(query);
        if (collectionNames.Count == 0)
        {
            return Result.Error<ImmutableArray<VectorCrossCollectionHit>>(VectorErrors.Argument("collectionNames must be non-empty. Hint: pass at least one collection."));
        }

        if (k <= 0)
        {
            return Result.Error<ImmutableArray<VectorCrossCollectionHit>>(VectorErrors.Argument("k must be ≥ 1."));
        }

        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var result = Read(() => SearchCrossCollectionUnlocked(collectionNames, query, k, filter, tenantName));
        // Latency is recorded once, under the first requested name, even when that collection was
        // skipped for the tenant.
        ObserveSearch(started, collectionNames[0]);
        return result;
    }

    private Result<ImmutableArray<VectorCrossCollectionHit>> SearchCrossCollectionUnlocked(
        IReadOnlyList<string> collectionNames,
        float[] query,
        int k,
        PayloadFilter? filter,
        string? tenantName)
    {
        if (!TryResolveCompatibleCollections(collectionNames, tenantName, out var anchor, out var entries, out IError? compatError))
        {
            return Result.Error<ImmutableArray<VectorCrossCollectionHit>>(compatError!);
        }

        var locals = new ImmutableArray<VectorExactHit>[entries!.Count];
        IError? fatal = null;
        // Each collection is searched on its own worker with its own admission. The search goes
        // straight to the configured or filtered ANN path and does not check the cost mode.
        Parallel.For(0, entries.Count, VectorCpu.For(), i =>
        {
            var entry = entries[i];
            var searched = WithAdmission(entry.CollectionId, () =>
                filter is null
                    ? SearchConfiguredAnnUnlocked(entry.Name, entry, query, k)
                    : SearchFilteredAnnUnlocked(entry.Name, entry, query, k, filter));
            if (!searched.IsSuccess(out var hits, out IError? searchError))
            {
                // Only the first error is kept. Collections already running still finish, and any
                // error discards all hits.
                Interlocked.CompareExchange(ref fatal, searchError!, null);
                return;
            }

            locals[i] = hits;
        });

        return fatal is not null
            ? Result.Error<ImmutableArray<VectorCrossCollectionHit>>(fatal)
            : Result.Success(MergeCrossHits(entries, locals, k));
    }

    private static ImmutableArray<VectorCrossCollectionHit> MergeCrossHits(
        List<VectorCatalogEntry> entries,
        ImmutableArray<VectorExactHit>[] locals,
        int k)
    {
        var merged = new List<VectorCrossCollectionHit>();
        for (var i = 0; i < entries.Count; i++)
        {
            var name = entries[i].Name;
            foreach (var hit in locals[i])
            {
                merged.Add(new VectorCrossCollectionHit(name, hit.PointId, hit.Score));
            }
        }

        // Hits are ordered by score descending, then by collection name in ordinal order, then by
        // point id, so equal scores come out in the same order on every run.
        merged.Sort((a, b) =>
        {
            var scoreCmp = b.Score.CompareTo(a.Score);
            if (scoreCmp != 0)
            {
                return scoreCmp;
            }

            var nameCmp = string.CompareOrdinal(a.CollectionName, b.CollectionName);
            return nameCmp != 0 ? nameCmp : a.PointId.CompareTo(b.PointId);
        });

        // Example: k = 3 and two collections returning three hits each gives six merged hits, of
        // which the best three are kept.
        if (merged.Count > k)
        {
            merged.RemoveRange(k, merged.Count - k);
        }

        return [.. merged];
    }

    private bool TryResolveCompatibleCollections(
        IReadOnlyList<string> collectionNames,
        string? tenantName,
        out VectorCatalogEntry? anchor,
        out List<VectorCatalogEntry>? entries,
        out IError? error)
    {
        anchor = null;
        var list = new List<VectorCatalogEntry>(collectionNames.Count);
        // An unknown name fails the whole search, even when tenant filtering would have skipped
        // that collection.
        foreach (var name in collectionNames)
        {
            var resolved = _state.TryResolveCollection(name);
            if (!resolved.IsSuccess(out var entry, out IError? resolveError))
            {
                entries = null;
                error = resolveError;
                return false;
            }

            // With a tenant given, collections not bound to it are skipped silently instead of
            // failing.
            if (!string.IsNullOrEmpty(tenantName) && !_state.IsBoundToTenant(entry!.CollectionId, tenantName))
            {
                continue;
            }

            // The first kept collection becomes the anchor; every later collection must match its
            // dimensions and metric.
            anchor ??= entry;
            if (entry!.Dimensions != anchor!.Dimensions || entry.Metric != anchor.Metric)
            {
                entries = null;
                error = VectorErrors.Argument(
                    $"Cross-collection search requires matching dimensions and metric ('{anchor.Name}' vs '{entry.Name}'). Hint: align collections or search separately.");
                return false;
            }

            list.Add(entry);
        }

        // The public method rejects an empty name list, so an empty list here means every
        // collection was skipped for the tenant.
        if (list.Count == 0)
        {
            entries = null;
            error = VectorErrors.Argument(string.IsNullOrEmpty(tenantName)
                ? "collectionNames must be non-empty. Hint: pass at least one collection."
                : $"No collections in the list are bound to tenant '{tenantName}'. Hint: TryBindCollectionTenant.");
            return false;
        }

        entries = list;
        error = null;
        return true;
    }
}
