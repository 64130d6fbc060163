using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelvoNia;

/// <summary>
/// CPU ceiling for LINQ parallel sections. Host-configured
/// <see cref="ParallelOptions.MaxDegreeOfParallelism"/> (from <see cref="VectorNuma.Topology"/> admission)
/// still wins; this only injects a cancellation token when the caller omitted one.
/// </summary>
internal static class VectorCpu
{
    /// <summary>
    /// Processor count, never below 1.
    /// </summary>
    public static int Degree => Math.Max(1, Environment.ProcessorCount);

    /// <summary>Parallel options for policy sections when the caller supplied no options block.</summary>
    public static ParallelOptions For(CancellationToken cancellationToken = default) =>
        VectorNuma.For(cancellationToken);
}
