using BelvoNia.Model;
using Lorrovex.Ann;

namespace BelvoNia.Tests;

public sealed class StoreLifecycleTests
{
    [Fact]
    public void InMemoryStoreFindsTheNearestPoint()
    {
        using var db = Data.InMemory();
        Assert.Equal(0u, Expect.Ok(db.TryRegisterCollection("docs", 3, AnnMetric.L2)));
        Expect.Ok(db.TryUpsert(1, "docs", [0f, 0f, 0f]));
        Expect.Ok(db.TryUpsert(2, "docs", [5f, 5f, 5f]));

        var hits = Expect.Ok(db.TrySearchExact("docs", [4f, 5f, 5f], 1));

        Assert.Equal(2ul, Assert.Single(hits).PointId);
        Assert.Equal(-1f, hits[0].Score, 4);
    }
}
