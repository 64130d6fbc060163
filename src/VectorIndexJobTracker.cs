/*
 * Holds one mutable job record per collection id behind a single lock and hands out immutable
 * snapshots of them. BeginIngest and BeginBuild replace any existing record and restart its clock.
 * Progress and backpressure updates for an id with no record are ignored, while MarkRelaxed and
 * MarkReady create a record when none exists. The estimated time left is worked out only when a
 * snapshot is taken, from the average rate since the record started.
 */
using System.Threading;

namespace BelvoNia;

/// <summary>
/// Thread-safe per-collection indexing/build progress for HTTP progress endpoints.
/// </summary>
internal sealed class VectorIndexJobTracker
{
    /// <summary>
    /// Guards _jobs and every Job field; each public method holds it for its whole body.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<uint, Job> _jobs = new();

    public void Clear()
    {
        using var _ = _gate.EnterScope();
        _jobs.Clear();
    }

    public void BeginIngest(uint collectionId, string collectionName, long total)
    {
        using var _ = _gate.EnterScope();
        // Replaces any previous job, so the start time used for the estimate restarts here.
        _jobs[collectionId] = new Job(
            collectionName,
            collectionId,
            VectorIndexJobState.Ingesting,
            0,
            total,
            DateTimeOffset.UtcNow);
    }

    public void AddIngestProgress(uint collectionId, int delta)
    {
        using var _ = _gate.EnterScope();
        if (!_jobs.TryGetValue(collectionId, out var job))
        {
            return;
        }

        // Capped at Total. Example: Total 100, Completed 95 and delta 10 give 100.
        job.Completed = Math.Min(job.Total, job.Completed + delta);
        job.UpdatedUtc = DateTimeOffset.UtcNow;
        job.State = VectorIndexJobState.Ingesting;
    }

    public void MarkRelaxed(uint collectionId, string collectionName)
    {
        using var _ = _gate.EnterScope();
        if (_jobs.TryGetValue(collectionId, out var job))
        {
            job.State = VectorIndexJobState.Relaxed;
            job.UpdatedUtc = DateTimeOffset.UtcNow;
            return;
        }

        // With no record yet, one is created with 0 of 0 done.
        _jobs[collectionId] = new Job(collectionName, collectionId, VectorIndexJobState.Relaxed, 0, 0, DateTimeOffset.UtcNow);
    }

    public void BeginBuild(uint collectionId, string collectionName, long total)
    {
        using var _ = _gate.EnterScope();
        _jobs[collectionId] = new Job(
            collectionName,
            collectionId,
            VectorIndexJobState.Building,
            0,
            total,
            DateTimeOffset.UtcNow);
    }

    public void SetBuildProgress(uint collectionId, long completed, long total)
    {
        using var _ = _gate.EnterScope();
        if (!_jobs.TryGetValue(collectionId, out var job))
        {
            return;
        }

        // Both values are taken as given, and the start time is kept.
        job.Completed = completed;
        job.Total = total;
        job.State = VectorIndexJobState.Building;
        job.UpdatedUtc = DateTimeOffset.UtcNow;
    }

    public void MarkReady(uint collectionId, string collectionName)
    {
        using var _ = _gate.EnterScope();
        if (_jobs.TryGetValue(collectionId, out var job))
        {
            job.State = VectorIndexJobState.Ready;
            // Setting Completed to Total makes Percent read 100 when Total is positive.
            job.Completed = job.Total;
            job.UpdatedUtc = DateTimeOffset.UtcNow;
            return;
        }

        _jobs[collectionId] = new Job(collectionName, collectionId, VectorIndexJobState.Ready, 0, 0, DateTimeOffset.UtcNow);
    }

    public void SetBackpressure(uint collectionId, bool active, int inFlight)
    {
        using var _ = _gate.EnterScope();
        if (!_jobs.TryGetValue(collectionId, out var job))
        {
            return;
        }

        job.BackpressureActive = active;
        job.InFlightBatches = inFlight;
        job.UpdatedUtc = DateTimeOffset.UtcNow;
    }

    public bool TrySnapshot(uint collectionId, out VectorIndexJobSnapshot? snapshot)
    {
        using var _ = _gate.EnterScope();
        if (!_jobs.TryGetValue(collectionId, out var job))
        {
            snapshot = null;
            return false;
        }

        snapshot = job.ToSnapshot();
        return true;
    }

    /// <summary>
    /// The idle snapshot is made fresh on each call and never stored, so later TrySnapshot calls
    /// still find nothing.
    /// </summary>
    public VectorIndexJobSnapshot SnapshotOrIdle(uint collectionId, string collectionName)
    {
        if (!TrySnapshot(collectionId, out var snapshot) || snapshot is null)
        {
            return new VectorIndexJobSnapshot(
                collectionName,
                collectionId,
                VectorIndexJobState.Idle,
                0,
                0,
                null,
                false,
                0,
                DateTimeOffset.UtcNow);
        }

        return snapshot;
    }

    /// <summary>
    /// Mutable record that is read and written only under the tracker's lock.
    /// </summary>
    private sealed class Job
    {
        internal Job(
            string collectionName,
            uint collectionId,
            VectorIndexJobState state,
            long completed,
            long total,
            DateTimeOffset startedUtc)
        {
            CollectionName = collectionName;
            CollectionId = collectionId;
            State = state;
            Completed = completed;
            Total = total;
            StartedUtc = startedUtc;
            UpdatedUtc = startedUtc;
        }

        internal string CollectionName { get; }

        internal uint CollectionId { get; }

        internal VectorIndexJobState State { get; set; }

        internal long Completed { get; set; }

        internal long Total { get; set; }

        internal bool BackpressureActive { get; set; }

        internal int InFlightBatches { get; set; }

        internal DateTimeOffset StartedUtc { get; }

        internal DateTimeOffset UpdatedUtc { get; set; }

        internal VectorIndexJobSnapshot ToSnapshot()
        {
            double? eta = null;
            // An estimate exists only while ingesting or building with some but not all work done.
            // Elapsed time runs to the last update, not to now, and is floored at 1 ms. Example:
            // 200 of 1000 done 10 s after start gives 20 per second and 40 s left.
            if (State is VectorIndexJobState.Ingesting or VectorIndexJobState.Building
                && Completed > 0
                && Total > Completed)
            {
                var elapsed = Math.Max(0.001, (UpdatedUtc - StartedUtc).TotalSeconds);
                var rate = Completed / elapsed;
                eta = (Total - Completed) / rate;
            }

            return new VectorIndexJobSnapshot(
                CollectionName,
                CollectionId,
                State,
                Completed,
                Total,
                eta,
                BackpressureActive,
                InFlightBatches,
                UpdatedUtc);
        }
    }
}
