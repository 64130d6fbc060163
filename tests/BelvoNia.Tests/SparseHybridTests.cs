/*
 * Covers sparse term search and hybrid dense-plus-sparse search on a five-document corpus built by
 * Corpus. Each point pairs a dense vector [1, i] with term weights taken from its text and carries
 * an "en" or "fr" language payload. The tests check BM25 ranking and that text queries are
 * tokenized the same way as text upserts. They also check that a caller's scorer or reranker
 * replaces the built-in one, that fusion works by rank or by weight, and the argument errors.
 */
using System.Collections.Immutable;
using BelvoNia.Model;
using Lorrovex.Ann;
using Robotico.Result;

namespace BelvoNia.Tests;

public sealed class SparseHybridTests
{
    /// <summary>
    /// Builds a sparse query from explicit term weights and fails the test if any term or weight is
    /// invalid.
    /// </summary>
    private static SparseVector Terms(params (string Term, float Weight)[] terms) => Expect.Ok(SparseVector.TryCreate(terms));

    /// <summary>
    /// Ids 0–2 get "en" and ids 3–4 get "fr". The dense vectors [1, 0] … [1, 4] differ only in
    /// direction, which is what the Cosine metric ranks.
    /// </summary>
    private static BelvoNiaLiveDatabase Corpus(ISparseScorerPort? scorer = null)
    {
        var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateInMemory(sparseScorer: scorer));
        Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.Cosine));
        Expect.Ok(db.TryDefinePayloadField("docs", "lang", PayloadFieldKind.Utf8String));
        string[] texts =
        [
            "cat cat cat sits",
            "cat dog",
            "dog dog walks",
            "zebra cat",
            "dog runs fast",
        ];
        for (var i = 0; i < texts.Length; i++)
        {
            var lang = Data.Payload(("lang", PayloadValue.Utf8String(i < 3 ? "en" : "fr")));
            Expect.Ok(db.TryUpsert((ulong)i, "docs", [1f, i], lang, Expect.Ok(SparseVector.TryFromText(texts[i]))));
        }

        return db;
    }

    [Fact]
    public void Bm25RanksRarerAndMoreFrequentTermsHigher()
    {
        using var db = Corpus();
        // Only ids 0, 1 and 3 contain "cat", and id 0, with three occurrences, ranks first. Adding
        // "zebra", which only id 3 contains, lifts id 3 to the top.
        Assert.Equal([0ul, 1ul, 3ul], Expect.Ids(db.TrySearchSparse("docs", Terms(("cat", 1f)), 5)));
        Assert.Equal(3ul, Expect.Ids(db.TrySearchSparse("docs", Terms(("cat", 1f), ("zebra", 1f)), 5))[0]);
        var scores = Expect.Ok(db.TrySearchSparse("docs", Terms(("cat", 1f)), 5));
        Assert.True(scores[0].Score > scores[1].Score);
        var french = new PayloadEqFilter("lang", PayloadValue.Utf8String("fr"));
        // The payload filter keeps only "fr" documents, so id 3 is the only "cat" match left.
        Assert.Equal([3ul], Expect.Ids(db.TrySearchSparse("docs", Terms(("cat", 1f)), 5, french)));
    }

    [Fact]
    public async Task TextQueriesAreTokenizedLikeTextUpserts()
    {
        using var db = Corpus();
        Expect.Ok(db.TryUpsertText(10, "docs", "Penguins, PENGUINS and more penguins!"));
        // Case and punctuation are folded on both sides: three spellings of "penguins" in the
        // upsert all match the query "penguins?". A query made only of punctuation returns no hits
        // rather than an error.
        Assert.Equal([10ul], Expect.Ids(db.TrySearchSparse("docs", "penguins?", 5)));
        Assert.Equal(Expect.Ids(db.TrySearchSparse("docs", Expect.Ok(SparseVector.TryFromText("Dog!")), 5)), Expect.Ids(db.TrySearchSparse("docs", "dog", 5)));
        Assert.Equal(Expect.Ids(db.TrySearchSparse("docs", "dog", 5)), Expect.Ids(await db.TrySearchSparseAsync("docs", Terms(("dog", 1f)), 5)));
        Assert.Empty(Expect.Ok(db.TrySearchSparse("docs", "?!", 5)));
    }

    [Fact]
    public void CallersSparseScorerIsTheOneThatScores()
    {
        var scorer = new ReverseIdScorer();
        using var db = Corpus(scorer);
        var hits = Expect.Ok(db.TrySearchSparse("docs", Terms(("dog", 1f)), 2));
        // Only ids 1, 2 and 4 contain "dog". The caller's highest-id-first scorer yields [4, 2]
        // rather than [4, 3], so it receives only matching documents, and it is called exactly
        // once.
        Assert.Equal([4ul, 2ul], Expect.Ids(hits));
        Assert.Equal(1, scorer.Calls);
    }

    [Fact]
    public async Task HybridFusesLanesByRankOrWeightAndHonoursRerank()
    {
        using var db = Corpus();
        float[] dense = [1f, 4f];
        var sparse = Terms(("cat", 1f));

        // Default fusion is by rank. For query [1, 4], id 3 is second in the dense lane and third
        // in the sparse lane, giving 1/62 + 1/63 ≈ 0.03200. Id 0 is fifth dense and first sparse,
        // giving 1/65 + 1/61 ≈ 0.03178, so id 0 comes second.
        var rrf = Expect.Ok(db.TrySearchHybrid("docs", dense, sparse, 2));
        Assert.Equal([3ul, 0ul], Expect.Ids(rrf));
        Assert.Equal((1f / 62f) + (1f / 63f), rrf[0].Score, 5);
        Assert.Equal(Expect.Ids(rrf), Expect.Ids(await db.TrySearchHybridAsync("docs", dense, sparse, 2)));

        // With only the dense weight, id 4, which points exactly along the query, wins. With only
        // the sparse weight, id 0, with three "cat", wins.
        var denseOnly = new VectorHybridOptions { Fusion = VectorFusionKind.Weighted, DenseWeight = 1f, SparseWeight = 0f };
        Assert.Equal(4ul, Expect.Ids(db.TrySearchHybrid("docs", dense, sparse, 1, options: denseOnly))[0]);
        var sparseOnly = new VectorHybridOptions { Fusion = VectorFusionKind.Weighted, DenseWeight = 0f, SparseWeight = 1f };
        Assert.Equal(0ul, Expect.Ids(db.TrySearchHybrid("docs", dense, sparse, 1, options: sparseOnly))[0]);
        // With CandidateLimit 1 the winner must be id 0 or id 4, the top hit of one of the two
        // lanes.
        var narrow = new VectorHybridOptions { CandidateLimit = 1 };
        Assert.Contains(Expect.Ids(db.TrySearchHybrid("docs", dense, sparse, 1, options: narrow))[0], new[] { 0ul, 4ul });

        // The reranker receives the fused candidates, and its reversed order becomes the final
        // result.
        var rerank = new LastFirstRerank();
        Assert.Equal(Expect.Ids(rrf).Reverse(), Expect.Ids(db.TrySearchHybrid("docs", dense, sparse, 2, rerank: rerank)));
    }

    [Fact]
    public void UpsertWithoutSparseKeepsTheTermsInTheFirstCollection()
    {
        using var db = Corpus();
        // Re-upserting id 3 without sparse terms keeps its earlier "zebra cat" terms, so a search
        // for "zebra" still finds it first.
        Expect.Ok(db.TryUpsert(3, "docs", [2f, 9f], Data.Payload(("lang", PayloadValue.Utf8String("fr")))));
        Expect.Ok(db.TryGet(3, out var point));
        Assert.False(point!.Sparse.IsEmpty);
        Assert.Equal(3ul, Expect.Ids(db.TrySearchSparse("docs", "zebra", 5))[0]);
    }

    [Fact]
    public void HarmlessMistakesAreReportedWithTheirErrors()
    {
        using var db = Corpus();
        // A k of zero and a whitespace-only text query are rejected as arguments, unlike the
        // punctuation-only query above, which returns empty. Building a sparse vector refuses
        // blank terms and NaN weights.
        Expect.Code("MVT_ARGUMENT", db.TrySearchSparse("docs", Terms(("cat", 1f)), 0));
        Expect.Code("MVT_ARGUMENT", db.TrySearchSparse("docs", "   ", 3));
        Expect.Code("MVT_COLLECTION", db.TrySearchSparse("nope", "cat", 3));
        Expect.Code("MVT_ARGUMENT", db.TrySearchHybrid("docs", [1f, 0f], Terms(("cat", 1f)), 0));
        Expect.Code("MVT_ARGUMENT", SparseVector.TryCreate([(" ", 1f)]));
        Expect.Code("MVT_ARGUMENT", SparseVector.TryCreate([("cat", float.NaN)]));
    }

    /// <summary>A caller's scorer: every document that shares a term, highest id first.</summary>
    private sealed class ReverseIdScorer : ISparseScorerPort
    {
        /// <summary>
        /// Counts TryScore calls so the test can prove the database handed scoring to this scorer
        /// exactly once.
        /// </summary>
        public int Calls { get; private set; }

        public Result<ImmutableArray<VectorSparseHit>> TryScore(SparseVector query, IReadOnlyList<SparseDocument> documents, int k,
            VectorBm25Parameters? parameters = null, int? corpusDocumentCount = null, double? averageDocumentLength = null)
        {
            Calls++;
            // Ignores the query terms and uses each point id as its score, so higher ids rank
            // first.
            return Result.Success(documents.OrderByDescending(d => d.PointId).Take(k).Select(d => new VectorSparseHit(d.PointId, d.PointId)).ToImmutableArray());
        }
    }

    /// <summary>A caller's reranker that reverses the fused order.</summary>
    private sealed class LastFirstRerank : IRerankPort
    {
        public Result<ImmutableArray<VectorExactHit>> TryRerank(ReadOnlySpan<float> denseQuery, SparseVector sparseQuery,
            ImmutableArray<VectorExactHit> candidates, int k) => Result.Success(candidates.Reverse().Take(k).ToImmutableArray());
    }
}
