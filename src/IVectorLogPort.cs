namespace BelvoNia;

/// <summary>
/// Optional consumer-provided logging sink. A plugged implementation receives lifecycle events.
/// </summary>
public interface IVectorLogPort
{
    /// <summary>
    /// Receives one VectorLogEvent per call; the interface gives no return or error channel.
    /// </summary>
    void Write(VectorLogEvent entry);
}
