/*
 * Each step returns a Result that is unpacked with IsSuccess or IsError. Creating and reopening
 * the store print the error and return exit code 1 through Fail. Later steps go through Check and
 * Print, which throw instead. The first handle is disposed at the end of its block, before the
 * same path is opened a second time, so the second search reads what the checkpoint left on disk.
 */
using System.Collections.Immutable;
using BelvoNia;
using BelvoNia.Model;
using Lorrovex.Ann;

// Creates a store on disk, writes a few points, searches, checkpoints, reopens and searches again.
var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), $"belvonia-quickstart-{Guid.NewGuid():N}");
Directory.CreateDirectory(folder);
var path = Path.Combine(folder, "store.mvec");

// IsSuccess yields either the database or the error. Exactly one of them is meaningful on each
// branch.
var created = BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path));
if (!created.IsSuccess(out var db, out var createError))
{
    return Fail("create", createError.Message);
}

using (db)
{
    // The collection has 3 dimensions, so every vector upserted or searched below must have
    // exactly three floats.
    if (!db.TryRegisterCollection("docs", 3, AnnMetric.Cosine).IsSuccess(out var collectionId, out var registerError))
    {
        return Fail("register", registerError.Message);
    }

    Console.WriteLine($"registered 'docs' as collection {collectionId}");
    Check(db.TryDefinePayloadField("docs", "title", PayloadFieldKind.Utf8String), "define field");
    var points = new (ulong Id, float[] Vector, string Title)[]
    {
        (1, [1f, 0f, 0f], "red"),
        (2, [0.9f, 0.1f, 0f], "crimson"),
        (3, [0f, 1f, 0f], "green"),
        (4, [0f, 0f, 1f], "blue"),
    };
    foreach (var (id, vector, title) in points)
    {
        // The payload key "title" matches the field defined above as a UTF-8 string, and the value
        // uses the same kind.
        var payload = new PayloadDocument(new Dictionary<string, PayloadValue> { ["title"] = PayloadValue.Utf8String(title) });
        Check(db.TryUpsert(id, "docs", vector, payload), $"upsert {id}");
    }

    // The query asks for the 3 best hits; it points almost along point 1 and close to point 2.
    Print("before checkpoint", db.TrySearchExact("docs", [1f, 0.05f, 0f], 3));
    Check(db.TryCheckpoint(), "checkpoint");
}

var reopened = BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path));
if (!reopened.IsSuccess(out var again, out var openError))
{
    return Fail("reopen", openError.Message);
}

using (again)
{
    Console.WriteLine($"reopened: {again.CollectionCount} collection(s), {again.PointCount} point(s)");
    Print("after reopen", again.TrySearchExact("docs", [1f, 0.05f, 0f], 3));
    // The null-forgiving operator relies on a successful TryGet having set the point.
    if (again.TryGet(2, out var point).IsSuccess() && point!.Payload.TryGet("title", out var title))
    {
        Console.WriteLine($"point 2 is '{title.AsUtf8String()}'");
    }
}

return 0;

// Throwing here ends the run with an exception instead of the exit code that Fail returns.
static void Check(Robotico.Result.Result result, string step)
{
    if (result.IsError(out var error))
    {
        throw new InvalidOperationException($"{step} failed: {error.Message}");
    }
}

static void Print(string label, Robotico.Result.Result<ImmutableArray<VectorExactHit>> search)
{
    if (!search.IsSuccess(out var hits, out var error))
    {
        throw new InvalidOperationException($"{label}: search failed: {error.Message}");
    }

    Console.WriteLine($"{label}: " + string.Join(", ", hits.Select(h => $"#{h.PointId} ({h.Score:F3})")));
}

// Writes to standard error and gives 1 as the process exit code.
static int Fail(string step, string message)
{
    Console.Error.WriteLine($"{step} failed: {message}");
    return 1;
}
