/*
 * Checks dense search scores for each metric, filters under pre- and post-filtering with and
 * without indexes, and batch and async variants. It also covers radius and minimum-score cuts,
 * cross-collection merging with tenants, pinned snapshots, expiry and argument errors. Store gives
 * point i rank i, so point id and rank coincide and expected hits can be computed from ids.
 */
using System.Collections.Immutable;
using BelvoNia.Model;
using Lorrovex.Ann;

namespace BelvoNia.Tests;

public sealed class DenseSearchTests
{
    /// <summary>
    /// The dimension comes from the first vector, so at least one vector is needed. Each point gets
    /// rank i and a parity tag, and the caller disposes the returned store.
    /// </summary>
    private static BelvoNiaLiveDatabase Store(AnnMetric metric, params float[][] vectors)
    {
        var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("docs", (uint)vectors[0].Length, metric));
        Expect.Ok(db.TryDefinePayloadField("docs", "rank", PayloadFieldKind.Int64));
        Expect.Ok(db.TryDefinePayloadField("docs", "tag", PayloadFieldKind.Utf8String));
        for (var i = 0; i < vectors.Length; i++)
        {
            var payload = Data.Payload(("rank", PayloadValue.Int64(i)), ("tag", PayloadValue.Utf8String(i % 2 == 0 ? "even" : "odd")));
            Expect.Ok(db.TryUpsert((ulong)i, "docs", vectors[i], payload));
        }

