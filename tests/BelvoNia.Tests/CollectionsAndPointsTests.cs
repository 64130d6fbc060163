/*
 * Exercises collection lifecycle, payload filtering, point upsert, get and delete, text and
 * vectorizer upserts, bulk upserts and buffered write batches, plus argument errors. Each test
 * builds its own store and registers collections and payload fields before writing, since writes
 * and filters that name undefined collections or fields fail. Point ids are scoped by collection,
 * so one id can live in two collections, and some calls then need the collection name.
 */
using System.Collections.Immutable;
using BelvoNia.Model;
using Lorrovex.Ann;
using Robotico.Result;

namespace BelvoNia.Tests;

public sealed class CollectionsAndPointsTests
{
    /// <summary>
    /// Builds a payload with tag as a UTF-8 string and rank as Int64; the collection must define
    /// both fields first, or the upsert fails with MVT_PAYLOAD_FIELD as in the error test.
    /// </summary>
    private static PayloadDocument Tag(string tag, long rank) =>
        Data.Payload(("tag", PayloadValue.Utf8String(tag)), ("rank", PayloadValue.Int64(rank)));

    [Fact]
    public void CollectionsAreRegisteredInOrderListedAndDropped()
    {
        using var db = Data.InMemory();
        // Ids follow registration order: "a" gets 0 and "b" gets 1. The sparse modality passed for
        // "b" is what TryListCollections reports back.
        Assert.Equal(0u, Expect.Ok(db.TryRegisterCollection("a", 2, AnnMetric.Cosine)));
        Assert.Equal(1u, Expect.Ok(db.TryRegisterCollection("b", 3, AnnMetric.InnerProduct, VectorModality.Sparse)));
        Expect.Ok(db.TryUpsert(1, "a", [1f, 0f]));
        Expect.Ok(db.TryUpsert(2, "b", [1f, 0f, 0f]));

        var listed = Expect.Ok(db.TryListCollections());
        Assert.Equal(["a", "b"], listed.Select(c => c.Name));
        Assert.Equal(VectorModality.Sparse, listed[1].Modality);
        Assert.Equal(AnnMetric.InnerProduct, listed[1].Metric);
        Assert.Equal(2, db.PointCount);

        // Dropping "a" removes its point as well, so PointCount falls from 2 to 1 and searches on
        // the name fail with MVT_COLLECTION.
        Expect.Ok(db.TryDropCollection("a"));
        Assert.Equal(1, db.PointCount);
        Assert.Equal(["b"], Expect.Ok(db.TryListCollections()).Select(c => c.Name));
        Expect.Code("MVT_COLLECTION", db.TrySearchExact("a", [1f, 0f], 1));
        // Ids are not reused: the new "a" gets 2, not 0, and it starts empty, so point 1 from the
        // old "a" does not come back.
        Assert.Equal(2u, Expect.Ok(db.TryRegisterCollection("a", 2, AnnMetric.L2)));
        Assert.Empty(Expect.Ok(db.TrySearchExact("a", [1f, 0f], 1)));
    }

