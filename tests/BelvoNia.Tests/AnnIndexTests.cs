/*
 * Tests the approximate-nearest-neighbour indexes of a live database by loading 16-dimensional
 * vectors, configuring HNSW, IVF (with or without product quantisation) or DiskANN, and scoring
 * each index's answers against exact search as top-10 recall. Shared fixtures build a clustered
 * vector set once, and a loader registers a "docs" collection with an Int64 "bucket" payload
 * field. Further tests relax, rebuild and schedule background rebuilds, reopen file-backed stores
 * with and without a checkpoint and compare their answers, and check that bad names and parameters
 * fail. A separate non-parallel class redirects the process console and sets an environment
 * variable to capture build progress lines.
 */
using BelvoNia.Model;
using Lorrovex.Ann;

namespace BelvoNia.Tests;

public sealed class AnnIndexTests
{
    private const int Dimensions = 16;

    /// <summary>Points around 25 centres, like embeddings of a few topics.</summary>
    private static readonly float[][] Clustered = ClusteredVectors(1000);

    /// <summary>
    /// Each point i is centre i % 25 plus 0.15 times noise vector i, so 1000 points give 40 per
    /// centre; for example point 27 is centre 2 plus 0.15 × noise[27], close to points 2, 52, 77
    /// and so on.
    /// </summary>
    private static float[][] ClusteredVectors(int count)
    {
        var centres = Data.Vectors(25, Dimensions, seed: 11);
        var noise = Data.Vectors(count, Dimensions, seed: 12);
        return noise.Select((n, i) => centres[i % centres.Length].Zip(n, (c, e) => c + (0.15f * e)).ToArray()).ToArray();
    }

    /// <summary>
    /// Point i gets id i and bucket i % 10, so each bucket holds a tenth of the points (100 of
    /// 1000). No ANN index is configured here; callers add one and own disposal of the returned
    /// database.
    /// </summary>
    private static BelvoNiaLiveDatabase Loaded(AnnMetric metric, float[][] vectors)
    {
        var db = Data.InMemory();
        Expect.Ok(db.TryRegisterCollection("docs", Dimensions, metric));
        Expect.Ok(db.TryDefinePayloadField("docs", "bucket", PayloadFieldKind.Int64));
        for (var i = 0; i < vectors.Length; i++)
        {
            Expect.Ok(db.TryUpsert((ulong)i, "docs", vectors[i], Data.Payload(("bucket", PayloadValue.Int64(i % 10)))));
        }

        return db;
    }

    /// <summary>Average share of the exact top-10 that the index also returns.</summary>
    private static double Recall(BelvoNiaLiveDatabase db, float[][] queries, PayloadFilter? filter = null)
    {
        // Counts index ids that also appear in the exact top 10. With 40 queries and 380 shared
        // ids the result is 380 / 400 = 0.95.
        var found = 0;
        foreach (var query in queries)
        {
            var exact = Expect.Ids(db.TrySearchExact("docs", query, 10, filter));
            found += Expect.Ids(db.TrySearch("docs", query, 10, filter)).Intersect(exact).Count();
        }

        return found / (10.0 * queries.Length);
    }

    /// <summary>
    /// Drawn from a seed unlike the loaded data's, so queries are generally not stored points.
    /// </summary>
    private static readonly float[][] Queries = Data.Vectors(40, Dimensions, seed: 99);

