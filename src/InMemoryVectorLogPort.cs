/*
 * Keeps the most recent log events in a fixed-size ring that Write and Snapshot share under one
 * lock. Once the ring is full, each write overwrites the oldest event, and snapshots return the
 * retained events oldest first.
 */
using System.Threading;

namespace BelvoNia;

/// <summary>Bounded ring buffer log for tests and local diagnostics.</summary>
public sealed class InMemoryVectorLogPort : IVectorLogPort
{
    private readonly VectorLogEvent[] _ring;
    private int _next;
    private int _count;
    private readonly Lock _gate = new();

    /// <summary>Allocates ring storage for <paramref name="capacity"/> events.</summary>
    public InMemoryVectorLogPort(int capacity = 256)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _ring = new VectorLogEvent[capacity];
    }

    /// <inheritdoc />
    public void Write(VectorLogEvent entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        using (_gate.EnterScope())
        {
            _ring[_next] = entry;
            // The write index wraps modulo capacity. With capacity 3, after three writes it
            // returns to 0, so the fourth write replaces the first event.
            _next = (_next + 1) % _ring.Length;
            if (_count < _ring.Length)
            {
                _count++;
            }
        }
    }

    /// <summary>Copies retained events in oldest-first order.</summary>
    public IReadOnlyList<VectorLogEvent> Snapshot()
    {
        using (_gate.EnterScope())
        {
            var events = new VectorLogEvent[_count];
            // Until the ring fills, the oldest event sits in slot 0. After it fills, the oldest is
            // at _next, the slot the next write would overwrite.
            int start = _count < _ring.Length ? 0 : _next;
            for (int i = 0; i < _count; i++)
            {
                events[i] = _ring[(start + i) % _ring.Length];
            }

            return events;
        }
    }
}
