namespace BelvoNia;

/// <summary>Structured server log entry for observability fan-out.</summary>
public sealed class VectorLogEvent
{
    /// <summary>Creates a stamped structured event.</summary>
    public VectorLogEvent(string level, string message, string? correlationId = null, string? operation = null)
    {
        // Values are stored as given; nothing here checks the level against a known set or rejects
        // null.
        Level = level;
        Message = message;
        CorrelationId = correlationId;
        Operation = operation;
        // The timestamp is taken once at construction, so it records when the event was created,
        // not when it is written or exported.
        UnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>Unix timestamp in milliseconds (UTC).</summary>
    public long UnixMilliseconds { get; }

    /// <summary>Serilog-style level (Information, Warning, Error, Debug).</summary>
    public string Level { get; }

    /// <summary>Display message or message template.</summary>
    public string Message { get; }

    /// <summary>Optional correlation for request tracing.</summary>
    public string? CorrelationId { get; }

    /// <summary>Optional operation name.</summary>
    public string? Operation { get; }
}
