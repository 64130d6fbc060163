/*
 * Tests creating, reopening and closing stores. Covered are in-memory isolation, the primary file
 * and its ".wal" log, replay of the WAL on reopen, and checkpoints that write sidecar files and
 * empty the WAL. Further tests cover read-only opens that see only checkpointed state, use after
 * dispose, errors at open time, and a corrupted or torn last WAL frame. WriteEverything and
 * AssertEverything work as a pair. The first writes a collection, a payload index, sparse terms,
 * HNSW, a tenant and an expiry. The second checks all of it on the reopened store against results
 * captured before close.
 */
using System.Collections.Immutable;
using BelvoNia.Model;
using Lorrovex.Ann;

namespace BelvoNia.Tests;

public sealed class StoreLifecycleTests
{
    /// <summary>
    /// Sixty 8-dimensional vectors. Id i always holds Vectors[i], which reads and AssertEverything
    /// rely on.
    /// </summary>
    private static readonly float[][] Vectors = Data.Vectors(60, 8);

    [Fact]
    public void InMemoryStoreFindsTheNearestPoint()
    {
        using var db = Data.InMemory();
        // The first collection registered gets id 0.
        Assert.Equal(0u, Expect.Ok(db.TryRegisterCollection("docs", 3, AnnMetric.L2)));
        Expect.Ok(db.TryUpsert(1, "docs", [0f, 0f, 0f]));
        Expect.Ok(db.TryUpsert(2, "docs", [5f, 5f, 5f]));

        var hits = Expect.Ok(db.TrySearchExact("docs", [4f, 5f, 5f], 1));

        Assert.Equal(2ul, Assert.Single(hits).PointId);
        // The query [4, 5, 5] lies at distance 1 from [5, 5, 5], and the expected score is −1, so
        // under L2 a higher score means nearer.
        Assert.Equal(-1f, hits[0].Score, 4);
    }

