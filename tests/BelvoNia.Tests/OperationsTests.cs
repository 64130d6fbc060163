/*
 * Exercises the live database's operational controls: storage tiers (hot, warm, cold) and the
 * resident ANN memory they hold, per-collection memory budgets, the cost mode that forces exact
 * search, drain and resume, shard listing and rebalance, and the error codes for bad input. Most
 * tests share one set of 300 eight-dimensional vectors, loaded through Load. Each test builds its
 * own store. Some stores live in memory; others live in a temporary folder, so the test can close
 * and reopen them to check what persists.
 */
using BelvoNia.Model;
using Lorrovex.Ann;

namespace BelvoNia.Tests;

public sealed class OperationsTests
{
    /// <summary>
    /// Shared by every test and only read. Load upserts vector i under id i, so querying with
    /// Vectors[7] must return id 7 as the nearest point.
    /// </summary>
    private static readonly float[][] Vectors = Data.Vectors(300, 8);

    /// <summary>
    /// Registers an 8-dimensional collection and upserts all 300 vectors under ids 0..299. The
    /// dimension must match the width of Vectors, or the upserts fail.
    /// </summary>
    private static void Load(BelvoNiaLiveDatabase db, string name, AnnMetric metric = AnnMetric.L2)
    {
        Expect.Ok(db.TryRegisterCollection(name, 8, metric));
        for (var i = 0; i < Vectors.Length; i++)
        {
            Expect.Ok(db.TryUpsert((ulong)i, name, Vectors[i]));
        }
    }

    [Fact]
    public void DiskAnnTiersFreeAndRebuildResidentBytes()
    {
        using var db = Data.InMemory();
        Load(db, "docs");
        // Configuring DiskANN leaves the collection Hot with a nonzero resident size. That size,
        // hot, is reused below to pick a budget too small to fit.
        Expect.Ok(db.TryConfigureDiskAnn("docs"));
        Assert.Equal(CollectionStorageTier.Hot, Expect.Ok(db.TryGetCollectionTier("docs")));
        var hot = Expect.Ok(db.TryEstimateTotalResidentAnnBytes());
        Assert.True(hot > 0);

        // Eviction moves the collection to Cold and frees every resident byte.
        Expect.Ok(db.TryEvictCollection("docs"));
        Assert.Equal(CollectionStorageTier.Cold, Expect.Ok(db.TryGetCollectionTier("docs")));
        Assert.Equal(0, Expect.Ok(db.TryEstimateTotalResidentAnnBytes()));
        // A search against the Cold collection still finds the right point. Afterwards the
        // resident bytes are nonzero again, so the search loaded the index back.
        Assert.Equal(7ul, Expect.Ok(db.TrySearch("docs", Vectors[7], 1))[0].PointId);
        Assert.True(Expect.Ok(db.TryEstimateTotalResidentAnnBytes()) > 0);

        // Under the Eager warmup policy, a Cold collection refuses searches with
        // MVT_INDEX_NOT_READY until TryWarmCollection runs. Warming then leaves the collection
        // Warm and searchable.
        Expect.Ok(db.TrySetCollectionTier("docs", CollectionStorageTier.Cold, AnnWarmupPolicy.Eager));
        Expect.Code("MVT_INDEX_NOT_READY", db.TrySearch("docs", Vectors[7], 1));
        Expect.Ok(db.TryWarmCollection("docs"));
        Assert.Equal(CollectionStorageTier.Warm, Expect.Ok(db.TryGetCollectionTier("docs")));
        Assert.Equal(7ul, Expect.Ok(db.TrySearch("docs", Vectors[7], 1))[0].PointId);

        Expect.Ok(db.TrySetCollectionTier("docs", CollectionStorageTier.Hot));
        // A budget of a quarter of the measured hot size is refused with MVT_OVERLOAD. The
        // collection is nonetheless Cold afterwards, so a refused budget still moves the tier
        // down.
        Expect.Code("MVT_OVERLOAD", db.TrySetCollectionMemoryBudget("docs", new CollectionMemoryBudget(hot / 4)));
        Assert.Equal(CollectionStorageTier.Cold, Expect.Ok(db.TryGetCollectionTier("docs")));
    }

