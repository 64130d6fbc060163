using System.Linq;
using System.Threading;

namespace BelvoNia;

/// <summary>Thread-safe in-memory counters and simple histogram summaries for tests.</summary>
public sealed class InMemoryVectorMetricsPort : IVectorMetricsPort
{
    private readonly Dictionary<string, long> _counters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _gauges = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();
    private readonly Dictionary<string, VectorLatencyHistogram> _histograms = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public void Inc(string name, long delta = 1, params (string Key, string Value)[] tags)
    {
        // Formatting happens outside the lock; it touches only the arguments.
        string key = Format(name, tags);
        using (_gate.EnterScope())
        {
            // A missing key starts at 0, so the first Inc stores delta itself.
            _counters[key] = _counters.GetValueOrDefault(key) + delta;
        }
    }

    /// <inheritdoc />
    public void Observe(string name, double value, params (string Key, string Value)[] tags)
    {
        string key = Format(name, tags);
        using (_gate.EnterScope())
        {
            if (!_histograms.TryGetValue(key, out VectorLatencyHistogram? h))
            {
                h = new VectorLatencyHistogram();
                _histograms[key] = h;
            }

            h.Observe(value);
            // Observe also records the latest value as a gauge, which is why histogram keys appear
            // among the gauges in the text export.
            _gauges[key] = value;
        }
    }

    /// <inheritdoc />
    public void Set(string name, double value, params (string Key, string Value)[] tags)
    {
        string key = Format(name, tags);
        using (_gate.EnterScope())
        {
            _gauges[key] = value;
        }
    }

    /// <summary>Reads a counter by base name (no tag suffix) for assertions.</summary>
    public long GetCounter(string name)
    {
        using (_gate.EnterScope())
        {
            // Lookup uses the exact stored key, so a counter written with tags is only found by
            // its formatted key, not by its bare name.
            return _counters.GetValueOrDefault(name);
        }
    }

    /// <summary>Copies current counters keyed by formatted metric identifier.</summary>
    public IReadOnlyDictionary<string, long> SnapshotCounters()
    {
        using (_gate.EnterScope())
        {
            return new Dictionary<string, long>(_counters, StringComparer.Ordinal);
        }
    }

    /// <summary>Rough p50/p95/p99 from bucket counters (milliseconds label convention is caller-defined).</summary>
    public (double P50, double P95, double P99) Quantiles(string name)
    {
        using (_gate.EnterScope())
        {
            // Unknown names return zeros instead of throwing, so a zero result cannot be told
            // apart from an empty metric.
            if (_histograms.TryGetValue(name, out VectorLatencyHistogram? h))
            {
                return h.Quantiles();
            }

            return (0, 0, 0);
        }
    }

    /// <summary>
    /// Renders the current in-memory metric set as Prometheus-style text exposition.
    /// Counters and gauges are exported with sanitized names; gauges carry the
    /// last-observed value. Histograms expand into
    /// <c>_bucket{le="..."}</c> and <c>_p50</c>/<c>_p95</c>/<c>_p99</c> lines.
    /// </summary>
    public string ToPrometheusText()
    {
        using (_gate.EnterScope())
        {
            // Capacity is only a sizing hint; each histogram reserves room for eight lines
            // whatever its bucket count.
            var lines = new List<string>(_counters.Count + _gauges.Count + (_histograms.Count * 8));
            // Ordinal ordering keeps the output identical across runs for the same data.
            foreach ((string name, long value) in _counters.OrderBy(static kv => kv.Key, StringComparer.Ordinal))
            {
                lines.Add($"{Sanitize(name)} {value}");
            }

            foreach ((string name, double value) in _gauges.OrderBy(static kv => kv.Key, StringComparer.Ordinal))
            {
                // Invariant culture keeps the decimal point a dot regardless of the host locale.
                lines.Add($"{Sanitize(name)} {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            }

            foreach ((string name, VectorLatencyHistogram h) in _histograms.OrderBy(static kv => kv.Key, StringComparer.Ordinal))
            {
                string safe = Sanitize(name);
                foreach ((string le, long cnt) in h.Buckets())
                {
                    lines.Add($"{safe}_bucket{{le=\"{le}\"}} {cnt}");
                }

                (double p50, double p95, double p99) = h.Quantiles();
                lines.Add($"{safe}_p50 {p50.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                lines.Add($"{safe}_p95 {p95.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                lines.Add($"{safe}_p99 {p99.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            }

            return string.Join('\n', lines);
        }
    }

    private static string Format(string name, (string Key, string Value)[] tags)
    {
        if (tags.Length == 0)
        {
            return name;
        }

        // Tags are joined in the order given, so the same tags passed in a different order produce
        // separate keys. Example: ("a","1"),("b","2") gives name{a=1,b=2}.
        string tagSuffix = string.Join(',', tags.Select(static t => t.Key + "=" + t.Value));
        return name + "{" + tagSuffix + "}";
    }

    /// <summary>
    /// Collapse the canonical metric key format (<c>name{tag=val,tag=val}</c>)
    /// into a Prometheus-safe identifier by replacing the tag braces with
    /// underscores. Keeps names deterministic across runs.
    /// </summary>
    private static string Sanitize(string key) =>
        key.Replace('{', '_')
            .Replace('}', '_')
            .Replace(',', '_')
            .Replace('=', '_');
}
