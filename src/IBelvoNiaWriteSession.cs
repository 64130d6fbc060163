using System;
using Robotico.Result;

namespace BelvoNia;

/// <summary>
/// Explicit surface for write-session lifecycle and optional in-memory overlays.
/// </summary>
public interface IBelvoNiaWriteSession : IBelvoNiaMutations, IDisposable
{
    /// <summary>
    /// Commit ends the session's pending writes; Dispose is still required because the session is
    /// IDisposable.
    /// </summary>
    Result TryCommit();

    /// <summary>
    /// Opens an in-memory overlay for kNN reads until <see cref="TryCommit"/>.
    /// </summary>
    Result<IBelvoNiaBufferedWrites> TryBeginBufferedWrites();
}