    [Fact]
    public void TiersBudgetsAndCostModeSurviveReopen()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        // The first session records a Warm tier with a 50 MB budget and the cost mode, then
        // checkpoints. It evicts "cold" only after the checkpoint, so that collection's Cold tier
        // must survive without a later checkpoint.
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Load(db, "warm");
            Load(db, "cold");
            Expect.Ok(db.TryConfigureDiskAnn("warm"));
            Expect.Ok(db.TrySetCollectionMemoryBudget("warm", new CollectionMemoryBudget(50_000_000)));
            Expect.Ok(db.TryWarmCollection("warm"));
            Expect.Ok(db.TrySetCostMode(VectorCostMode.CostOptimized));
            Expect.Ok(db.TryCheckpoint());
            Expect.Ok(db.TryEvictCollection("cold"));
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        Assert.Equal(CollectionStorageTier.Warm, Expect.Ok(reopened.TryGetCollectionTier("warm")));
        Assert.Equal(CollectionStorageTier.Cold, Expect.Ok(reopened.TryGetCollectionTier("cold")));
        Assert.Equal(VectorCostMode.CostOptimized, Expect.Ok(reopened.TryGetCostMode()));
        // After reopen, a one-byte budget is refused just as before, and the collection that was
        // never warmed still answers a search.
        Expect.Code("MVT_OVERLOAD", reopened.TrySetCollectionMemoryBudget("warm", new CollectionMemoryBudget(1)));
        Assert.Equal(3ul, Expect.Ok(reopened.TrySearch("cold", Vectors[3], 1))[0].PointId);
    }

    [Fact]
    public void WritesIntoAColdCollectionKeepItsEarlierVectors()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("a", 2, AnnMetric.L2));
            Expect.Ok(db.TryUpsert(1, "a", [0f, 0f]));
            Expect.Ok(db.TryUpsert(2, "a", [10f, 10f]));
            // Point 3 is written after the collection turns Cold. Exact search from the origin
            // must still rank all three by distance: id 1 at 0, id 3 at about 7.07, id 2 at about
            // 14.14.
            Expect.Ok(db.TrySetCollectionTier("a", CollectionStorageTier.Cold));
            Expect.Ok(db.TryUpsert(3, "a", [5f, 5f]));
            Assert.Equal([1ul, 3ul, 2ul], Expect.Ids(db.TrySearchExact("a", [0f, 0f], 3)));
            Expect.Ok(db.TryCheckpoint());
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        Assert.Equal([1ul, 3ul, 2ul], Expect.Ids(reopened.TrySearchExact("a", [0f, 0f], 3)));
        // After reopen, the point written before the tier change reads back unchanged, so later
        // writes into a cold collection did not overwrite it.
        Expect.Ok(reopened.TryGet(1, out var one));
        Assert.Equal([0f, 0f], one!.Dense);
    }

    [Fact]
    public void RefusedBudgetAndWarmCallsLeaveAStoreThatReopens()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("docs", 8, AnnMetric.L2));
            for (var i = 0; i < 20; i++)
            {
                Expect.Ok(db.TryUpsert((ulong)i, "docs", Vectors[i]));
            }

            Expect.Ok(db.TryConfigureDiskAnn("docs"));
            // A 100-byte budget and a warm request are both refused with MVT_OVERLOAD, and the
            // store is closed without a checkpoint.
            Expect.Code("MVT_OVERLOAD", db.TrySetCollectionMemoryBudget("docs", new CollectionMemoryBudget(100)));
            Expect.Code("MVT_OVERLOAD", db.TryWarmCollection("docs"));
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        // After reopen, the refused calls have left the collection Cold with all 20 points
        // searchable. Warming is refused again.
        Assert.Equal(CollectionStorageTier.Cold, Expect.Ok(reopened.TryGetCollectionTier("docs")));
        Assert.Equal(20, reopened.PointCount);
        Assert.Equal(7ul, Expect.Ok(reopened.TrySearchExact("docs", Vectors[7], 1))[0].PointId);
        Expect.Code("MVT_OVERLOAD", reopened.TryWarmCollection("docs"));
    }

    [Fact]
    public void CostOptimizedModeSearchesExactlyDespiteAReadyIndex()
    {
        using var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("docs", 32, AnnMetric.L2));
        var vectors = Data.Vectors(1000, 32);
        for (var i = 0; i < vectors.Length; i++)
        {
            Expect.Ok(db.TryUpsert((ulong)i, "docs", vectors[i]));
        }

        // These HNSW parameters must make approximate results differ from exact ones on at least
        // one of the 20 queries; the first assertion depends on it.
        Expect.Ok(db.TryConfigureHnsw("docs", Expect.Ok(AnnHnswParameters.TryCreate(2, 2, 1, false, false, false))));
        var queries = Data.Vectors(20, 32, seed: 5);
        // Joins the ten ids in rank order into one string, so two ranked lists can be compared
        // with one equality.
        string Hits(float[] q, bool exact) => string.Join(",", Expect.Ids(exact ? db.TrySearchExact("docs", q, 10) : db.TrySearch("docs", q, 10)));
        Assert.Contains(queries, q => Hits(q, exact: false) != Hits(q, exact: true));

        // Once CostOptimized is set, TrySearch must return exactly what TrySearchExact returns for
        // every query, even though the HNSW index is still ready.
        Expect.Ok(db.TrySetCostMode(VectorCostMode.CostOptimized));
        Assert.Equal(VectorCostMode.CostOptimized, Expect.Ok(db.TryGetCostMode()));
        Assert.All(queries, q => Assert.Equal(Hits(q, exact: true), Hits(q, exact: false)));
    }

    [Fact]
    public void DrainRefusesMutationsButKeepsAnsweringUntilResumed()
    {
        using var folder = new TempFolder();
        using var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(folder.File("store.mvec"))));
        Load(db, "docs");
        var health = Expect.Ok(db.TryGetHealth());
        // A fresh live store reports status "ok", open, not draining, one collection, 300 points,
        // a WAL present and no backup time yet.
        Assert.Equal(("ok", true, false, 1, 300, true), (health.Status, health.Open, health.Draining, health.CollectionCount, health.PointCount, health.WalPresent));
        Assert.Null(health.LastBackupUnixMilliseconds);

        // While draining, upserts, deletes, registrations and checkpoints all fail with
        // MVT_DRAINING. Searches still answer, and health reports "draining".
        Expect.Ok(db.TryDrain());
        Expect.Code("MVT_DRAINING", db.TryUpsert(1000, "docs", Vectors[0]));
        Expect.Code("MVT_DRAINING", db.TryDelete(1));
        Expect.Code("MVT_DRAINING", db.TryRegisterCollection("other", 2, AnnMetric.L2));
        Expect.Code("MVT_DRAINING", db.TryCheckpoint());
        Assert.Equal(1ul, Expect.Ok(db.TrySearchExact("docs", Vectors[1], 1))[0].PointId);
        Assert.Equal("draining", Expect.Ok(db.TryGetHealth()).Status);

        // TryResume lifts the drain: the same upsert that was refused now succeeds, and the status
        // returns to "ok".
        Expect.Ok(db.TryResume());
        Expect.Ok(db.TryUpsert(1000, "docs", Vectors[0]));
        Assert.Equal("ok", Expect.Ok(db.TryGetHealth()).Status);
    }

    [Fact]
    public void ShardsListCollectionsAndRebalanceKeepsHits()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path)));
        Load(db, "a");
        Load(db, "b");
        // "gone" is registered and dropped so the shard listing must leave it out. After the
        // checkpoint, every third id in "a" (0, 3, …, 297) is deleted: 100 points, leaving 200.
        Expect.Ok(db.TryRegisterCollection("gone", 8, AnnMetric.L2));
        Expect.Ok(db.TryDropCollection("gone"));
        Expect.Ok(db.TryCheckpoint());
        for (ulong i = 0; i < 300; i += 3)
        {
            Expect.Ok(db.TryDelete(i, "a"));
        }

        // Collections are listed by id with live point counts: "a" is id 0 with 200 points, "b" is
        // id 1 with 300. The dropped "gone" does not appear.
        Assert.Equal([(0u, "a", 200), (1u, "b", 300)], Expect.Ok(db.TryDescribeShards()).Collections.Select(c => (c.CollectionId, c.Name, c.PointCount)));
        var queries = Vectors.Take(30).ToArray();
        var before = queries.Select(q => string.Join(",", Expect.Ids(db.TrySearchExact("a", q, 5)))).ToArray();
        // The exact top-5 results for 30 queries are captured before rebalancing and must be
        // identical afterwards.
        Expect.Ok(db.TryRebalance());
        Assert.Equal(before, queries.Select(q => string.Join(",", Expect.Ids(db.TrySearchExact("a", q, 5)))));
        // Id 3 was deleted above. Upserting it again after the rebalance and reading it back from
        // "a" must yield the same vector.
        Expect.Ok(db.TryUpsert(3, "a", Vectors[3]));
        Expect.Ok(db.TryGet(3, "a", out var back));
        Assert.Equal(Vectors[3], back!.Dense);
    }

    [Fact]
    public void HarmlessMistakesAreReportedWithTheirErrors()
    {
        using var db = Data.InMemory();
        Load(db, "docs");
        // An unknown collection name gives MVT_COLLECTION on every tier and budget call.
        // Out-of-range enum values and a negative budget give MVT_ARGUMENT.
        Expect.Code("MVT_COLLECTION", db.TrySetCollectionTier("nope", CollectionStorageTier.Cold));
        Expect.Code("MVT_COLLECTION", db.TryGetCollectionTier("nope"));
        Expect.Code("MVT_COLLECTION", db.TryWarmCollection("nope"));
        Expect.Code("MVT_COLLECTION", db.TryEvictCollection("nope"));
        Expect.Code("MVT_COLLECTION", db.TrySetCollectionMemoryBudget("nope", CollectionMemoryBudget.Unlimited));
        Expect.Code("MVT_ARGUMENT", db.TrySetCollectionTier("docs", (CollectionStorageTier)9));
        Expect.Code("MVT_ARGUMENT", db.TrySetCollectionTier("docs", CollectionStorageTier.Cold, (AnnWarmupPolicy)9));
        Expect.Code("MVT_ARGUMENT", db.TrySetCostMode((VectorCostMode)9));
        Expect.Code("MVT_ARGUMENT", db.TrySetCollectionMemoryBudget("docs", new CollectionMemoryBudget(-1)));
    }
}
