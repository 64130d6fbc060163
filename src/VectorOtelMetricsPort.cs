/*
 * Maps counter, histogram and gauge calls onto instruments of one Meter, creating each instrument
 * the first time its name is used. Counters and histograms are cached by name and take their tags
 * on each call. Gauges instead keep the latest value for each name-and-tags key, and an observable
 * callback reads that value whenever the meter is collected.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Text;

namespace BelvoNia;

/// <summary>OpenTelemetry <see cref="Meter"/> instruments backed by <see cref="IVectorMetricsPort"/>.</summary>
public sealed class VectorOtelMetricsPort : IVectorMetricsPort
{
    private readonly Meter _meter;
    private readonly ConcurrentDictionary<string, Counter<long>> _counters = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Histogram<double>> _histograms = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the keys whose observable gauge is already registered. The byte value is never read,
    /// so this acts as a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _gauges = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the latest value for each gauge key. Every Set overwrites it, so a collection reports
    /// only the last value written before it.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> _gaugeValues = new(StringComparer.Ordinal);

    /// <summary>Creates a named meter (default <c>BelvoNia</c>).</summary>
    public VectorOtelMetricsPort(string meterName = "BelvoNia")
    {
        _meter = new Meter(meterName);
    }

    /// <inheritdoc />
    public void Inc(string name, long delta = 1, params (string Key, string Value)[] tags)
    {
        // Under contention GetOrAdd may run the factory more than once, but only one counter is
        // kept for each name.
        var counter = _counters.GetOrAdd(name, n => _meter.CreateCounter<long>(n));
        var tagList = ToTags(tags);
        counter.Add(delta, tagList);
    }

    /// <inheritdoc />
    public void Observe(string name, double value, params (string Key, string Value)[] tags)
    {
        var histogram = _histograms.GetOrAdd(name, n => _meter.CreateHistogram<double>(n));
        var tagList = ToTags(tags);
        histogram.Record(value, tagList);
    }

    /// <inheritdoc />
    public void Set(string name, double value, params (string Key, string Value)[] tags)
    {
        var key = GaugeKey(name, tags);
        // The value is stored before the registration check, so a gauge that was just registered
        // finds its value on its first callback.
        _gaugeValues[key] = value;
        // TryAdd succeeds for only one caller per key, so each name-and-tags combination registers
        // a single callback. Later calls only update the stored value.
        if (_gauges.TryAdd(key, 0))
        {
            var captured = key;
            var tagList = ToTags(tags);
            // The gauge is created under the plain name, and the combined key only picks its value,
            // so the callback reports the tags as the measurement's dimensions.
            _meter.CreateObservableGauge(name, () =>
                new Measurement<double>(_gaugeValues.GetValueOrDefault(captured), tagList));
        }
    }

    private static string GaugeKey(string name, (string Key, string Value)[] tags)
    {
        if (tags.Length == 0)
            return name;

        var sb = new StringBuilder(name);
        foreach (var (key, val) in tags)
            sb.Append('\u001f').Append(key).Append('=').Append(val);
        return sb.ToString();
    }

    private static TagList ToTags((string Key, string Value)[] tags)
    {
        var list = new TagList();
        foreach (var (key, val) in tags)
            list.Add(key, val);
        return list;
    }
}
