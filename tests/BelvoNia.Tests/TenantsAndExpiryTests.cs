/*
 * Covers tenants and point expiry: registering tenants with budgets, binding collections to them,
 * and reporting their usage. It checks refusals and alerts when storage, RAM, query-rate,
 * concurrency or latency limits are crossed. It also covers a tenant's default TTL, explicit
 * expiries that hide points until swept, and a background sweep. TenantStore builds a live store
 * with files in memory. Its "docs" collection is bound to tenant "acme" and its "free" collection
 * is unbound, so each test can compare a budgeted collection with one no budget touches.
 */
using System.Collections.Immutable;
using BelvoNia.Model;
using Lorrovex.Ann;
using LorrovexWire.IO;
using Robotico.Result;

namespace BelvoNia.Tests;

public sealed class TenantsAndExpiryTests
{
    /// <summary>
    /// Current time in Unix milliseconds, the form the expiry calls take.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Any limit left at zero does not apply: stores that set one limit still accept writes and
    /// searches. TryCreate rejects negative or NaN values.
    /// </summary>
    private static TenantBudgets Budgets(long ram = 0, double qps = 0, long storage = 0, long ttl = 0, int concurrent = 0) =>
        Expect.Ok(TenantBudgets.TryCreate(ram, qps, storage, ttl, concurrent));

