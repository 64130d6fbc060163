/*
 * Provides shared test helpers. Expect unwraps library results into values or errors and fails the
 * test with the error's message otherwise. TempFolder gives each test its own directory, and Data
 * builds payloads, in-memory databases and reproducible vectors, with database creation routed
 * through Expect.Ok.
 */
using System.Collections.Immutable;
using BelvoNia;
using BelvoNia.Model;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Tests;

/// <summary>Unwraps results the way a caller checks them, failing the test with the error's message.</summary>
internal static class Expect
{
    public static void Ok(Result result)
    {
        Assert.False(result.IsError(out var error), error?.Message);
    }

    public static T Ok<T>(Result<T> result)
    {
        Assert.True(result.IsSuccess(out var value, out var error), error?.Message);
        // Assert.True throws on failure, so this return is reached only after a success.
        return value!;
    }

    public static IError Fails(Result result)
    {
        Assert.True(result.IsError(out var error), "expected an error");
        return error!;
    }

    public static IError Fails<T>(Result<T> result)
    {
        Assert.True(result.IsError(out var error), "expected an error");
        return error!;
    }

    public static void Code(string code, Result result) => Assert.Equal(code, Fails(result).Code);

    public static void Code<T>(string code, Result<T> result) => Assert.Equal(code, Fails(result).Code);

    public static ulong[] Ids(ImmutableArray<VectorExactHit> hits) => hits.Select(h => h.PointId).ToArray();

    /// <summary>
    /// Fails the test if the search failed, then keeps the point ids in hit order.
    /// </summary>
    public static ulong[] Ids(Result<ImmutableArray<VectorExactHit>> search) => Ids(Ok(search));
}

/// <summary>A temporary folder for stores on disk, removed after the test.</summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        // The "N" format gives 32 hex digits without hyphens, so concurrent tests never share a
        // folder.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"belvonia-tests-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // An IOException during cleanup, such as a file still held open, is swallowed so teardown
        // cannot fail a test.
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

internal static class Data
{
    /// <summary>
    /// ToDictionary throws if two fields share a name.
    /// </summary>
    public static PayloadDocument Payload(params (string Name, PayloadValue Value)[] fields) =>
        new(fields.ToDictionary(f => f.Name, f => f.Value));

    public static BelvoNiaLiveDatabase InMemory(string? name = null) => Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateInMemory(name));

    /// <summary>Random vectors from a fixed seed.</summary>
    public static float[][] Vectors(int count, int dimensions, int seed = 7)
    {
        // The same count, dimensions and seed always yield the same vectors.
        var random = new Random(seed);
        // Each component is NextDouble()*2-1, which lies in [-1, 1). For example, 0.75 becomes
        // 0.5.
        return Enumerable.Range(0, count)
            .Select(_ => Enumerable.Range(0, dimensions).Select(_ => (float)(random.NextDouble() * 2 - 1)).ToArray())
            .ToArray();
    }
}
