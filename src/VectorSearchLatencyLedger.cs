/*
 * Records search latencies in one global histogram and in per-collection and per-tenant
 * histograms, which are created the first time a name is seen and keyed by ordinal name. Reading
 * quantiles never creates a histogram.
 */
using System.Collections.Concurrent;

namespace BelvoNia;

internal sealed class VectorSearchLatencyLedger
{
    private readonly VectorLatencyHistogram _global = new();
    private readonly ConcurrentDictionary<string, VectorLatencyHistogram> _byCollection = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, VectorLatencyHistogram> _byTenant = new(StringComparer.Ordinal);

    public VectorLatencyHistogram Global => _global;

    public void Observe(double milliseconds, string collectionName, string tenantName)
    {
        _global.Observe(milliseconds);
        // A null, empty or whitespace collection or tenant name is counted only in the global
        // histogram.
        if (!string.IsNullOrWhiteSpace(collectionName))
            _byCollection.GetOrAdd(collectionName, static _ => new VectorLatencyHistogram()).Observe(milliseconds);
        if (!string.IsNullOrWhiteSpace(tenantName))
            _byTenant.GetOrAdd(tenantName, static _ => new VectorLatencyHistogram()).Observe(milliseconds);
    }

    public (double P50, double P95, double P99) GlobalQuantiles() => _global.Quantiles();

    public (double P50, double P95, double P99) CollectionQuantiles(string collectionName) =>
        _byCollection.TryGetValue(collectionName, out var histogram) ? histogram.Quantiles() : (0, 0, 0);

    public (double P50, double P95, double P99) TenantQuantiles(string tenantName) =>
        _byTenant.TryGetValue(tenantName, out var histogram) ? histogram.Quantiles() : (0, 0, 0);
}
