/*
 * Counts non-negative latency samples under a lock into thirteen upper-bound buckets plus one
 * overflow bucket. It reports p50, p95 and p99 as the upper bound of the bucket that holds each
 * rank.
 */
using System.Globalization;
using System.Threading;

namespace BelvoNia;

/// <summary>
/// Fixed-bucket latency histogram (milliseconds) for operator percentiles without retaining raw samples.
/// </summary>
public sealed class VectorLatencyHistogram
{
    private readonly double[] _boundsMs;
    private readonly long[] _counts;
    private readonly Lock _gate = new();
    private long _total;

    public VectorLatencyHistogram()
    {
        _boundsMs =
        [
            0.5,
            1,
            2,
            5,
            10,
            20,
            50,
            100,
            200,
            500,
            1000,
            2000,
            5000,
        ];
        _counts = new long[_boundsMs.Length + 1];
    }

    public void Observe(double milliseconds)
    {
        if (double.IsNaN(milliseconds) || milliseconds < 0)
        {
            return;
        }

        // A sample goes to the first bucket whose bound is at least its value; anything above 5000
        // ms lands in the overflow slot. The search runs before the lock because the bounds never
        // change.
        var slot = _boundsMs.Length;
        for (var i = 0; i < _boundsMs.Length; i++)
        {
            if (milliseconds <= _boundsMs[i])
            {
                slot = i;
                break;
            }
        }

        using var _ = _gate.EnterScope();
        _counts[slot]++;
        _total++;
    }

    public (double P50Ms, double P95Ms, double P99Ms) Quantiles()
    {
        using var _ = _gate.EnterScope();
        return (
            QuantileUnlocked(0.50),
            QuantileUnlocked(0.95),
            QuantileUnlocked(0.99));
    }

    public IReadOnlyList<(string Bound, long Count)> Buckets()
    {
        using var _ = _gate.EnterScope();
        var rows = new List<(string Bound, long Count)>(_counts.Length);
        for (var i = 0; i < _boundsMs.Length; i++)
        {
            rows.Add((_boundsMs[i].ToString(CultureInfo.InvariantCulture), _counts[i]));
        }

        // Each row is that bucket's own count, not a running total.
        rows.Add(("+Inf", _counts[^1]));
        return rows;
    }

    private double QuantileUnlocked(double q)
    {
        if (_total < 1)
        {
            return 0;
        }

        // Example: 20 samples at q 0.95 need rank 19, and the first bucket whose running count
        // reaches 19 supplies its bound. The overflow bucket reports 5000, the last finite bound.
        var need = (long)Math.Ceiling(_total * q);
        long seen = 0;
        for (var i = 0; i < _counts.Length; i++)
        {
            seen += _counts[i];
            if (seen >= need)
            {
                return i < _boundsMs.Length ? _boundsMs[i] : _boundsMs[^1];
            }
        }

        return _boundsMs[^1];
    }
}
