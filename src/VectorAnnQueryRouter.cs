/*
 * Chooses how one vector query is answered for a collection: an HNSW host, an IVF host, a DiskANN
 * host, or the exact-search delegate passed in by the caller. SearchConfigured uses the first host
 * registered in the live state and fails if that host is not ready. SearchFiltered first turns the
 * payload filter into allowed ids, then passes them to a ready host or falls back to over-fetching
 * and post-filtering. MapHits converts host hits into VectorExactHit results.
 * VectorAnnBuildProgress builds a throttled callback that, when turned on by an environment
 * variable, reports index-build progress to the console and optionally to a file.
 */
using BelvoNia.Format;
using BelvoNia.Model;
using Robotico.Result;
using Robotico.Result.Errors;
using Immutable = System.Collections.Immutable;

namespace BelvoNia;

/// <summary>Routes vector queries across exact, HNSW-RAM, IVF, and DiskANN host backends.</summary>
internal sealed class VectorAnnQueryRouter
{
    private readonly VectorLiveState _state;
    /// <summary>
    /// Exact search as (entry, query, k, filter). A null filter means no payload restriction.
    /// </summary>
    private readonly Func<VectorCatalogEntry, float[], int, PayloadFilter?, Result<Immutable.ImmutableArray<VectorExactHit>>> _exact;

    public VectorAnnQueryRouter(
        VectorLiveState state,
        Func<VectorCatalogEntry, float[], int, PayloadFilter?, Result<Immutable.ImmutableArray<VectorExactHit>>> exact)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(exact);
        _state = state;
        _exact = exact;
    }

    public Result<Immutable.ImmutableArray<VectorExactHit>> SearchConfigured(
        string collectionName, VectorCatalogEntry entry, float[] query, int k)
    {
        // Hosts are tried in the order HNSW, IVF, DiskANN. A host that exists but is not ready
        // gives an error instead of falling through to the next backend or to exact search.
        if (_state.TryGetAnnHost(entry.CollectionId, out var annHost) && annHost is not null)
        {
            if (!annHost.Ready)
                return Result.Error<Immutable.ImmutableArray<VectorExactHit>>(
                    VectorErrors.IndexNotReady($"HNSW for '{collectionName}' is not ready. Hint: TryRebuildAnnIndex or wait for maintain."));
            return MapHits(annHost.Index.TrySearch(query, k, annHost.Parameters.EfSearch));
        }

        if (_state.TryGetIvfHost(entry.CollectionId, out var ivf) && ivf is not null)
        {
            if (!ivf.Ready)
                return Result.Error<Immutable.ImmutableArray<VectorExactHit>>(
                    VectorErrors.IndexNotReady($"IVF for '{collectionName}' is not ready. Hint: TryRebuildAnnIndex after mutations."));
            return MapHits(ivf.TrySearch(query, k));
        }

        if (_state.TryGetDiskAnnHost(entry.CollectionId, out var disk) && disk is not null)
        {
            if (!disk.Ready)
                return Result.Error<Immutable.ImmutableArray<VectorExactHit>>(
                    VectorErrors.IndexNotReady($"DiskANN for '{collectionName}' is not ready. Hint: TryWarmCollection or TryRebuildAnnIndex."));
            // DiskANN receives a source built from the live state for this collection on every
            // call.
            var source = new VectorPointEmbeddingSource(_state, entry.CollectionId);
            return MapHits(disk.TrySearch(query, k, source));
        }

        // With no ANN host registered, exact search runs without a filter.
        return _exact(entry, query, k, null);
    }

    public Result<Immutable.ImmutableArray<VectorExactHit>> SearchFiltered(
        string collectionName, VectorCatalogEntry entry, float[] query, int k, PayloadFilter filter)
    {
        var candidates = _state.TryResolveFilterCandidates(entry.CollectionId, filter);
        if (!candidates.IsSuccess(out var allowIds, out var err))
            return Result.Error<Immutable.ImmutableArray<VectorExactHit>>(err!);

        // An empty allow set means nothing can match, so no backend is queried. A null set is not
        // treated as empty.
        if (allowIds is not null && allowIds.Count == 0)
            return Result.Success(Immutable.ImmutableArray<VectorExactHit>.Empty);

        // With 16 or fewer allowed ids, filtered exact search is used instead of any ANN host.
        if (allowIds is not null && allowIds.Count <= 16)
            return _exact(entry, query, k, filter);

        // Unlike SearchConfigured, a host that is not ready is skipped here and the next backend
        // is tried.
        if (_state.TryGetAnnHost(entry.CollectionId, out var annHost)
            && annHost is not null && annHost.Ready)
            return MapHits(annHost.Index.TrySearch(query, k, annHost.Parameters.EfSearch, allowIds));

        if (_state.TryGetIvfHost(entry.CollectionId, out var ivf)
            && ivf is not null && ivf.Ready)
            return MapHits(ivf.TrySearch(query, k, allowIds));

        if (_state.TryGetDiskAnnHost(entry.CollectionId, out var disk)
            && disk is not null && disk.Ready)
        {
            var source = new VectorPointEmbeddingSource(_state, entry.CollectionId);
            return MapHits(disk.TrySearch(query, k, source, allowIds));
        }

        return OverfetchThenPostFilter(collectionName, entry, query, k, filter, allowIds);
    }

    /// <summary>
    /// Keeps the order and scores of the host hits, copying Id into PointId. A host error is passed
    /// on unchanged.
    /// </summary>
    public static Result<Immutable.ImmutableArray<VectorExactHit>> MapHits(
        Result<Immutable.ImmutableArray<Lorrovex.Ann.AnnExactHit>> searched)
    {
        if (!searched.IsSuccess(out var hits, out var hostErr))
            return Result.Error<Immutable.ImmutableArray<VectorExactHit>>(hostErr!);

        var mapped = new VectorExactHit[hits.Length];
        for (var i = 0; i < hits.Length; i++)
            mapped[i] = new VectorExactHit(hits[i].Id, hits[i].Score);
        // Wraps the new array as an ImmutableArray. The array is not used again after this point.
        return Result.Success(System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(mapped));
    }

    private Result<Immutable.ImmutableArray<VectorExactHit>> OverfetchThenPostFilter(
        string collectionName, VectorCatalogEntry entry, float[] query, int k,
        PayloadFilter filter, HashSet<ulong>? allowIds)
    {
        // Asks for at least 64 candidates or eight times k: k = 5 gives 64 and k = 20 gives 160.
        var wider = SearchConfigured(collectionName, entry, query, Math.Max(k * 8, 64));
        // If the wider search fails, for example because the configured host is not ready,
        // filtered exact search answers instead.
        if (!wider.IsSuccess(out var candidates, out _))
            return _exact(entry, query, k, filter);

        var matchingBuilder = Immutable.ImmutableArray.CreateBuilder<VectorExactHit>(k);
        // Candidates are taken in the host's ranked order. When allowIds is null, every candidate
        // counts as a match.
        foreach (var hit in candidates)
        {
            if (allowIds is not null && !allowIds.Contains(hit.PointId))
                continue;
            matchingBuilder.Add(hit);
            if (matchingBuilder.Count >= k)
                break;
        }

        // Too few candidates passed the filter, so exact search is used to return a full k where
        // possible.
        if (matchingBuilder.Count < k)
            return _exact(entry, query, k, filter);

        return Result.Success(matchingBuilder.ToImmutable());
    }
}

