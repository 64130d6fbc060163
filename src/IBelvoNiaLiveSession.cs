namespace BelvoNia;

/// <summary>
/// A live store as a whole: reads, writes and the session lifecycle, closed synchronously or
/// asynchronously.
/// </summary>
public interface IBelvoNiaLiveSession : IBelvoNiaQueries, IBelvoNiaWriteSession, IAsyncDisposable
{
}