    [Fact]
    public void HnswAnswersFromTheGraphAndFollowsLaterWrites()
    {
        var vectors = Data.Vectors(1000, Dimensions);
        using var db = Loaded(AnnMetric.L2, vectors);
        // Configured after loading, so the index is built over the 1000 points already present.
        Expect.Ok(db.TryConfigureHnsw("docs"));

        Assert.True(Recall(db, Queries) >= 0.9);
        var graph = Expect.Ok(db.TryDescribeHnsw("docs"));
        // One node per stored point, and at least as many edges as nodes.
        Assert.Equal(1000, graph.NodeCount);
        Assert.True(graph.EdgeCount >= 1000);
        Assert.True(Expect.Ok(db.TryEstimateAnnMemoryBytes("docs")) > 0);

        // The query itself, stored as point 5000, lies at distance zero, so it must come first;
        // this shows writes after the build reach the index, and the delete below shows removals
        // do too.
        Expect.Ok(db.TryUpsert(5000, "docs", Queries[0]));
        Assert.Equal(5000ul, Expect.Ok(db.TrySearch("docs", Queries[0], 1))[0].PointId);
        Expect.Ok(db.TryDelete(5000));
        Assert.DoesNotContain(5000ul, Expect.Ids(db.TrySearch("docs", Queries[0], 10)));

        // Only ids ending in 3 carry bucket 3, 100 of the 1000 points, so this checks recall under
        // a narrow filter.
        var rare = new PayloadEqFilter("bucket", PayloadValue.Int64(3));
        Assert.True(Recall(db, Queries, rare) >= 0.9);
        var few = new PayloadInFilter("bucket", [PayloadValue.Int64(3)]);
        // After the payload index exists, an In filter must still keep every hit inside bucket 3.
        Expect.Ok(db.TryCreatePayloadIndex("docs", "bucket"));
        Assert.All(Expect.Ids(db.TrySearch("docs", Queries[1], 10, few)), id => Assert.Equal(3ul, id % 10));
        // Equality and the range [3, 3] select the same 100 points. Asking for 200 returns exactly
        // 100, so the filter caps the answer rather than padding it with other points; point 5000
        // was deleted and does not count.
        var one = new PayloadAndFilter([rare, new PayloadRangeFilter("bucket", PayloadValue.Int64(3), PayloadValue.Int64(3))]);
        Assert.Equal(100, Expect.Ok(db.TrySearch("docs", Queries[1], 200, one)).Length);
    }

    [Fact]
    public void HnswTakesGivenParameters()
    {
        using var db = Loaded(AnnMetric.Cosine, Clustered);
        // The positional values are passed as they stand; the test checks only that a custom
        // parameter set still reaches 0.9 recall on cosine, clustered data, queried with stored
        // points.
        var knobs = Expect.Ok(AnnHnswParameters.TryCreate(8, 64, 32, extendCandidates: true, extendPrune: true, keepPrunedConnections: true));
        Expect.Ok(db.TryConfigureHnsw("docs", knobs));
        Assert.True(Recall(db, Clustered.Take(40).ToArray()) >= 0.9);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(4, false)]
    [InlineData(4, true)]
    public void IvfWithAndWithoutPqHasGoodRecall(int subspaces, bool residual)
    {
        using var db = Loaded(AnnMetric.L2, Clustered);
        var ivf = Expect.Ok(AnnIvfParameters.TryCreate(16, 4));
        // Zero subspaces means no PQ is passed; otherwise 4 subspaces divide the 16 dimensions
        // evenly, with or without the residual flag.
        var pq = subspaces == 0 ? null : Expect.Ok(AnnPqParameters.TryCreate(subspaces, 64, residual));
        Expect.Ok(db.TryConfigureIvf("docs", ivf, pq));
        Assert.True(Recall(db, Clustered.Skip(7).Take(40).ToArray()) >= 0.9);
        Assert.True(Expect.Ok(db.TryEstimateAnnMemoryBytes("docs")) > 0);
    }

    [Fact]
    public void DiskAnnHasGoodRecall()
    {
        using var db = Loaded(AnnMetric.Cosine, Data.Vectors(1000, Dimensions));
        Expect.Ok(db.TryConfigureDiskAnn("docs"));
        Assert.True(Recall(db, Queries) >= 0.9);
    }

