/*
 * Tests backup and restore of a live database. A source store with two collections, an Int64
 * payload field and a tenant bound to the second collection is backed up in full, by collection or
 * by tenant, then restored into a new file and compared by exact-search hits, point counts,
 * payloads and tenant usage. Other tests check that versioned backups land in separate folders and
 * pass through a caller's ship port, that timed snapshot shipping sends a bundle, and that bad
 * paths, names and an empty folder fail. A recording ship port collects the folders it is handed,
 * or returns an error when told to.
 */
using BelvoNia.Model;
using Lorrovex.Ann;
using Robotico.Result;

namespace BelvoNia.Tests;

public sealed class BackupRestoreTests
{
    /// <summary>
    /// The same 40 vectors feed both collections and the queries in Hits.
    /// </summary>
    private static readonly float[][] Vectors = Data.Vectors(40, 4);

    /// <summary>Two collections, a tenant owning one, half the points checkpointed and half only in the WAL.</summary>
    private static BelvoNiaLiveDatabase Source(string path)
    {
        var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path)));
        Expect.Ok(db.TryRegisterCollection("a", 4, AnnMetric.L2));
        Expect.Ok(db.TryRegisterCollection("b", 4, AnnMetric.Cosine));
        Expect.Ok(db.TryDefinePayloadField("a", "n", PayloadFieldKind.Int64));
        Expect.Ok(db.TryRegisterTenant("t"));
        Expect.Ok(db.TryBindCollectionTenant("b", "t"));
        for (var i = 0; i < Vectors.Length; i++)
        {
            Expect.Ok(db.TryUpsert((ulong)i, "a", Vectors[i], Data.Payload(("n", PayloadValue.Int64(i)))));
            Expect.Ok(db.TryUpsert((ulong)(100 + i), "b", Vectors[i]));
            if (i == Vectors.Length / 2)
            {
                Expect.Ok(db.TryCheckpoint());
            }
        }

        return db;
    }

    /// <summary>
    /// For each of the first 10 vectors, the top 3 exact ids in rank order, so equal strings mean
    /// identical ranked answers.
    /// </summary>
    private static string Hits(BelvoNiaLiveDatabase db, string collection) =>
        string.Join(";", Vectors.Take(10).Select(q => string.Join(",", Expect.Ids(db.TrySearchExact(collection, q, 3)))));

    private static BelvoNiaLiveDatabase Restore(string root, string destination) =>
        Expect.Ok(BelvoNiaLiveDatabaseFactory.TryRestoreLive(new BelvoNiaRestoreLiveOptions(root, destination)));

    [Fact]
    public void FullBackupRestoresEveryPointVectorAndPayload()
    {
        using var folder = new TempFolder();
        using var db = Source(folder.File("store.mvec"));
        var manifest = Expect.Ok(db.TryBackup(new VectorBackupOptions(folder.File("backup"))));
        // Two collections and 40 + 40 points; reading the manifest back from the folder must give
        // the same counts.
        Assert.Equal((2ul, 80ul), (manifest.CollectionCount, manifest.PointCount));
        var read = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryReadBackupManifest(folder.File("backup")));
        Assert.Equal((2ul, 80ul), (read.CollectionCount, read.PointCount));

        using var restored = Restore(folder.File("backup"), folder.File("restored.mvec"));
        Assert.Equal(80, restored.PointCount);
        Assert.Equal(Hits(db, "a"), Hits(restored, "a"));
        Assert.Equal(Hits(db, "b"), Hits(restored, "b"));
        Expect.Ok(restored.TryGet(5, "a", out var five));
        // The vector must come back exactly, with its payload value, and tenant "t" must own all
        // 40 points of "b".
        Assert.Equal(Vectors[5], five!.Dense);
        Assert.True(five.Payload.TryGet("n", out var n));
        Assert.Equal(5, n.AsInt64());
        Assert.Equal(40, Expect.Ok(restored.TryGetTenantUsage("t")).PointCount);
    }

    [Fact]
    public void ScopedBackupsRestoreOnlyTheirScopeWithVectors()
    {
        using var folder = new TempFolder();
        using var db = Source(folder.File("store.mvec"));
        Expect.Ok(db.TryBackup(new VectorBackupOptions(folder.File("only-a")) { CollectionName = "a" }));
        Expect.Ok(db.TryBackup(new VectorBackupOptions(folder.File("only-t")) { TenantName = "t" }));

        using var a = Restore(folder.File("only-a"), folder.File("a.mvec"));
        Assert.Equal(40, a.PointCount);
        Assert.Equal(Hits(db, "a"), Hits(a, "a"));
        // The restored store has no "b" points, and searching it yields an empty success rather
        // than an error.
        Assert.Empty(Expect.Ok(a.TrySearchExact("b", Vectors[0], 3)));

        using var t = Restore(folder.File("only-t"), folder.File("t.mvec"));
        Assert.Equal(40, t.PointCount);
        Assert.Equal(Hits(db, "b"), Hits(t, "b"));
        Expect.Ok(t.TryGet(107, out var seven));
        // "b" uses the cosine metric, and the test expects point 107's restored vector to have
        // unit length to three decimals.
        Assert.Equal(1f, seven!.Dense.Sum(x => x * x), 3);
    }

    [Fact]
    public void VersionedBackupsGoToNewFoldersAndAreShipped()
    {
        using var folder = new TempFolder();
        using var db = Source(folder.File("store.mvec"));
        var ship = new RecordingShip();
        var options = new VectorBackupOptions(folder.File("versions")) { Versioned = true, Ship = ship };
        // The same options run twice; with Versioned each run gets its own subfolder, and both
        // folders must reach the ship port. Both lists are sorted because the order of versions is
        // not fixed.
        Expect.Ok(db.TryBackup(options));
        Expect.Ok(db.TryBackup(options));

        var versions = Directory.GetDirectories(folder.File("versions"));
        Assert.Equal(2, versions.Length);
        Assert.Equal(versions.Order(), ship.Shipped.Order());
        Assert.All(versions, v => Assert.True(File.Exists(Path.Combine(v, "backup.manifest"))));
        Assert.NotNull(Expect.Ok(db.TryGetHealth()).LastBackupUnixMilliseconds);

        var failing = new RecordingShip { Fail = true };
        // A refusing ship makes the backup report MVT_BACKUP, yet the bundle is still written
        // locally.
        Expect.Code("MVT_BACKUP", db.TryBackup(new VectorBackupOptions(folder.File("unshipped")) { Ship = failing }));
        Assert.True(File.Exists(folder.File("unshipped/backup.manifest")));
    }

    [Fact]
    public void StoreShipsBundlesByItselfAndBacksUpWhileDraining()
    {
        using var folder = new TempFolder();
        var ship = new RecordingShip();
        var options = new BelvoNiaCreateLiveOptions(folder.File("store.mvec"))
        {
            SnapshotShip = ship,
            SnapshotShipInterval = TimeSpan.FromMilliseconds(50),
            SnapshotShipRoot = folder.File("shipped"),
        };
        using var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(options));
        Expect.Ok(db.TryRegisterCollection("a", 2, AnnMetric.L2));
        // Waits up to 20 s for the first timed shipment.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (ship.Shipped.Count == 0 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }

        // Take(1) keeps later shipments from breaking the single-item assert.
        var shipped = Assert.Single(ship.Shipped.Take(1));
        Assert.StartsWith(folder.File("shipped"), shipped);
        Assert.True(File.Exists(Path.Combine(shipped, "backup.manifest")));

        // A backup must still succeed after the store is drained.
        Expect.Ok(db.TryDrain());
        Expect.Ok(db.TryBackup(new VectorBackupOptions(folder.File("drained"))));
    }

    [Fact]
    public void HarmlessMistakesAreReportedWithTheirErrors()
    {
        using var folder = new TempFolder();
        using var db = Source(folder.File("store.mvec"));
        // A blank path, an unknown tenant and an unknown collection each fail with their own code.
        Expect.Code("MVT_PATH", db.TryBackup(new VectorBackupOptions(" ")));
        Expect.Code("MVT_TENANT", db.TryBackup(new VectorBackupOptions(folder.File("x")) { TenantName = "nobody" }));
        Expect.Code("MVT_COLLECTION", db.TryBackup(new VectorBackupOptions(folder.File("y")) { CollectionName = "nope" }));
        Directory.CreateDirectory(folder.File("empty"));
        // A folder without a manifest can be neither read nor restored, while a valid backup
        // restored to a blank destination fails with MVT_PATH.
        Expect.Fails(BelvoNiaLiveDatabaseFactory.TryReadBackupManifest(folder.File("empty")));
        Expect.Fails(BelvoNiaLiveDatabaseFactory.TryRestoreLive(new BelvoNiaRestoreLiveOptions(folder.File("empty"), folder.File("r.mvec"))));
        Expect.Ok(db.TryBackup(new VectorBackupOptions(folder.File("ok"))));
        Expect.Code("MVT_PATH", BelvoNiaLiveDatabaseFactory.TryRestoreLive(new BelvoNiaRestoreLiveOptions(folder.File("ok"), " ")));
    }

    /// <summary>A caller's ship port that records the folders it was handed, or refuses them.</summary>
    private sealed class RecordingShip : IVectorSnapshotShipPort
    {
        public List<string> Shipped { get; } = [];

        public bool Fail { get; init; }

        public Result TryShip(string backupRootPath, string? correlationId = null)
        {
            // A refusal returns before anything is recorded, so Shipped lists only accepted
            // folders.
            if (Fail)
            {
                return Result.Error(new ShipError());
            }

            // The lock keeps concurrent calls from corrupting the list.
            lock (Shipped)
            {
                Shipped.Add(backupRootPath);
            }

            return Result.Success();
        }
    }

    /// <summary>
    /// Its code matches the one the failing-ship test expects back from the backup.
    /// </summary>
    private sealed class ShipError : Robotico.Result.Errors.IError
    {
        public string Code => "MVT_BACKUP";

        public string Message => "remote refused the bundle";
    }
}