    [Fact]
    public void CreatedStoreHasPrimaryAndEmptyWalAndTakesWrites()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path)));

        Assert.True(File.Exists(path));
        // Creating the store writes the primary file plus an empty WAL at path + ".wal". The first
        // write makes the WAL grow.
        Assert.Equal(0, new FileInfo(path + ".wal").Length);
        Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        Expect.Ok(db.TryUpsert(1, "docs", [1f, 2f]));
        Assert.True(new FileInfo(path + ".wal").Length > 0);
    }

    [Fact]
    public void InMemoryStoresUnderOneNameShareNothing()
    {
        // Two in-memory stores made under the same name share no collections. Registering "docs"
        // in one leaves the other empty and still able to register "docs".
        using var first = Data.InMemory("same");
        using var second = Data.InMemory("same");
        Expect.Ok(first.TryRegisterCollection("docs", 2, AnnMetric.L2));

        Assert.Equal(1, first.CollectionCount);
        Assert.Equal(0, second.CollectionCount);
        Expect.Ok(second.TryRegisterCollection("docs", 2, AnnMetric.L2));
    }

    [Fact]
    public void ReopenReplaysEveryChangeFromTheWal()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        ImmutableArray<VectorExactHit> before;
        // No checkpoint is taken, so the reopened store can learn these changes only by replaying
        // the WAL.
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            WriteEverything(db);
            before = Expect.Ok(db.TrySearch("docs", Vectors[3], 5));
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        AssertEverything(reopened, before);
    }

    [Fact]
    public void CheckpointWritesSidecarsEmptiesTheWalAndReopensTheSame()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        ImmutableArray<VectorExactHit> before;
        AnnHnswGraphStats graph;
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            WriteEverything(db);
            before = Expect.Ok(db.TrySearch("docs", Vectors[3], 5));
            graph = Expect.Ok(db.TryDescribeHnsw("docs"));
            // After a checkpoint and commit, the WAL is empty. Collection 0 has its own files for
            // embeddings, the HNSW graph and the "tag" payload index.
            Expect.Ok(db.TryCheckpoint());
            Expect.Ok(db.TryCommit());
        }

        Assert.Equal(0, new FileInfo(path + ".wal").Length);
        Assert.True(File.Exists(VectorPaths.EmbeddingSlab(path, 0)));
        Assert.True(File.Exists(VectorPaths.HnswGraph(path, 0)));
        Assert.True(File.Exists(VectorPaths.PayloadIndex(path, 0, "tag")));

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        AssertEverything(reopened, before);
        // The graph after reopen must match the node count, edge count and entry point captured
        // before close.
        var imported = Expect.Ok(reopened.TryDescribeHnsw("docs"));
        Assert.Equal(graph.NodeCount, imported.NodeCount);
        Assert.Equal(graph.EdgeCount, imported.EdgeCount);
        Assert.Equal(graph.EntryPointId, imported.EntryPointId);
    }

    [Fact]
    public void WritesAfterReopeningACheckpointKeepEveryVector()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("docs", 8, AnnMetric.L2));
            for (var i = 0; i < 10; i++)
            {
                Expect.Ok(db.TryUpsert((ulong)i, "docs", Vectors[i]));
            }

            Expect.Ok(db.TryCheckpoint());
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        // Changes made after reopening a checkpoint sit on top of it: delete 4, add 20 and 21.
        // Every other vector must read back unchanged, and 4 must be gone.
        Expect.Ok(reopened.TryDelete(4));
        Expect.Ok(reopened.TryUpsert(20, "docs", Vectors[20]));
        Expect.Ok(reopened.TryUpsert(21, "docs", Vectors[21]));

        foreach (var id in new ulong[] { 0, 5, 9, 20, 21 })
        {
            Expect.Ok(reopened.TryGet(id, out var point));
            Assert.Equal(Vectors[id], point!.Dense);
        }

        Expect.Code("MVT_NOT_FOUND", reopened.TryGet(4, out _));
    }

    [Fact]
    public void ReadOnlyOpenShowsTheCheckpointedStateOnly()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        // One minute in the past, so point 3 is already expired when its expiry is set.
        var pastMs = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds();
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
            Expect.Ok(db.TryDefinePayloadField("docs", "tag", PayloadFieldKind.Utf8String));
            Expect.Ok(db.TryUpsert(1, "docs", [0f, 0f], Data.Payload(("tag", PayloadValue.Utf8String("a")))));
            Expect.Ok(db.TryUpsert(2, "docs", [1f, 0f], Data.Payload(("tag", PayloadValue.Utf8String("b")))));
            Expect.Ok(db.TryUpsert(3, "docs", [0.1f, 0f], Data.Payload(("tag", PayloadValue.Utf8String("b")))));
            Expect.Ok(db.TrySetPointExpiry(3, pastMs));
            Expect.Ok(db.TryCheckpoint());
            // Point 4 is written after the checkpoint, so a read-only open, which shows only
            // checkpointed state, must not see it.
            Expect.Ok(db.TryUpsert(4, "docs", [0f, 0.1f]));
        }

        using var ro = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenReadOnly(new BelvoNiaOpenLiveOptions(path)));
        Assert.Equal("MISHVECT1", ro.Header.Magic);
        Assert.Equal(1, ro.CollectionCount);
        // The read-only view counts and lists three points, including the expired point 3. Exact
        // search hides point 3, even though at [0.1, 0] it would rank second.
        Assert.Equal(3, ro.PointCount);
        Assert.Equal("docs", Assert.Single(ro.Collections).Name);
        Assert.Equal([1ul, 2ul, 3ul], ro.ListPoints().Select(p => p.PointId).Order());
        Assert.Equal([1f, 0f], ro.Points.Single(p => p.PointId == 2).Dense);
        Assert.Equal(AnnMetric.L2, Assert.Single(Expect.Ok(ro.TryListCollections())).Metric);

        Assert.Equal([1ul, 2ul], Expect.Ids(ro.TrySearchExact("docs", [0f, 0f], 5)));
        var onlyB = new PayloadEqFilter("tag", PayloadValue.Utf8String("b"));
        Assert.Equal([2ul], Expect.Ids(ro.TrySearchExact("docs", [0f, 0f], 5, onlyB)));
        // Batch search returns one hit list per query, in query order: [0, 0] finds 1 and [1, 0]
        // finds 2.
        var batch = Expect.Ok(ro.TrySearchExactBatch("docs", [[0f, 0f], [1f, 0f]], 1));
        Assert.Equal([1ul, 2ul], batch.Select(h => h[0].PointId));

        // A read-only store gives the same argument and collection errors as a live one.
        Expect.Code("MVT_ARGUMENT", ro.TrySearchExact("docs", [0f, 0f], 0));
        Expect.Code("MVT_COLLECTION", ro.TrySearchExact("nope", [0f, 0f], 1));
    }

    [Fact]
    public void ReadOnlyOpenSkipsDroppedCollections()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
            Expect.Ok(db.TryUpsert(1, "docs", [0f, 0f]));
            // "docs" is dropped and registered again. The read-only view must show only id 2 from
            // the new collection, not id 1 from the dropped one, and "gone" must be unknown.
            Expect.Ok(db.TryDropCollection("docs"));
            Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
            Expect.Ok(db.TryUpsert(2, "docs", [0f, 0f]));
            Expect.Ok(db.TryRegisterCollection("gone", 2, AnnMetric.L2));
            Expect.Ok(db.TryDropCollection("gone"));
            Expect.Ok(db.TryCheckpoint());
        }

        using var ro = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenReadOnly(new BelvoNiaOpenLiveOptions(path)));
        Assert.Equal([2ul], Expect.Ok(ro.TrySearchExactBatch("docs", [[0f, 0f]], 5)).Single().Select(h => h.PointId));
        Expect.Code("MVT_COLLECTION", ro.TrySearchExact("gone", [0f, 0f], 1));
    }

    [Fact]
    public async Task CallsAfterDisposeThrow()
    {
        var db = Data.InMemory();
        db.Dispose();
        // After Dispose or DisposeAsync, Try methods throw ObjectDisposedException instead of
        // returning a failed result.
        Assert.Throws<ObjectDisposedException>(() => db.TryRegisterCollection("docs", 2, AnnMetric.L2));

        var other = Data.InMemory();
        await other.DisposeAsync();
        Assert.Throws<ObjectDisposedException>(() => other.TryListCollections());
    }

    [Fact]
    public void HarmlessMistakesAreReportedWithTheirErrors()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))).Dispose();

        // Creating over an existing file gives MVT_FILE_EXISTS, a blank path gives MVT_PATH, and
        // opening a missing file gives MVT_NOT_FOUND. A plain-text file is rejected with
        // MVT_FORMAT by both live and read-only opens.
        Expect.Code("MVT_FILE_EXISTS", BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path)));
        Expect.Code("MVT_PATH", BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions("  ")));
        Expect.Code("MVT_NOT_FOUND", BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(folder.File("missing.mvec"))));

        var junk = folder.File("junk.mvec");
        File.WriteAllBytes(junk, "not a vector store at all"u8.ToArray());
        Expect.Code("MVT_FORMAT", BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(junk)));
        Expect.Code("MVT_FORMAT", BelvoNiaLiveDatabaseFactory.TryOpenReadOnly(new BelvoNiaOpenLiveOptions(junk)));
    }

    [Fact]
    public void WalFrameWithBadChecksumFailsTheOpenAndIsCounted()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        }

        var wal = File.ReadAllBytes(path + ".wal");
        // Flipping every bit of the WAL's last byte breaks the final frame's checksum. The open
        // fails with MVT_WAL_FRAME, and the open-failure counter goes to exactly 1.
        wal[^1] ^= 0xFF;
        File.WriteAllBytes(path + ".wal", wal);
        var metrics = new InMemoryVectorMetricsPort();

        Expect.Code("MVT_WAL_FRAME", BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path) { Metrics = metrics }));
        Assert.Equal(1, metrics.GetCounter("belvonia_open_failures_total"));
    }

    [Fact]
    public void WritesAfterOpeningPastATornLastFrameSurviveTheNextOpen()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("a", 2, AnnMetric.L2));
            Expect.Ok(db.TryUpsert(1, "a", [1f, 0f]));
            Expect.Ok(db.TryUpsert(2, "a", [2f, 0f]));
            Expect.Ok(db.TryCheckpoint());
            Expect.Ok(db.TryUpsert(3, "a", [3f, 0f]));
            Expect.Ok(db.TryUpsert(4, "a", [4f, 0f]));
        }

        var wal = File.ReadAllBytes(path + ".wal");
        // Trimming the tail removes part of the last frame, point 4's upsert. The next open drops
        // that torn frame instead of failing, and keeps 1–3.
        File.WriteAllBytes(path + ".wal", wal[..(wal.Length - 21)]);
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path))))
        {
            Assert.Equal([1UL, 2UL, 3UL], Expect.Ids(db.TrySearchExact("a", [0f, 0f], 10)));
            // Point 5, written after that tolerant open, must survive the following open alongside
            // 1–3, so appends after a torn frame stay readable.
            Expect.Ok(db.TryUpsert(5, "a", [5f, 0f]));
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        Assert.Equal([1UL, 2UL, 3UL, 5UL], Expect.Ids(reopened.TrySearchExact("a", [0f, 0f], 10)));
    }

    /// <summary>Registers, defines and indexes a field, upserts with payloads and sparse terms, configures HNSW, a tenant and an expiry.</summary>
    private static void WriteEverything(BelvoNiaLiveDatabase db)
    {
        Expect.Ok(db.TryRegisterCollection("docs", 8, AnnMetric.InnerProduct));
        Expect.Ok(db.TryDefinePayloadField("docs", "tag", PayloadFieldKind.Utf8String));
        Expect.Ok(db.TryCreatePayloadIndex("docs", "tag"));
        for (var i = 0; i < Vectors.Length; i++)
        {
            // Even ids get "even river" and odd ids get "odd mountain". Ids divisible by 3 get the
            // tag "three", which is 20 of the 60.
            var sparse = Expect.Ok(SparseVector.TryFromText(i % 2 == 0 ? "even river" : "odd mountain"));
            var tag = Data.Payload(("tag", PayloadValue.Utf8String(i % 3 == 0 ? "three" : "other")));
            Expect.Ok(db.TryUpsert((ulong)i, "docs", Vectors[i], tag, sparse));
        }

        Expect.Ok(db.TryConfigureHnsw("docs"));
        Expect.Ok(db.TryRegisterTenant("acme"));
        Expect.Ok(db.TryBindCollectionTenant("docs", "acme"));
        // Point 7 gets an expiry a minute in the past, so it must be hidden from searches but
        // still counted.
        Expect.Ok(db.TrySetPointExpiry(7, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds()));
    }

    /// <summary>
    /// Checks the state built by WriteEverything. All 60 points count, including the expired 7, and
    /// the approximate top 5 is unchanged. Point 7 is hidden even from a search for its own vector.
    /// There are 20 "three" tags and 30 "river" hits, all with even ids, 60 points are charged to
    /// "acme", and vector 5 is intact.
    /// </summary>
    private static void AssertEverything(BelvoNiaLiveDatabase db, ImmutableArray<VectorExactHit> before)
    {
        Assert.Equal(Vectors.Length, db.PointCount);
        Assert.Equal(AnnMetric.InnerProduct, Assert.Single(Expect.Ok(db.TryListCollections())).Metric);
        Assert.Equal(Expect.Ids(before), Expect.Ids(db.TrySearch("docs", Vectors[3], 5)));
        Assert.DoesNotContain(7ul, Expect.Ids(db.TrySearchExact("docs", Vectors[7], 60)));
        var three = new PayloadEqFilter("tag", PayloadValue.Utf8String("three"));
        Assert.Equal(20, Expect.Ok(db.TrySearchExact("docs", Vectors[0], 60, three)).Length);
        Assert.All(Expect.Ids(db.TrySearchSparse("docs", "river", 60)), id => Assert.Equal(0ul, id % 2));
        Assert.Equal(30, Expect.Ok(db.TrySearchSparse("docs", "river", 60)).Length);
        Assert.Equal(60, Expect.Ok(db.TryGetTenantUsage("acme")).PointCount);
        Expect.Ok(db.TryGet(5, out var point));
        Assert.Equal(Vectors[5], point!.Dense);
    }
}