        return db;
    }

    [Fact]
    public void ExactSearchScoresEachMetricHigherIsBetter()
    {
        // For query (1, 1), the L2 distances are 1, √2, √13 and √8, the cosines are 1/√2, 1/√2,
        // 7/(5√2) and −1, and the inner products are 1, 2, 7 and −2.
        float[][] vectors = [[1f, 0f], [0f, 2f], [3f, 4f], [-1f, -1f]];
        float[] query = [1f, 1f];

        using var l2 = Store(AnnMetric.L2, vectors);
        var byL2 = Expect.Ok(l2.TrySearchExact("docs", query, 4));
        Assert.Equal([0ul, 1ul, 3ul, 2ul], Expect.Ids(byL2));
        // L2 scores are negated distances, so higher is better.
        Assert.Equal([-1f, -MathF.Sqrt(2f), -MathF.Sqrt(8f), -MathF.Sqrt(13f)], byL2.Select(h => h.Score), new FloatEq());

        using var cosine = Store(AnnMetric.Cosine, vectors);
        var byCosine = Expect.Ok(cosine.TrySearchExact("docs", query, 4));
        // Points 0 and 1 tie at 1/√2, and the test expects 0 first.
        Assert.Equal([2ul, 0ul, 1ul, 3ul], Expect.Ids(byCosine));
        Assert.Equal([7f / (5f * MathF.Sqrt(2f)), 1f / MathF.Sqrt(2f), 1f / MathF.Sqrt(2f), -1f], byCosine.Select(h => h.Score), new FloatEq());

        using var dot = Store(AnnMetric.InnerProduct, vectors);
        var byDot = Expect.Ok(dot.TrySearchExact("docs", query, 2));
        Assert.Equal([2ul, 1ul], Expect.Ids(byDot));
        Assert.Equal([7f, 2f], byDot.Select(h => h.Score), new FloatEq());
    }

    [Fact]
    public void EveryFilterGivesTheSameHitsPreAndPostIndexedAndNot()
    {
        var vectors = Data.Vectors(40, 4);
        using var db = Store(AnnMetric.L2, vectors);
        var query = vectors[0];
        PayloadFilter[] filters =
        [
            new PayloadEqFilter("tag", PayloadValue.Utf8String("odd")),
            new PayloadInFilter("rank", [PayloadValue.Int64(3), PayloadValue.Int64(4), PayloadValue.Int64(30)]),
            new PayloadRangeFilter("rank", PayloadValue.Int64(10), PayloadValue.Int64(19)),
            new PayloadAndFilter([new PayloadEqFilter("tag", PayloadValue.Utf8String("even")), new PayloadRangeFilter("rank", PayloadValue.Int64(20), null)]),
            new PayloadOrFilter([new PayloadEqFilter("rank", PayloadValue.Int64(1)), new PayloadEqFilter("rank", PayloadValue.Int64(2))]),
            new PayloadNotFilter(new PayloadEqFilter("tag", PayloadValue.Utf8String("even"))),
        ];
        // The same predicates written over rank, which equals the point id. Tag "odd" holds
        // exactly for odd ranks.
        Func<long, bool>[] expected =
        [
            r => r % 2 == 1, r => r is 3 or 4 or 30, r => r is >= 10 and <= 19, r => r % 2 == 0 && r >= 20, r => r is 1 or 2, r => r % 2 == 1,
        ];

        // Yields 12 strings: entry 2i is filter i with pre-filtering and entry 2i + 1 is the same
        // filter with post-filtering.
        string[] Run() => filters.SelectMany(f => new[] { VectorFilterStrategy.PreFilter, VectorFilterStrategy.PostFilter }
            .Select(s => string.Join(",", Expect.Ids(db.TrySearchExact("docs", query, 5, f, s))))).ToArray();

        var unindexed = Run();
        Expect.Ok(db.TryCreatePayloadIndex("docs", "rank"));
        Expect.Ok(db.TryCreatePayloadIndex("docs", "tag"));
        Assert.Equal(unindexed, Run());

        // The reference is all 40 hits by score, filtered by the predicate and cut to 5.
        // Post-filtering must match it, so it cannot just filter the first 5 unfiltered hits. The
        // In filter has only 3 matches.
        var exact = Expect.Ok(db.TrySearchExact("docs", query, 40));
        for (var i = 0; i < filters.Length; i++)
        {
            var want = exact.Where(h => expected[i]((long)h.PointId)).Take(5).Select(h => h.PointId);
            Assert.Equal(string.Join(",", want), unindexed[2 * i]);
            Assert.Equal(unindexed[2 * i], unindexed[(2 * i) + 1]);
        }
    }

    [Fact]
    public async Task BatchAsyncAndPlainSearchesAgreeWithExactSearch()
    {
        var vectors = Data.Vectors(30, 4);
        using var db = Store(AnnMetric.Cosine, vectors);
        float[][] queries = [vectors[1], vectors[2], vectors[3]];
        var each = queries.Select(q => Expect.Ids(db.TrySearchExact("docs", q, 4))).ToArray();

        Assert.Equal(each, Expect.Ok(db.TrySearchExactBatch("docs", queries, 4)).Select(Expect.Ids));
        Assert.Equal(each, Expect.Ok(await db.TrySearchExactBatchAsync("docs", queries, 4)).Select(Expect.Ids));
        // No HNSW is configured, and plain TrySearch is expected to return the exact-search ids.
        Assert.Equal(each, Expect.Ok(db.TrySearchBatch("docs", queries, 4)).Select(Expect.Ids));
        Assert.Equal(each, Expect.Ok(await db.TrySearchBatchAsync("docs", queries, 4)).Select(Expect.Ids));
        Assert.Equal(each[0], Expect.Ids(db.TrySearch("docs", queries[0], 4)));
        Assert.Equal(each[0], Expect.Ids(await db.TrySearchAsync("docs", queries[0], 4)));
    }

    [Fact]
    public void RadiusAndMinScoreKeepOnlyPointsInRange()
    {
        float[][] vectors = [[0f, 0f], [1f, 0f], [0f, 2f], [3f, 0f], [0f, -0.5f]];
        using var l2 = Store(AnnMetric.L2, vectors);
        // The distances are 0, 1, 2, 3 and 0.5, so radius 1 keeps points 0, 4 and 1, including
        // point 1, which lies exactly on the boundary.
        Assert.Equal([0ul, 4ul, 1ul], Expect.Ids(l2.TrySearchRadius("docs", [0f, 0f], 1f)));
        Assert.Equal([0ul, 4ul], Expect.Ids(l2.TrySearchRadius("docs", [0f, 0f], 1f, maxResults: 2)));
        // Under L2, a minimum score of −1 is the same cut as radius 1.
        Assert.Equal([0ul, 4ul], Expect.Ids(l2.TrySearchByMinScore("docs", [0f, 0f], -1f, maxResults: 2)));
        // From (0, −0.4), point 4 is 0.1 away, point 0 is 0.4 and point 1 about 1.08, so only 4
        // and 0 are within 0.5.
        Assert.Equal([4ul, 0ul], Expect.Ids(l2.TrySearchRadius("docs", [0f, -0.4f], 0.5f)));
        // The even-tagged points within radius 1 are 0 and 4; maxResults 1 keeps 0.
        Assert.Equal([0ul], Expect.Ids(l2.TrySearchRadius("docs", [0f, 0f], 1f, new PayloadEqFilter("tag", PayloadValue.Utf8String("even")), 1)));

        using var cosine = Store(AnnMetric.Cosine, [[1f, 0f], [1f, 1f], [0f, 1f], [-1f, 0f]]);
        // The cosine radius is 1 minus similarity, giving 0, about 0.29, 1 and 2, so 0.3 keeps
        // points 0 and 1.
        Assert.Equal([0ul, 1ul], Expect.Ids(cosine.TrySearchRadius("docs", [1f, 0f], 0.3f)));
        // Point 2 has similarity exactly 0 and still passes a minimum score of 0.
        Assert.Equal([0ul, 1ul, 2ul], Expect.Ids(cosine.TrySearchByMinScore("docs", [1f, 0f], 0f)));

        using var dot = Store(AnnMetric.InnerProduct, [[1f, 0f], [2f, 0f]]);
        // Radius is refused for inner product. A minimum score of 1.5 keeps only the point scoring
        // 2.
        Expect.Code("MVT_ARGUMENT", dot.TrySearchRadius("docs", [1f, 0f], 1f));
        Assert.Equal([1ul], Expect.Ids(dot.TrySearchByMinScore("docs", [1f, 0f], 1.5f)));
        Expect.Code("MVT_ARGUMENT", l2.TrySearchRadius("docs", [1f, 0f], -1f));
        Expect.Code("MVT_ARGUMENT", l2.TrySearchRadius("docs", [1f, 0f], float.NaN));
        Expect.Code("MVT_ARGUMENT", l2.TrySearchByMinScore("docs", [1f, 0f], float.NaN));
    }

    [Fact]
    public void CrossCollectionSearchMergesByScoreAndHonoursTheTenant()
    {
        using var db = Data.InMemory();
        foreach (var name in new[] { "a", "b", "c" })
        {
            Expect.Ok(db.TryRegisterCollection(name, 2, AnnMetric.L2));
        }

        // From the origin, a:1 is 1 away, a:2 is 5, b:1 is 2 and c:3 is 0.5. Id 1 is reported
        // separately for "a" and "b".
        Expect.Ok(db.TryUpsert(1, "a", [1f, 0f]));
        Expect.Ok(db.TryUpsert(2, "a", [5f, 0f]));
        Expect.Ok(db.TryUpsert(1, "b", [2f, 0f]));
        Expect.Ok(db.TryUpsert(3, "c", [0.5f, 0f]));
        Expect.Ok(db.TryRegisterTenant("t"));
        Expect.Ok(db.TryBindCollectionTenant("a", "t"));
        Expect.Ok(db.TryBindCollectionTenant("b", "t"));

        var all = Expect.Ok(db.TrySearchCrossCollection(["a", "b", "c"], [0f, 0f], 3));
        Assert.Equal(["c:3", "a:1", "b:1"], all.Select(h => $"{h.CollectionName}:{h.PointId}"));
        // Only "a" and "b" are bound to tenant "t", so c:3 drops out and a:2 takes third place.
        var tenant = Expect.Ok(db.TrySearchCrossCollection(["a", "b", "c"], [0f, 0f], 3, tenantName: "t"));
        Assert.Equal(["a:1", "b:1", "a:2"], tenant.Select(h => $"{h.CollectionName}:{h.PointId}"));

        Expect.Ok(db.TryRegisterCollection("wide", 3, AnnMetric.L2));
        Expect.Code("MVT_ARGUMENT", db.TrySearchCrossCollection([], [0f, 0f], 3));
        // Mixing the 2-dimension "a" with the 3-dimension "wide" is rejected, as is an empty list.
        Expect.Code("MVT_ARGUMENT", db.TrySearchCrossCollection(["a", "wide"], [0f, 0f], 3));
    }

    [Fact]
    public void PinnedSnapshotIgnoresLaterWrites()
    {
        using var db = Store(AnnMetric.L2, [0f, 0f], [1f, 0f], [2f, 0f]);
        // Pinned before an insert near the origin, a delete of point 0 and a move of point 1 to
        // (7, 7).
        using var pinned = Expect.Ok(db.TryPinReadSnapshot());
        Expect.Ok(db.TryUpsert(9, "docs", [0.1f, 0f]));
        Expect.Ok(db.TryDelete(0));
        Expect.Ok(db.TryUpsert(1, "docs", [7f, 7f]));

        Assert.Equal([0ul, 1ul], Expect.Ids(pinned.TrySearchExact("docs", [0f, 0f], 2)));
        Expect.Ok(pinned.TryGet(1, out var one));
        Assert.Equal([1f, 0f], one.Dense);
        Assert.Equal("docs", Assert.Single(Expect.Ok(pinned.TryListCollections())).Name);
        Expect.Code("MVT_NOT_FOUND", pinned.TryGet(9, out _));
        // A payload filter on the snapshot fails with MVT_ARGUMENT, even though "tag" is defined.
        Expect.Code("MVT_ARGUMENT", pinned.TrySearchExact("docs", [0f, 0f], 2, new PayloadEqFilter("tag", PayloadValue.Utf8String("even"))));
    }

    [Fact]
    public void PinnedSnapshotSkipsDroppedCollections()
    {
        using var db = Store(AnnMetric.L2, [0f, 0f], [1f, 0f], [2f, 0f]);
        Expect.Ok(db.TryDropCollection("docs"));
        Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        Expect.Ok(db.TryUpsert(7, "docs", [0f, 0f]));
        Expect.Ok(db.TryRegisterCollection("gone", 2, AnnMetric.L2));
        Expect.Ok(db.TryDropCollection("gone"));
        // Pinned after the drop, the re-register and a second drop, so it sees only the new
        // "docs", which holds point 7 alone.
        using var pinned = Expect.Ok(db.TryPinReadSnapshot());

        Assert.Equal("docs", Assert.Single(Expect.Ok(pinned.TryListCollections())).Name);
        Assert.Equal([7ul], Expect.Ids(pinned.TrySearchExact("docs", [0f, 0f], 5)));
        Expect.Code("MVT_COLLECTION", pinned.TrySearchExact("gone", [0f, 0f], 1));
    }

    [Fact]
    public void ExpiredPointsNeverComeBackFromAnySearch()
    {
        using var db = Store(AnnMetric.L2, [0f, 0f], [1f, 0f], [2f, 0f]);
        // Point 0 matches the origin exactly, so without the expiry one second back it would rank
        // first.
        Expect.Ok(db.TrySetPointExpiry(0, DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeMilliseconds()));
        float[] origin = [0f, 0f];

        Assert.DoesNotContain(0ul, Expect.Ids(db.TrySearchExact("docs", origin, 3)));
        Assert.DoesNotContain(0ul, Expect.Ids(db.TrySearch("docs", origin, 3)));
        Assert.DoesNotContain(0ul, Expect.Ids(db.TrySearchRadius("docs", origin, 5f)));
        Assert.DoesNotContain(0ul, Expect.Ids(db.TrySearchByMinScore("docs", origin, -5f)));
        Assert.DoesNotContain(0ul, Expect.Ok(db.TrySearchExactBatch("docs", [origin], 3))[0].Select(h => h.PointId));
        Assert.DoesNotContain(0ul, Expect.Ok(db.TrySearchCrossCollection(["docs"], origin, 3)).Select(h => h.PointId));
        // Configuring HNSW after the expiry still keeps point 0 out of the results.
        Expect.Ok(db.TryConfigureHnsw("docs"));
        Assert.DoesNotContain(0ul, Expect.Ids(db.TrySearch("docs", origin, 3)));
    }

    [Fact]
    public void HarmlessMistakesAreReportedWithTheirErrors()
    {
        using var db = Store(AnnMetric.L2, [0f, 0f], [1f, 0f]);
        // k = 0, a 3-element query for 2 dimensions, an undefined filter field, a string for an
        // Int64 field and an unknown collection are each rejected.
        Expect.Fails(db.TrySearchExact("docs", [0f, 0f], 0));
        Expect.Fails(db.TrySearchExact("docs", [0f, 0f, 0f], 1));
        Expect.Code("MVT_PAYLOAD_FIELD", db.TrySearchExact("docs", [0f, 0f], 1, new PayloadEqFilter("nope", PayloadValue.Int64(1))));
        Expect.Code("MVT_PAYLOAD_TYPE", db.TrySearchExact("docs", [0f, 0f], 1, new PayloadEqFilter("rank", PayloadValue.Utf8String("1"))));
        Expect.Code("MVT_COLLECTION", db.TrySearch("nope", [0f, 0f], 1));
    }

    private sealed class FloatEq : IEqualityComparer<float>
    {
        /// <summary>
        /// Absolute tolerance of 1e-4. GetHashCode is constant, so Equals alone decides.
        /// </summary>
        public bool Equals(float x, float y) => MathF.Abs(x - y) < 1e-4f;

        public int GetHashCode(float obj) => 0;
    }
}