    [Fact]
    public void DroppedCollectionStaysDroppedAfterCheckpointAndReopen()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        // The using block disposes the live store before TryOpenLive reopens the same file, and
        // the checkpoint runs after the drop.
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("a", 2, AnnMetric.L2));
            Expect.Ok(db.TryRegisterCollection("b", 2, AnnMetric.L2));
            Expect.Ok(db.TryUpsert(1, "b", [1f, 0f]));
            Expect.Ok(db.TryDropCollection("a"));
            Expect.Ok(db.TryCheckpoint());
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        Assert.Equal(["b"], Expect.Ok(reopened.TryListCollections()).Select(c => c.Name));
        Expect.Code("MVT_COLLECTION", reopened.TrySearchExact("a", [1f, 0f], 1));
        // The id counter survives the reopen: "a" was 0 and "b" was 1, so the new "a" gets 2.
        Assert.Equal(2u, Expect.Ok(reopened.TryRegisterCollection("a", 2, AnnMetric.L2)));
    }

    [Fact]
    public void IndexedAndUnindexedFiltersGiveTheSameMatches()
    {
        using var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        Expect.Ok(db.TryDefinePayloadField("docs", "tag", PayloadFieldKind.Utf8String));
        // Defining an existing field again with the same kind succeeds; a different kind fails
        // with MVT_PAYLOAD_TYPE, as in the error test.
        Expect.Ok(db.TryDefinePayloadField("docs", "tag", PayloadFieldKind.Utf8String));
        Expect.Ok(db.TryDefinePayloadField("docs", "rank", PayloadFieldKind.Int64));
        for (ulong i = 0; i < 20; i++)
        {
            // Point i sits at (i, 0) with rank i and a tag of "even" or "odd" by parity, for ids 0
            // to 19.
            Expect.Ok(db.TryUpsert(i, "docs", [i, 0f], Tag(i % 2 == 0 ? "even" : "odd", (long)i)));
        }

        PayloadFilter[] filters =
        [
            new PayloadEqFilter("tag", PayloadValue.Utf8String("even")),
            new PayloadRangeFilter("rank", PayloadValue.Int64(5), PayloadValue.Int64(12)),
            new PayloadAndFilter([new PayloadEqFilter("tag", PayloadValue.Utf8String("odd")), new PayloadRangeFilter("rank", null, PayloadValue.Int64(9))]),
            new PayloadNotFilter(new PayloadInFilter("rank", [PayloadValue.Int64(1), PayloadValue.Int64(2)])),
        ];
        // k = 20 equals the point count, so every match is returned. Order sorts the ids because
        // search returns them by score.
        var unindexed = filters.Select(f => Expect.Ids(db.TrySearchExact("docs", [0f, 0f], 20, f)).Order().ToArray()).ToArray();
        Expect.Ok(db.TryCreatePayloadIndex("docs", "tag"));
        Expect.Ok(db.TryCreatePayloadIndex("docs", "rank"));
        var indexed = filters.Select(f => Expect.Ids(db.TrySearchExact("docs", [0f, 0f], 20, f)).Order().ToArray()).ToArray();

        Assert.Equal(unindexed, indexed);
        // Odd tag with rank at most 9 and an open lower bound gives 1, 3, 5, 7 and 9.
        Assert.Equal([1ul, 3ul, 5ul, 7ul, 9ul], indexed[2]);
        // NOT rank in {1, 2} keeps 20 − 2 = 18 points.
        Assert.Equal(18, indexed[3].Length);
    }

    [Fact]
    public void RangesOverNegativeDoublesMatchIndexedAndNot()
    {
        using var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        Expect.Ok(db.TryDefinePayloadField("docs", "temp", PayloadFieldKind.Double));
        double[] temps = [-10.5, -2.25, -0.5, 0, 1.5, 30];
        for (var i = 0; i < temps.Length; i++)
        {
            Expect.Ok(db.TryUpsert((ulong)i, "docs", [i, 0f], Data.Payload(("temp", PayloadValue.Double(temps[i])))));
        }

        // −10.5 lies below −3, and 1.5 and 30 lie above 1, leaving −2.25, −0.5 and 0 at ids 1, 2
        // and 3. The indexed run must give the same ids for negative values.
        var range = new PayloadRangeFilter("temp", PayloadValue.Double(-3), PayloadValue.Double(1));
        Assert.Equal([1ul, 2ul, 3ul], Expect.Ids(db.TrySearchExact("docs", [0f, 0f], 6, range)).Order());
        Expect.Ok(db.TryCreatePayloadIndex("docs", "temp"));
        Assert.Equal([1ul, 2ul, 3ul], Expect.Ids(db.TrySearchExact("docs", [0f, 0f], 6, range)).Order());
    }

    [Fact]
    public void PointsAreUpsertedReplacedFetchedAndDeleted()
    {
        using var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("a", 2, AnnMetric.L2));
        Expect.Ok(db.TryRegisterCollection("b", 2, AnnMetric.L2));
        Expect.Ok(db.TryDefinePayloadField("a", "tag", PayloadFieldKind.Utf8String));
        Expect.Ok(db.TryDefinePayloadField("a", "rank", PayloadFieldKind.Int64));
        var sparse = Expect.Ok(SparseVector.TryCreate([("alpha", 2f)]));
        // The second upsert of id 1, which has no sparse vector, replaces the dense vector and the
        // payload, as the TryGet checks show.
        Expect.Ok(db.TryUpsert(1, "a", [1f, 1f], Tag("x", 1), sparse));
        Expect.Ok(db.TryUpsert(1, "a", [2f, 2f], Tag("y", 2)));
        Expect.Ok(db.TryUpsert(2, "a", [3f, 3f], Tag("x", 3)));
        Expect.Ok(db.TryUpsert(3, "a", [4f, 4f], Tag("x", 4)));
        Expect.Ok(db.TryUpsert(3, "b", [5f, 5f]));

        Expect.Ok(db.TryGet(1, out var one));
        Assert.Equal([2f, 2f], one!.Dense);
        Assert.True(one.Payload.TryGet("tag", out var tag));
        Assert.Equal("y", tag.AsUtf8String());
        Expect.Ok(db.TryGet(3, "b", out var inB));
        Assert.Equal([5f, 5f], inB!.Dense);
        // Id 3 is in both "a" and "b", so an unscoped TryGet fails with MVT_COLLECTION; naming "b"
        // resolves it.
        Expect.Code("MVT_COLLECTION", db.TryGet(3, out _));

        Expect.Ok(db.TryDelete(3, "b"));
        // Once 3 is deleted from "b", only the copy in "a" (collection id 0) is left, so the
        // unscoped lookup succeeds.
        Expect.Ok(db.TryGet(3, out var inA));
        Assert.Equal(0u, inA!.CollectionId);
        Expect.Ok(db.TryDelete(2));
        Expect.Code("MVT_NOT_FOUND", db.TryGet(2, out _));
        // Deleting an id that is already gone reports MVT_NOT_FOUND.
        Expect.Code("MVT_NOT_FOUND", db.TryDelete(2));

        var x = new PayloadEqFilter("tag", PayloadValue.Utf8String("x"));
        // Only point 3 still has tag "x": point 1 was retagged "y" and point 2 is deleted. That
        // gives a count of 1 and leaves only point 1 in "a".
        Assert.Equal(1, Expect.Ok(db.TryDeleteByFilter("a", x)));
        Assert.Equal([1ul], Expect.Ids(db.TrySearchExact("a", [0f, 0f], 5)));
    }

    [Fact]
    public void TextAndVectorizedUpsertsAreFoundAgain()
    {
        using var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("docs", 16, AnnMetric.Cosine));
        Expect.Ok(db.TryUpsertText(1, "docs", "The quick brown fox"));
        Expect.Ok(db.TryUpsertText(2, "docs", "A lazy dog sleeps"));
        // The stored text says "fox", so the sparse match here ignores case.
        Assert.Equal([1ul], Expect.Ids(db.TrySearchSparse("docs", "FOX", 5)));
        Expect.Ok(db.TryGet(2, out var text));
        Assert.Equal(16, text!.Dense.Length);

        var vectorizer = new AxisVectorizer();
        // One minute in the past, so point 4 is already expired when it is written.
        var expiry = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds();
        Expect.Ok(db.TryUpsertVectorized(3, "docs", "axis 5", vectorizer));
        Expect.Ok(db.TryUpsertVectorized(4, "docs", "axis 6", vectorizer, expiresAtUnixMilliseconds: expiry));
        var axis6 = new float[16];
        axis6[6] = 1f;

        // The query is exactly point 4's vector, yet the expired point is absent.
        Assert.DoesNotContain(4ul, Expect.Ids(db.TrySearchExact("docs", axis6, 4)));
        Assert.Equal(3ul, Expect.Ok(db.TrySearchExact("docs", vectorizer.Axis(5), 1))[0].PointId);
    }

    [Fact]
    public async Task BulkUpsertsCountWhatTheyApply()
    {
        using var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("docs", 4, AnnMetric.L2));
        var vectors = Data.Vectors(50, 4);
        var items = vectors.Select((v, i) => new VectorBulkUpsertItem((ulong)i, v)).ToList();

        // Batch size 16 over 50 items gives 4 batches (16, 16, 16, 2). The parallel call with size
        // 10 gives 5.
        var sequential = Expect.Ok(db.TryUpsertBatch("docs", items, new VectorBulkUpsertOptions(batchSize: 16)));
        Assert.Equal((50, 0, 4), (sequential.Accepted, sequential.RejectedBackpressure, sequential.BatchesApplied));
        var parallel = Expect.Ok(await db.TryUpsertBatchParallelAsync("docs", items, new VectorBulkUpsertOptions(batchSize: 10, maxDegreeOfParallelism: 2, maxInFlightBatches: 8)));
        Assert.Equal((50, 0, 5), (parallel.Accepted, parallel.RejectedBackpressure, parallel.BatchesApplied));
        var empty = Expect.Ok(await db.TryUpsertBatchAsync("docs", []));
        Assert.Equal((0, 0, 0), (empty.Accepted, empty.RejectedBackpressure, empty.BatchesApplied));
        // The parallel run rewrites the same 50 ids, so the count stays at 50.
        Assert.Equal(50, db.PointCount);
        Expect.Code("MVT_COLLECTION", db.TryUpsertBatch("nope", items));
    }

    [Fact]
    public void BulkUpsertRelaxesHnswUntilRebuilt()
    {
        using var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("docs", 8, AnnMetric.L2));
        Expect.Ok(db.TryConfigureHnsw("docs"));
        var vectors = Data.Vectors(200, 8);
        Expect.Ok(db.TryUpsertBatch("docs", vectors.Select((v, i) => new VectorBulkUpsertItem((ulong)i, v)).ToList()));

        // The bulk load into an HNSW-configured collection leaves the index not ready until
        // TryRebuildAnnIndex runs.
        Expect.Code("MVT_INDEX_NOT_READY", db.TrySearch("docs", vectors[9], 3));
        Expect.Ok(db.TryRebuildAnnIndex("docs"));
        // vectors[9] is stored as point 9 at distance zero, so it must be the top hit.
        Assert.Equal(9ul, Expect.Ok(db.TrySearch("docs", vectors[9], 3))[0].PointId);
    }

    [Fact]
    public void ParallelBulkCountsBackpressureRejections()
    {
        var vectors = Data.Vectors(400, 4);
        var items = vectors.Select((v, i) => new VectorBulkUpsertItem((ulong)i, v)).ToList();
        // One item per batch, four workers and one batch in flight make rejections likely but not
        // certain. Each attempt therefore uses a fresh store, for up to 10 tries.
        var options = new VectorBulkUpsertOptions(batchSize: 1, maxDegreeOfParallelism: 4, maxInFlightBatches: 1);
        for (var attempt = 0; attempt < 10; attempt++)
        {
            using var db = Data.InMemory();
            Expect.Ok(db.TryRegisterCollection("docs", 4, AnnMetric.L2));
            var result = db.TryUpsertBatchParallel("docs", items, options);
            if (!result.IsSuccess(out var counts, out _) || counts!.RejectedBackpressure == 0)
            {
                continue;
            }

            // Every item is either accepted or rejected, and rejected items are not stored.
            Assert.Equal(items.Count, counts.Accepted + counts.RejectedBackpressure);
            Assert.Equal(counts.Accepted, db.PointCount);
            return;
        }

        Assert.Fail("no run saw a backpressure rejection");
    }

    [Fact]
    public void BufferedWritesReplayInStagingOrderOnCommit()
    {
        using var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        Expect.Ok(db.TryUpsert(1, "docs", [1f, 0f]));
        Expect.Ok(db.TryUpsert(2, "docs", [2f, 0f]));

        var batch = Expect.Ok(db.TryBeginBufferedWrites());
        // Replayed in staging order: 1 is upserted then deleted, 2 is deleted then re-added at (7,
        // 7), 3 is added then deleted, and 4 is added. That leaves ids 2 and 4.
        Expect.Ok(batch.TryUpsert(1, "docs", [9f, 9f]));
        Expect.Ok(batch.TryDelete(1, "docs"));
        Expect.Ok(batch.TryDelete(2));
        Expect.Ok(batch.TryUpsert(2, "docs", [7f, 7f]));
        Expect.Ok(batch.TryUpsert(3, "docs", [3f, 0f]));
        Expect.Ok(batch.TryDelete(3));
        Expect.Ok(batch.TryUpsert(4, "docs", [4f, 0f]));
        // Nothing is applied before TryCommit.
        Assert.Equal(2, db.PointCount);
        Expect.Ok(batch.TryCommit());
        // A committed batch throws on further writes instead of returning a failure.
        Assert.Throws<InvalidOperationException>(() => batch.TryUpsert(5, "docs", [5f, 0f]));
        batch.Dispose();

        Expect.Ok(db.TryGet(2, out var two));
        Assert.Equal([7f, 7f], two!.Dense);
        Assert.Equal([2ul, 4ul], Expect.Ids(db.TrySearchExact("docs", [0f, 0f], 5)).Order());

        // Disposing without TryCommit discards the staged upsert, so the count stays at 2.
        using (var dropped = Expect.Ok(db.TryBeginBufferedWrites()))
        {
            Expect.Ok(dropped.TryUpsert(5, "docs", [5f, 0f]));
        }

        Assert.Equal(2, db.PointCount);
    }

    [Fact]
    public void HarmlessMistakesAreReportedWithTheirErrors()
    {
        using var db = Data.InMemory();
        // Each call rejects one input: a zero dimension, a blank name, an undefined metric value,
        // a duplicate name, a 3-element vector for 2 dimensions, an unknown collection, undefined
        // payload fields, a string for an Int64 field, a redefinition with another kind, and an
        // index on an undefined field.
        Expect.Code("MVT_DIMENSION", db.TryRegisterCollection("docs", 0, AnnMetric.L2));
        Expect.Code("MVT_ARGUMENT", db.TryRegisterCollection(" ", 2, AnnMetric.L2));
        Expect.Fails(db.TryRegisterCollection("docs", 2, (AnnMetric)9));
        Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        Expect.Code("MVT_COLLECTION", db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        Expect.Code("MVT_DIMENSION", db.TryUpsert(1, "docs", [1f, 2f, 3f]));
        Expect.Code("MVT_COLLECTION", db.TryUpsert(1, "nope", [1f, 2f]));
        Expect.Code("MVT_PAYLOAD_FIELD", db.TryUpsert(1, "docs", [1f, 2f], Tag("x", 1)));
        Expect.Ok(db.TryDefinePayloadField("docs", "tag", PayloadFieldKind.Utf8String));
        Expect.Ok(db.TryDefinePayloadField("docs", "rank", PayloadFieldKind.Int64));
        Expect.Code("MVT_PAYLOAD_TYPE", db.TryUpsert(1, "docs", [1f, 2f], Data.Payload(("rank", PayloadValue.Utf8String("high")))));
        Expect.Code("MVT_PAYLOAD_TYPE", db.TryDefinePayloadField("docs", "tag", PayloadFieldKind.Int64));
        Expect.Code("MVT_PAYLOAD_FIELD", db.TryCreatePayloadIndex("docs", "missing"));
    }

    /// <summary>A caller's vectorizer: "axis N" becomes the unit vector on axis N.</summary>
    private sealed class AxisVectorizer : IVectorizerPort
    {
        /// <summary>
        /// Returns a new 16-element vector with 1 at the given axis. An axis outside 0 to 15 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public float[] Axis(int axis)
        {
            var vector = new float[16];
            vector[axis] = 1f;
            return vector;
        }

        /// <summary>
        /// Parses the word after the first space, so "axis 5" becomes Axis(5). The dimensions and
        /// metric are ignored, which only fits 16-dimension collections, and a missing or
        /// non-numeric word throws instead of returning a failure.
        /// </summary>
        public Result<float[]> TryVectorize(string content, uint dimensions, AnnMetric metric) =>
            Result.Success(Axis(int.Parse(content.Split(' ')[1])));
    }
}
