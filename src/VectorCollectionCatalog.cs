/*
 * Keeps the collection catalog as a list indexed by collection id, a name-to-id map for live
 * collections and a set of dropped ids. Ids are list positions, so a new entry must carry the next
 * position. Dropping removes only the name mapping and marks the id, leaving the entry in place so
 * later ids do not shift or get reused. Seed loads entries as given during replay, while
 * TryRegister first checks them for consistency.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using BelvoNia.Format;
using Robotico.Result;
using Result = Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// In-memory name↔id surface for registered collections, including drop
/// tombstones so ids stay stable and never recycle. Replay seeds it from durable WAL frames.
/// </summary>
internal sealed class VectorCollectionCatalog
{
    private readonly List<VectorCatalogEntry> _entries = [];
    private readonly Dictionary<string, uint> _nameToId = new(StringComparer.Ordinal);
    private readonly HashSet<uint> _dropped = [];

    public int Count => _entries.Count;

    public IReadOnlyList<VectorCatalogEntry> Entries => _entries;

    /// <summary>
    /// After three entries ids 0 to 2 exist and NextId is 3; ContainsId stays true for dropped ids
    /// too.
    /// </summary>
    public uint NextId => (uint)_entries.Count;

    public bool ContainsId(uint collectionId) => collectionId < (uint)_entries.Count;

    public bool ContainsName(string name) => _nameToId.ContainsKey(name);

    public bool IsDropped(uint collectionId) => _dropped.Contains(collectionId);

    /// <summary>
    /// Indexes the list directly, so an id at or past Count throws from the list indexer.
    /// </summary>
    public VectorCatalogEntry Get(uint collectionId) => _entries[(int)collectionId];

    public bool TryGetId(string name, out uint collectionId) => _nameToId.TryGetValue(name, out collectionId);

    public void Clear()
    {
        _entries.Clear();
        _nameToId.Clear();
        _dropped.Clear();
    }

    public void Seed(VectorCatalogEntry entry)
    {
        _entries.Add(entry);
        // A dropped entry still takes its list position but gets no name mapping, leaving the name
        // free.
        if (entry.Dropped)
        {
            _dropped.Add(entry.CollectionId);
            return;
        }

        _nameToId[entry.Name] = entry.CollectionId;
    }

    public Result.Result TryRegister(VectorCatalogEntry entry)
    {
        // Rejects a name that is still live or an id out of sequence, for example id 5 when four
        // entries exist.
        if (ContainsName(entry.Name) || entry.CollectionId != NextId)
        {
            return Result.Result.Error(VectorErrors.WalFrame(
                $"RegisterCollection replay inconsistent for '{entry.Name}' id={entry.CollectionId}."));
        }

        Seed(entry);
        return Result.Result.Success();
    }

    public Result.Result<VectorCatalogEntry> TryResolve(string collectionName)
    {
        // The dropped check guards ids whose name was mapped again by a later Seed or replay of
        // the same name.
        if (!_nameToId.TryGetValue(collectionName, out var collectionId) ||
            _dropped.Contains(collectionId))
        {
            return Result.Result.Error<VectorCatalogEntry>(
                VectorErrors.Collection($"Unknown collection '{collectionName}'."));
        }

        return Result.Result.Success(_entries[(int)collectionId]);
    }

    /// <summary>
    /// Only validates the name; the actual removal happens in Drop, which takes the resolved id.
    /// </summary>
    public Result.Result TryPlanDrop(string collectionName)
    {
        if (!_nameToId.TryGetValue(collectionName, out var collectionId) ||
            _dropped.Contains(collectionId))
        {
            return Result.Result.Error(VectorErrors.Collection(
                $"Unknown collection '{collectionName}'. Hint: register it first."));
        }

        return Result.Result.Success();
    }

    public void Drop(uint collectionId)
    {
        var entry = _entries[(int)collectionId];
        _nameToId.Remove(entry.Name);
        _dropped.Add(collectionId);
    }

    /// <summary>
    /// Entries dropped after seeding are stored without the flag, so the snapshot sets Dropped from
    /// the set.
    /// </summary>
    public ImmutableArray<VectorCatalogEntry> Snapshot() =>
        [.. _entries.Select(e => _dropped.Contains(e.CollectionId) ? e with { Dropped = true } : e)];
}
