/*
 * Checks that a store reports its work to metric, log and retrieval-evaluation ports, and that a
 * new file matches the format constants. Exercise runs one create-to-reopen sequence against any
 * pair of ports, so the in-memory and OpenTelemetry tests count the same events.
 */
using System.Diagnostics.Metrics;
using Lorrovex.Ann;

namespace BelvoNia.Tests;

public sealed class ObservabilityTests
{
    /// <summary>Creates, writes, searches, checkpoints, sweeps, backs up, drains and reopens a store wired to the given ports.</summary>
    private static void Exercise(TempFolder folder, IVectorMetricsPort metrics, IVectorLogPort log)
    {
        // Each step feeds one assertion below: two opens, one checkpoint, one sweep, one backup,
        // one drain, and a search for the latency histogram.
        var path = folder.File("store.mvec");
        using (var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path) { Metrics = metrics, Log = log })))
        {
            Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
            Expect.Ok(db.TryUpsert(1, "docs", [1f, 0f]));
            Expect.Ok(db.TryUpsert(2, "docs", [2f, 0f]));
            Expect.Ok(db.TrySearchExact("docs", [1f, 0f], 1));
            Expect.Ok(db.TryCheckpoint());
            // An expiry 1 ms after the Unix epoch is long past, so the sweep removes point 2 and
            // returns 1.
            Expect.Ok(db.TrySetPointExpiry(2, 1));
            Assert.Equal(1, Expect.Ok(db.TrySweepExpired()));
            Expect.Ok(db.TryBackup(new VectorBackupOptions(folder.File("backup"))));
            Expect.Ok(db.TryDrain());
        }

        // Reopening the file is the second open, recorded with mode=open.
        Expect.Ok(BelvoNiaLiveDatabaseFactory.TryOpenLive(new BelvoNiaOpenLiveOptions(path) { Metrics = metrics, Log = log })).Dispose();
    }

    [Fact]
    public void InMemoryMetricsAndLogsReceiveTheStoresEvents()
    {
        using var folder = new TempFolder();
        var metrics = new InMemoryVectorMetricsPort();
        // Capacity 3 keeps only the newest three entries; the last assertion compares them with
        // the last three captured operations.
        var ring = new InMemoryVectorLogPort(capacity: 3);
        var capture = new CapturingVectorLogPort();
        Exercise(folder, metrics, new TeeLog(ring, capture));

        Assert.Equal(1, metrics.GetCounter("belvonia_opens_total{mode=create}"));
        Assert.Equal(1, metrics.GetCounter("belvonia_opens_total{mode=open}"));
        Assert.Equal(1, metrics.GetCounter("belvonia_checkpoints_total"));
        Assert.Equal(1, metrics.GetCounter("belvonia_ttl_swept_total"));
        Assert.Equal(1, metrics.GetCounter("belvonia_backups_total"));
        Assert.True(metrics.Quantiles("belvonia_search_latency_ms{collection=docs}").P50 > 0);
        var text = metrics.ToPrometheusText();
        Assert.Contains("belvonia_checkpoints_total 1", text);
        Assert.Contains("belvonia_draining 1", text);
        // The labelled latency quantile appears under a flattened name ending in p95.
        Assert.Contains("belvonia_search_latency_ms_collection_docs__p95 ", text);

        var operations = capture.Snapshot().Select(e => e.Operation).ToList();
        Assert.Equal(["create", "checkpoint", "backup", "drain", "open"], operations.Where(o => o is "create" or "open" or "checkpoint" or "drain" or "backup"));
        Assert.Equal(operations.TakeLast(3), ring.Snapshot().Select(e => e.Operation));
    }

    [Fact]
    public void OtelPortPublishesThroughAMeter()
    {
        var counters = new Dictionary<string, long>();
        var histograms = new List<string>();
        using var listener = new MeterListener();
        // Only instruments from the meter name given to the port at its creation are enabled, so
        // other meters in the process do not affect the counts.
        listener.InstrumentPublished = (instrument, l) =>
        {
            if (instrument.Meter.Name == "BelvoNia.Tests.Otel")
            {
                l.EnableMeasurementEvents(instrument);
            }
        };
        // Sums long measurements per instrument name. The lock covers callbacks arriving on
        // several threads.
        listener.SetMeasurementEventCallback<long>((instrument, value, _, _) =>
        {
            lock (counters)
            {
                counters[instrument.Name] = counters.GetValueOrDefault(instrument.Name) + value;
            }
        });
        // Records each double instrument name plus "name key=value" per tag, which is how the
        // tagged gauge is matched.
        listener.SetMeasurementEventCallback<double>((instrument, _, tags, _) =>
        {
            lock (histograms)
            {
                histograms.Add(instrument.Name);
                foreach (var tag in tags)
                {
                    histograms.Add($"{instrument.Name} {tag.Key}={tag.Value}");
                }
            }
        });
        listener.Start();

        using var folder = new TempFolder();
        var port = new VectorOtelMetricsPort("BelvoNia.Tests.Otel");
        Exercise(folder, port, NullVectorLogPort.Instance);
        port.Set("belvonia_tagged", 4, ("collection", "docs"));
        // Polls observable instruments so that gauge values, including the one just set, reach the
        // double callback before the assertions.
        listener.RecordObservableInstruments();

        // Both opens add to one instrument here, since mode is not part of the name.
        Assert.Equal(2, counters["belvonia_opens_total"]);
        Assert.Equal(1, counters["belvonia_checkpoints_total"]);
        Assert.Equal(1, counters["belvonia_backups_total"]);
        Assert.Contains("belvonia_search_latency_ms", histograms);
        Assert.Contains("belvonia_draining", histograms);
        Assert.Contains("belvonia_tagged collection=docs", histograms);
    }

    [Fact]
    public void SearchesAreRecordedForRetrievalEvaluation()
    {
        var rag = new InMemoryVectorRagEvalPort();
        using var db = Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateInMemory(ragEval: rag));
        Expect.Ok(db.TryRegisterCollection("docs", 2, AnnMetric.L2));
        Expect.Ok(db.TryUpsert(1, "docs", [1f, 0f]));
        float[] query = [1f, 0f];
        var hits = Expect.Ok(db.TrySearch("docs", query, 1));
        // Changing the query after the search must not change the recorded query.
        query[0] = 9f;

        var record = Assert.Single(rag.Snapshot());
        Assert.Equal("docs", record.CollectionName);
        Assert.Equal([1f, 0f], record.Query);
        Assert.Equal(Expect.Ids(hits), Expect.Ids(record.Hits));
    }

    [Fact]
    public void FoundationsDescribeTheWrittenFormat()
    {
        using var folder = new TempFolder();
        var path = folder.File("store.mvec");
        // A new store disposed without writes leaves a file exactly one header long that starts
        // with the magic text.
        Expect.Ok(BelvoNiaLiveDatabaseFactory.TryCreateLive(new BelvoNiaCreateLiveOptions(path))).Dispose();
        var primary = File.ReadAllBytes(path);

        Assert.Equal(AnnMetric.L2, BelvoNiaFoundations.DefaultDenseMetric);
        Assert.Equal(BelvoNiaFoundations.PrimaryMagicAscii, System.Text.Encoding.ASCII.GetString(primary, 0, BelvoNiaFoundations.PrimaryMagicAscii.Length));
        Assert.Equal(BelvoNiaFoundations.HeaderByteLength, primary.Length);
        Assert.Equal("VectorFormatConstants", BelvoNiaFoundations.FormatConstantsType.Name);
        Expect.Ok(BelvoNiaFoundations.TryValidateDenseMetric(AnnMetric.InnerProduct));
        Expect.Fails(BelvoNiaFoundations.TryValidateDenseMetric((AnnMetric)42));
    }

    private sealed class TeeLog(params IVectorLogPort[] logs) : IVectorLogPort
    {
        /// <summary>
        /// Forwards each entry to every wrapped log, in the order the logs were given.
        /// </summary>
        public void Write(VectorLogEvent entry)
        {
            foreach (var log in logs)
            {
                log.Write(entry);
            }
        }
    }
}
