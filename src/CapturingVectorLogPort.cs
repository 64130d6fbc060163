using System.Collections.Generic;
using System.Threading;

namespace BelvoNia;

/// <summary>
/// In-memory <see cref="IVectorLogPort" /> that accumulates entries for test assertions and in-process diagnostics.
/// </summary>
public sealed class CapturingVectorLogPort : IVectorLogPort
{
   /// <summary>
   /// Guarded by _gate on every access.
   /// </summary>
   private readonly List<VectorLogEvent> _events = [];
   private readonly Lock _gate = new Lock();

   /// <inheritdoc />
   public void Write(VectorLogEvent entry)
   {
      // Null entries are rejected before locking, so snapshots never contain null.
      System.ArgumentNullException.ThrowIfNull(entry);
      using (_gate.EnterScope())
      {
         _events.Add(entry);
      }
   }

   /// <summary>
   /// Returns a copy of all entries written so far, in submission order.
   /// </summary>
   public IReadOnlyList<VectorLogEvent> Snapshot()
   {
      using (_gate.EnterScope())
      {
         // ToArray copies under the lock, so callers get a stable array that later writes never
         // change, and Write cannot alter the list mid-copy.
         return _events.ToArray();
      }
   }
}
