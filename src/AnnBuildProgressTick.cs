namespace BelvoNia;

/// <summary>
/// Throttle helper for the optional ANN-build progress callback. Emitting after
/// every vector floods build logs, so the cadence is bucketed: emit once at least
/// <see cref="DefaultMinCount"/> vectors were inserted since the last emission OR
/// once <see cref="DefaultMinInterval"/> of wall-clock time has elapsed, plus the
/// first and the final vector.
/// </summary>
internal static class AnnBuildProgressTick
{
    /// <summary>Default minimum number of vectors between callback emissions.</summary>
    public const int DefaultMinCount = 10_000;

    /// <summary>Default minimum wall-clock interval between callback emissions.</summary>
    public static readonly TimeSpan DefaultMinInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Decide whether a given progress tick should fire its caller's callback.
    /// Always fires at <c>done == total</c> (terminal call), at <c>done == 0</c>
    /// (lower-bound call), and whenever <paramref name="done"/> advances by at
    /// least <paramref name="minCount"/> past <paramref name="lastPrinted"/>,
    /// or whenever <paramref name="sinceLastWrite"/> reaches
    /// <paramref name="minInterval"/>.
    /// </summary>
    public static bool ShouldWrite(long done, long total, long lastPrinted, TimeSpan sinceLastWrite, int minCount = DefaultMinCount, TimeSpan? minInterval = null)
    {
        // The first and final ticks always fire, so a caller sees both the start and the end
        // whatever the cadence settings; with total 0 both checks hold on the single call.
        if (done == 0 || done == total)
        {
            return true;
        }
        // Count threshold comes first; with minCount 10,000 and lastPrinted 20,000, done 30,000
        // fires even if the interval has not elapsed.
        if (done - lastPrinted >= minCount)
        {
            return true;
        }
        // A null interval means the default, so callers only pass one to override it.
        TimeSpan interval = minInterval ?? DefaultMinInterval;
        return sinceLastWrite >= interval;
    }
}