    private static BelvoNiaLiveDatabase TenantStore(TenantBudgets? budgets, IVectorBudgetAlertPort? alerts = null, ISparseScorerPort? scorer = null)
    {
        // Files go through InMemoryFileAccessPort instead of the default file access.
        var options = new BelvoNiaCreateLiveOptions("/memory/tenants.mvec") { BudgetAlerts = alerts, SparseScorer = scorer };
        var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(options, new InMemoryFileAccessPort()));
        Expect.Ok(db.TryRegisterCollection("docs", 4, AnnMetric.L2));
        Expect.Ok(db.TryRegisterCollection("free", 4, AnnMetric.L2));
        // "acme" is the first tenant, so it gets id 0.
        Assert.Equal(0u, Expect.Ok(db.TryRegisterTenant("acme", budgets)));
        Expect.Ok(db.TryBindCollectionTenant("docs", "acme"));
        return db;
    }

    [Fact]
    public void TenantsAreRegisteredBudgetedBoundAndReported()
    {
        using var db = TenantStore(null);
        Assert.Equal(1u, Expect.Ok(db.TryRegisterTenant("beta", Budgets(ram: 1_000_000, qps: 50))));
        Expect.Ok(db.TrySetTenantBudgets("acme", Budgets(storage: 4096)));
        Expect.Ok(db.TryUpsert(1, "docs", [1f, 2f, 3f, 4f]));
        Expect.Ok(db.TryUpsert(2, "docs", [1f, 2f, 3f, 5f]));
        Expect.Ok(db.TryUpsert(3, "free", [1f, 2f, 3f, 5f]));
        Expect.Ok(db.TrySearchExact("docs", [1f, 2f, 3f, 4f], 1));

        var acme = Expect.Ok(db.TryGetTenantUsage("acme"));
        // A point of 4 floats is estimated at 16 bytes, so two points give 32 bytes of RAM and
        // storage. The three admitted operations are the two upserts into "docs" and the search.
        // The upsert into unbound "free" is not charged.
        Assert.Equal((2L, 32L, 32L, 4096L), (acme.PointCount, acme.EstimatedRamBytes, acme.EstimatedStorageBytes, acme.MaxStorageBytes));
        Assert.Equal(3, acme.AdmittedOps);
        Assert.Equal(0, acme.OverloadRejects);
        var all = Expect.Ok(db.TryListTenantUsage());
        Assert.Equal(["acme", "beta"], all.Select(t => t.TenantName));
        Assert.Equal((50d, 1_000_000L), (all[1].MaxQps, all[1].MaxRamBytes));
    }

    [Fact]
    public void OverBudgetUpsertsAreRefusedAndAlerted()
    {
        var alerts = new InMemoryVectorBudgetAlertPort();
        using var db = TenantStore(Budgets(storage: 40), alerts);
        Expect.Ok(db.TryUpsert(1, "docs", [1f, 2f, 3f, 4f]));
        Expect.Ok(db.TryUpsert(2, "docs", [1f, 2f, 3f, 4f]));

        // With a 40-byte storage limit at 16 bytes per point, a third upsert would reach 48, so it
        // is refused. This raises one "tenant" alert and records one overload reject.
        Expect.Code("MVT_OVERLOAD", db.TryUpsert(3, "docs", [1f, 2f, 3f, 4f]));
        var (tenant, dimension, _) = Assert.Single(alerts.Snapshot());
        Assert.Equal(("acme", "tenant"), (tenant, dimension));
        Assert.Equal(1, Expect.Ok(db.TryGetTenantUsage("acme")).OverloadRejects);
        // Writes to the unbound "free" collection are not charged to "acme".
        for (ulong i = 10; i < 20; i++)
        {
            Expect.Ok(db.TryUpsert(i, "free", [1f, 2f, 3f, 4f]));
        }

        // Replacing the budgets with a 40-byte RAM limit refuses the same upsert, now on RAM.
        Expect.Ok(db.TrySetTenantBudgets("acme", Budgets(ram: 40)));
        Expect.Code("MVT_OVERLOAD", db.TryUpsert(3, "docs", [1f, 2f, 3f, 4f]));
    }

    [Fact]
    public void AnIdLivingInAnotherCollectionStillCountsAgainstTheStorageBudget()
    {
        using var db = TenantStore(Budgets(storage: 40));
        Expect.Ok(db.TryUpsert(1, "free", [1f, 2f, 3f, 4f]));
        Expect.Ok(db.TryUpsert(801, "docs", [1f, 2f, 3f, 4f]));
        Expect.Ok(db.TryUpsert(802, "docs", [1f, 2f, 3f, 4f]));

        // Id 1 already lives in "free", yet writing it into "docs" is charged as new storage. 32 +
        // 16 would exceed 40, so it is refused and usage stays at 32.
        Expect.Code("MVT_OVERLOAD", db.TryUpsert(1, "docs", [1f, 2f, 3f, 4f]));
        Assert.Equal(32L, Expect.Ok(db.TryGetTenantUsage("acme")).EstimatedStorageBytes);
    }

    [Fact]
    public async Task QueryRateAndConcurrencyAreCapped()
    {
        // Three queries use up the rate of 3 per second, and a fourth issued straight after is
        // refused. "free" has no tenant, so it is not limited.
        using var rate = TenantStore(Budgets(qps: 3));
        for (var i = 0; i < 3; i++)
        {
            Expect.Ok(rate.TrySearchExact("docs", [0f, 0f, 0f, 0f], 1));
        }

        Expect.Code("MVT_OVERLOAD", rate.TrySearchExact("docs", [0f, 0f, 0f, 0f], 1));
        Expect.Ok(rate.TrySearchExact("free", [0f, 0f, 0f, 0f], 1));

        var scorer = new BlockingScorer();
        using var busy = TenantStore(Budgets(concurrent: 1), scorer: scorer);
        Expect.Ok(busy.TryUpsert(1, "docs", [1f, 0f, 0f, 0f], sparse: Expect.Ok(SparseVector.TryFromText("word"))));
        // The first sparse search blocks inside the scorer and holds acme's single concurrent
        // slot, so an exact search issued meanwhile is refused. Once released, the first search
        // completes and the slot is free again.
        var first = Task.Run(() => busy.TrySearchSparse("docs", "word", 1));
        Assert.True(scorer.Entered.Wait(TimeSpan.FromSeconds(30)));
        Expect.Code("MVT_OVERLOAD", busy.TrySearchExact("docs", [0f, 0f, 0f, 0f], 1));
        scorer.Release.Set();
        var firstHits = await first;
        Assert.Equal([1ul], Expect.Ids(firstHits));
        Expect.Ok(busy.TrySearchExact("docs", [0f, 0f, 0f, 0f], 1));
    }

    [Fact]
    public void TenantDefaultTtlStampsAnExpiry()
    {
        using var db = TenantStore(Budgets(ttl: 1));
        Expect.Ok(db.TryUpsert(1, "docs", [1f, 0f, 0f, 0f]));
        Expect.Ok(db.TryUpsert(2, "free", [1f, 0f, 0f, 0f]));
        // The tenant's default TTL puts an expiry on the "docs" point only. After the sleep that
        // point is hidden, the unbound "free" point is still found, and a sweep removes exactly
        // the one expired point.
        Thread.Sleep(20);

        Assert.Empty(Expect.Ok(db.TrySearchExact("docs", [1f, 0f, 0f, 0f], 1)));
        Assert.Single(Expect.Ok(db.TrySearchExact("free", [1f, 0f, 0f, 0f], 1)));
        Assert.Equal(1, Expect.Ok(db.TrySweepExpired()));
    }

    [Fact]
    public void LatencyQuantilesAreKeptAndAnSlaShedsWrites()
    {
        using var plain = TenantStore(null);
        Expect.Ok(plain.TryUpsert(1, "docs", [1f, 0f, 0f, 0f]));
        for (var i = 0; i < 5; i++)
        {
            Expect.Ok(plain.TrySearchExact("docs", [1f, 0f, 0f, 0f], 1));
        }

        // Latency quantiles are kept for the store, each collection and each tenant. "free" has
        // had no searches, so its p50 is zero.
        Assert.True(Expect.Ok(plain.TryGetSearchLatencyQuantiles()).p95Ms > 0);
        Assert.True(Expect.Ok(plain.TryGetSearchLatencyQuantiles("docs")).p99Ms > 0);
        Assert.Equal(0, Expect.Ok(plain.TryGetSearchLatencyQuantiles("free")).p50Ms);
        Assert.True(Expect.Ok(plain.TryGetTenantSearchLatencyQuantiles("acme")).p50Ms > 0);

        using var folder = new TempFolder();
        var alerts = new InMemoryVectorBudgetAlertPort();
        // Any real search exceeds a p95 limit of 1e-9 ms. After one search, the next upsert is
        // shed with MVT_OVERLOAD and raises a "latency" alert under "_unbound", since "docs" has
        // no tenant here.
        var options = new BelvoNiaCreateLiveOptions(folder.File("sla.mvec")) { MaxSearchP95Milliseconds = 1e-9, BudgetAlerts = alerts };
        using var sla = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(options));
        Expect.Ok(sla.TryRegisterCollection("docs", 4, AnnMetric.L2));
        Expect.Ok(sla.TryUpsert(1, "docs", [1f, 0f, 0f, 0f]));
        Expect.Ok(sla.TrySearchExact("docs", [1f, 0f, 0f, 0f], 1));

        Expect.Code("MVT_OVERLOAD", sla.TryUpsert(2, "docs", [1f, 0f, 0f, 0f]));
        Assert.Equal(("_unbound", "latency"), alerts.Snapshot().Select(a => (a.Item1, a.Item2)).First());
    }

    [Fact]
    public void ExpiriesHideSweepAndSurviveReopen()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
            Expect.Ok(db.TryRegisterCollection("other", 2, AnnMetric.L2));
            for (ulong i = 1; i <= 4; i++)
            {
                Expect.Ok(db.TryUpsert(i, "docs", [i, 0f]));
            }

            Expect.Ok(db.TryUpsert(9, "other", [0f, 0f]));
            // Points 1 and 9 get past expiries and point 2 expires in an hour. Point 3 gets a past
            // expiry that is then cleared by setting 0, so point 1 is the only one hidden from Get
            // and search.
            Expect.Ok(db.TrySetPointExpiry(1, Now - 1000));
            Expect.Ok(db.TrySetPointExpiry(9, "other", Now - 1000));
            Expect.Ok(db.TrySetPointExpiry(2, Now + 3_600_000));
            Expect.Ok(db.TrySetPointExpiry(3, Now - 1000));
            Expect.Ok(db.TrySetPointExpiry(3, "docs", 0));

            Expect.Code("MVT_NOT_FOUND", db.TryGet(1, out _));
            Assert.Equal([2ul, 3ul, 4ul], Expect.Ids(db.TrySearchExact("docs", [0f, 0f], 5)));
            Expect.Ok(db.TryCheckpoint());
            // Point 4's expiry is set after the checkpoint, yet after reopen point 4 is hidden
            // too, leaving 2 and 3.
            Expect.Ok(db.TrySetPointExpiry(4, "docs", Now - 1000));
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        Assert.Equal([2ul, 3ul], Expect.Ids(reopened.TrySearchExact("docs", [0f, 0f], 5)));
        // The sweep removes 1, 4 and 9, three points, leaving 2 and 3, and a second sweep finds
        // nothing. Sweeping as of two hours ahead then removes point 2, whose expiry was one hour
        // out.
        Assert.Equal(3, Expect.Ok(reopened.TrySweepExpired()));
        Assert.Equal(2, reopened.PointCount);
        Assert.Equal(0, Expect.Ok(reopened.TrySweepExpired()));
        Assert.Equal(1, Expect.Ok(reopened.TrySweepExpired(Now + 7_200_000)));
    }

    [Fact]
    public void TtlSweepIntervalSweepsByItself()
    {
        using var folder = new TempFolder();
        // With a 20 ms sweep interval, the loop polls for up to 20 seconds until the background
        // sweep has removed point 1.
        var options = new BelvoNiaCreateLiveOptions(folder.File("store.mvec")) { TtlSweepInterval = TimeSpan.FromMilliseconds(20) };
        using var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(options));
        Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        Expect.Ok(db.TryUpsert(1, "docs", [0f, 0f]));
        Expect.Ok(db.TryUpsert(2, "docs", [0f, 0f]));
        Expect.Ok(db.TrySetPointExpiry(1, Now - 1));

        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (db.PointCount > 1 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(10);
        }

        Assert.Equal(1, db.PointCount);
    }

    [Fact]
    public void HarmlessMistakesAreReportedWithTheirErrors()
    {
        using var db = TenantStore(null);
        // A duplicate or unknown tenant gives MVT_TENANT, and blank names or invalid budgets give
        // MVT_ARGUMENT. An unknown collection gives MVT_COLLECTION, and an expiry on a missing
        // point gives MVT_NOT_FOUND.
        Expect.Code("MVT_TENANT", db.TryRegisterTenant("acme"));
        Expect.Code("MVT_ARGUMENT", db.TryRegisterTenant(" "));
        Expect.Code("MVT_ARGUMENT", TenantBudgets.TryCreate(-1, 0, 0, 0, 0));
        Expect.Code("MVT_ARGUMENT", TenantBudgets.TryCreate(0, double.NaN, 0, 0, 0));
        Expect.Code("MVT_TENANT", db.TryBindCollectionTenant("docs", "nobody"));
        Expect.Code("MVT_COLLECTION", db.TryBindCollectionTenant("nope", "acme"));
        Expect.Code("MVT_TENANT", db.TryGetTenantUsage("nobody"));
        Expect.Code("MVT_ARGUMENT", db.TryGetSearchLatencyQuantiles(" "));
        Expect.Code("MVT_ARGUMENT", db.TryGetTenantSearchLatencyQuantiles(""));
        Expect.Code("MVT_NOT_FOUND", db.TrySetPointExpiry(77, Now));
        Expect.Code("MVT_NOT_FOUND", db.TrySetPointExpiry(77, "docs", Now));
    }

    /// <summary>A scorer that holds its search until released, so a second search finds one in flight.</summary>
    private sealed class BlockingScorer : ISparseScorerPort
    {
        /// <summary>
        /// Set once the scorer is running, so the test knows the first search is in flight before
        /// issuing the second.
        /// </summary>
        public ManualResetEventSlim Entered { get; } = new();

        public ManualResetEventSlim Release { get; } = new();

        public Result<ImmutableArray<VectorSparseHit>> TryScore(SparseVector query, IReadOnlyList<SparseDocument> documents, int k,
            VectorBm25Parameters? parameters = null, int? corpusDocumentCount = null, double? averageDocumentLength = null)
        {
            Entered.Set();
            // The wait is capped at 30 seconds so a failing test cannot hang. Every document then
            // gets a score of 1.
            Release.Wait(TimeSpan.FromSeconds(30));
            return Result.Success(documents.Select(d => new VectorSparseHit(d.PointId, 1f)).ToImmutableArray());
        }
    }
}
