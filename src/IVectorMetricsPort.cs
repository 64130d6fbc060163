namespace BelvoNia;

/// <summary>
/// Optional consumer-provided metrics sink. A plugged implementation receives counters,
/// numeric observations and gauges.
/// </summary>
public interface IVectorMetricsPort
{
    /// <summary>
    /// Counter increment; delta defaults to 1. Tags are key/value pairs passed as params.
    /// </summary>
    void Inc(string name, long delta = 1L, params (string Key, string Value)[] tags);

    /// <summary>
    /// Records one observation, such as a latency sample, not a running total.
    /// </summary>
    void Observe(string name, double value, params (string Key, string Value)[] tags);

    /// <summary>
    /// Gauge: replaces the current value instead of adding to it.
    /// </summary>
    void Set(string name, double value, params (string Key, string Value)[] tags);
}