    [Fact]
    public void IndexCanBeRelaxedRebuiltAndRebuiltInTheBackground()
    {
        using var db = Loaded(AnnMetric.L2, Clustered);
        Expect.Ok(db.TryConfigureHnsw("docs"));
        // Once relaxed, search reports MVT_INDEX_NOT_READY until a rebuild; the synchronous
        // rebuild makes the next search answer at once.
        Expect.Ok(db.TryRelaxAnnIndex("docs"));
        Expect.Code("MVT_INDEX_NOT_READY", db.TrySearch("docs", Queries[0], 5));
        Expect.Ok(db.TryRebuildAnnIndex("docs"));
        Assert.Equal(5, Expect.Ok(db.TrySearch("docs", Queries[0], 5)).Length);

        Expect.Ok(db.TryScheduleAnnRebuild("docs"));
        // Polls every 20 ms for up to 60 s; the loop ends on Ready or at the deadline, and the
        // assert below then fails on a timeout instead of hanging.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        VectorIndexJobSnapshot job;
        while ((job = Expect.Ok(db.TryGetIndexJob("docs"))).State != VectorIndexJobState.Ready && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }

        Assert.Equal(VectorIndexJobState.Ready, job.State);
        Assert.True(Recall(db, Clustered.Take(20).ToArray()) >= 0.9);
    }

    [Theory]
    [InlineData("hnsw", true)]
    [InlineData("hnsw", false)]
    [InlineData("ivf", true)]
    [InlineData("ivf", false)]
    [InlineData("diskann", true)]
    [InlineData("diskann", false)]
    public void ReopenedIndexAnswersAsBefore(string kind, bool checkpoint)
    {
        // Six cases cover each index kind, reopened either after an explicit checkpoint or without
        // one; the first store is disposed at the end of its block before the reopen.
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        var queries = Clustered.Skip(3).Take(20).ToArray();
        string[] before;
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("docs", Dimensions, AnnMetric.L2));
            for (var i = 0; i < 400; i++)
            {
                Expect.Ok(db.TryUpsert((ulong)i, "docs", Clustered[i]));
            }

            Expect.Ok(kind switch
            {
                "hnsw" => db.TryConfigureHnsw("docs"),
                "ivf" => db.TryConfigureIvf("docs", Expect.Ok(AnnIvfParameters.TryCreate(8, 4))),
                _ => db.TryConfigureDiskAnn("docs"),
            });
            // Each query's ids are joined in rank order, so the reopened store must match order as
            // well as membership.
            before = queries.Select(q => string.Join(",", Expect.Ids(db.TrySearch("docs", q, 10)))).ToArray();
            if (checkpoint)
            {
                Expect.Ok(db.TryCheckpoint());
            }
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        Assert.Equal(before, queries.Select(q => string.Join(",", Expect.Ids(reopened.TrySearch("docs", q, 10)))));
    }

    [Fact]
    public void ReopenAfterARelaxedCheckpointFindsLaterPoints()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
        {
            Expect.Ok(db.TryRegisterCollection("docs", Dimensions, AnnMetric.L2));
            for (var i = 0; i < 200; i++)
            {
                Expect.Ok(db.TryUpsert((ulong)i, "docs", Clustered[i]));
            }

            // The index and first checkpoint cover points 0–199; the batch adds ids 200–399 after
            // it, and point 333, among them, must be found by its own vector after reopening.
            Expect.Ok(db.TryConfigureHnsw("docs"));
            Expect.Ok(db.TryCheckpoint());
            var later = Clustered.Skip(200).Take(200).Select((v, i) => new VectorBulkUpsertItem((ulong)(200 + i), v)).ToList();
            Expect.Ok(db.TryUpsertBatch("docs", later));
            Expect.Ok(db.TryCheckpoint());
        }

        using var reopened = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
        Assert.Equal(333ul, Expect.Ok(reopened.TrySearch("docs", Clustered[333], 1))[0].PointId);
    }

    [Fact]
    public void HarmlessMistakesAreReportedWithTheirErrors()
    {
        // Only 50 points are loaded and no index is configured, so relax, rebuild and describe
        // have nothing to act on and fail.
        using var db = Loaded(AnnMetric.L2, Clustered.Take(50).ToArray());
        Expect.Code("MVT_COLLECTION", db.TryConfigureHnsw("nope"));
        Expect.Fails(db.TryConfigureIvf("docs", null, Expect.Ok(AnnPqParameters.TryCreate(5, 16, false))));
        // DiskANN with PQ parameters reports MVT_NOT_IMPLEMENTED, while IVF with 5 subspaces on 16
        // dimensions fails with an error the test does not pin down.
        Expect.Code("MVT_NOT_IMPLEMENTED", db.TryConfigureDiskAnn("docs", null, Expect.Ok(AnnPqParameters.TryCreate(4, 16, false))));
        Expect.Fails(db.TryRelaxAnnIndex("docs"));
        Expect.Fails(db.TryRebuildAnnIndex("docs"));
        Expect.Code("MVT_INDEX_NOT_READY", db.TryDescribeHnsw("docs"));
        Expect.Fails(AnnHnswParameters.TryCreate(0, 10, 10, false, false, false));
        Expect.Fails(AnnIvfParameters.TryCreate(4, 0));
        Expect.Fails(AnnDiskAnnParameters.TryCreate(16, 0.5f, 32));
        Expect.Fails(AnnPqParameters.TryCreate(0, 16, false));
    }
}