/// <summary>Build-time ANN progress lines (stdout + optional on-disk marker).</summary>
internal static class VectorAnnBuildProgress
{
    /// <summary>
    /// Returns null unless VECTOR_ANN_BUILD_PROGRESS is exactly "1". The returned callback keeps
    /// the stopwatch and the last-printed state between calls and takes (done, total).
    /// </summary>
    public static Action<long, long>? Create(LorrovexWire.IO.IFileAccessPort? files = null)
    {
        if (!string.Equals(Environment.GetEnvironmentVariable("VECTOR_ANN_BUILD_PROGRESS"), "1", StringComparison.Ordinal))
            return null;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var lastPrinted = 0L;
        var lastWriteElapsed = TimeSpan.Zero;
        var progressFile = ResolveFile();

        return (done, total) =>
        {
            var elapsed = sw.Elapsed;
            // AnnBuildProgressTick.ShouldWrite decides throttling from the counts and the time
            // since the last write. Both values are recorded only when a line is written.
            if (!AnnBuildProgressTick.ShouldWrite(done, total, lastPrinted, elapsed - lastWriteElapsed))
                return;
            lastPrinted = done;
            lastWriteElapsed = elapsed;
            WriteLine(done, total, elapsed.TotalSeconds, progressFile, files);
        };
    }

    /// <summary>
    /// An explicit VECTOR_ANN_BUILD_PROGRESS_FILE wins. Otherwise the file is
    /// ann-build-progress.txt under VECTOR_GALAXY_OUT. With neither set, no file is written.
    /// </summary>
    private static string? ResolveFile()
    {
        var explicitPath = Environment.GetEnvironmentVariable("VECTOR_ANN_BUILD_PROGRESS_FILE");
        if (!string.IsNullOrWhiteSpace(explicitPath))
            return explicitPath;
        var outRoot = Environment.GetEnvironmentVariable("VECTOR_GALAXY_OUT");
        if (string.IsNullOrWhiteSpace(outRoot))
            return null;
        return Path.Combine(outRoot, "ann-build-progress.txt");
    }

    private static void WriteLine(long done, long total, double elapsedSec, string? progressFile, LorrovexWire.IO.IFileAccessPort? files)
    {
        // The floors prevent division by zero. With done = 500, total = 2000 and 10 s elapsed,
        // this gives 25.0%, 50 vec/s and an eta of 30 s. When the rate is near zero, the eta is
        // NaN.
        var pct = 100d * done / Math.Max(total, 1);
        var ratePerSec = done / Math.Max(elapsedSec, 1e-9);
        var etaSec = ratePerSec > 1e-6 ? (total - done) / ratePerSec : double.NaN;
        // Invariant culture keeps the numbers in the same format on every machine.
        var line = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"VECTOR_ANN_BUILD_PROGRESS: {done}/{total} ({pct:F1}%) ~{ratePerSec:F0} vec/s elapsed={elapsedSec:F0}s eta={etaSec:F0}s");
        Console.WriteLine(line);
        Console.Out.Flush();

        if (progressFile is null)
            return;
        // Each write replaces the file, so it holds only the latest line.
        TryWriteFile(progressFile, System.Text.Encoding.UTF8.GetBytes(line + Environment.NewLine), files);
    }

    private static void TryWriteFile(string progressFile, byte[] payload, LorrovexWire.IO.IFileAccessPort? files)
    {
        try
        {
            // When a file-access port is supplied, its atomic write is used. Otherwise the
            // directory is created and the file is written directly.
            if (files is not null)
            {
                files.WriteAllBytesAtomic(progressFile, payload);
                return;
            }
            var dir = Path.GetDirectoryName(progressFile);
            if (!string.IsNullOrEmpty(dir))
                _ = Directory.CreateDirectory(dir);
            File.WriteAllBytes(progressFile, payload);
        }
        catch (IOException)
        {
            // Progress marker is best-effort
        }
        catch (UnauthorizedAccessException)
        {
            // Progress marker is best-effort
        }
    }
}