/// <summary>
/// Tests in this collection run one at a time, because the class below changes the process-wide
/// console writer and environment variables.
/// </summary>
[CollectionDefinition(nameof(ProcessEnvironment), DisableParallelization = true)]
public sealed class ProcessEnvironment;

[Collection(nameof(ProcessEnvironment))]
public sealed class AnnBuildProgressTests
{
    [Fact]
    public void BuildAndRebuildOnOpenPrintProgressLinesEndingAtTheTotal()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        var output = new StringWriter();
        var console = Console.Out;
        // Set before the store is created, so both the first build and the later open see it.
        Environment.SetEnvironmentVariable("VECTOR_ANN_BUILD_PROGRESS", "1");
        Console.SetOut(output);
        string built, reopened;
        try
        {
            using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))))
            {
                Expect.Ok(db.TryRegisterCollection("docs", 4, AnnMetric.L2));
                var vectors = Data.Vectors(321, 4);
                for (var i = 0; i < vectors.Length; i++)
                {
                    Expect.Ok(db.TryUpsert((ulong)i, "docs", vectors[i]));
                }

                Expect.Ok(db.TryConfigureHnsw("docs"));
                built = output.ToString();
                // The test expects opening this relaxed, checkpointed store to print a second
                // round of progress lines.
                Expect.Ok(db.TryRelaxAnnIndex("docs"));
                Expect.Ok(db.TryCheckpoint());
            }

            // Cleared so reopened holds only the output printed while opening.
            output.GetStringBuilder().Clear();
            using var again = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path)));
            reopened = output.ToString();
            Assert.Equal(5, Expect.Ok(again.TrySearch("docs", [0f, 0f, 0f, 0f], 5)).Length);
        }
        finally
        {
            // Restored in finally, so a failing assertion does not leave the console redirected or
            // the variable set for later tests.
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("VECTOR_ANN_BUILD_PROGRESS", null);
        }

        foreach (var printed in new[] { built, reopened })
        {
            // Only prefixed lines count; the last must report 321/321, the full point count,
            // followed by a space.
            var lines = printed.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(l => l.StartsWith("VECTOR_ANN_BUILD_PROGRESS:")).ToList();
            Assert.NotEmpty(lines);
            Assert.StartsWith("VECTOR_ANN_BUILD_PROGRESS: 321/321 ", lines[^1]);
        }
    }
}
