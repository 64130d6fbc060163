/*
 * Builds the store's errors: each static method pairs the caller's message with a fixed MVT_ code
 * in a private record and returns it as an IError. Callers tell failures apart by that code alone.
 * The methods share no state and may be called in any order.
 */
using Robotico.Result.Errors;

namespace BelvoNia;

/// <summary>
/// Error factories of the store. Each kind has its own <c>MVT_</c> code, which callers may compare.
/// </summary>
internal static class VectorErrors
{
    /// <summary>
    /// The message is passed through unchanged, so its text can vary while the code stays fixed.
    /// </summary>
    public static IError Argument(string message) => new VectorError("MVT_ARGUMENT", message);

    public static IError Backpressure(string message) => new VectorError("MVT_BACKPRESSURE", message);

    public static IError Backup(string message) => new VectorError("MVT_BACKUP", message);

    public static IError Collection(string message) => new VectorError("MVT_COLLECTION", message);

    public static IError Dimension(string message) => new VectorError("MVT_DIMENSION", message);

    public static IError Draining(string message) => new VectorError("MVT_DRAINING", message);

    public static IError FileExists(string message) => new VectorError("MVT_FILE_EXISTS", message);

    public static IError Format(string message) => new VectorError("MVT_FORMAT", message);

    public static IError IndexNotReady(string message) => new VectorError("MVT_INDEX_NOT_READY", message);

    /// <summary>
    /// MVT_IO and MVT_WAL_IO are distinct codes, so a check for one never matches the other.
    /// </summary>
    public static IError Io(string message) => new VectorError("MVT_IO", message);

    public static IError NotFound(string message) => new VectorError("MVT_NOT_FOUND", message);

    public static IError NotImplemented(string message) => new VectorError("MVT_NOT_IMPLEMENTED", message);

    public static IError Overload(string message) => new VectorError("MVT_OVERLOAD", message);

    public static IError Path(string message) => new VectorError("MVT_PATH", message);

    public static IError PayloadField(string message) => new VectorError("MVT_PAYLOAD_FIELD", message);

    public static IError PayloadType(string message) => new VectorError("MVT_PAYLOAD_TYPE", message);

    public static IError Tenant(string message) => new VectorError("MVT_TENANT", message);

    public static IError WalFrame(string message) => new VectorError("MVT_WAL_FRAME", message);

    public static IError WalIo(string message) => new VectorError("MVT_WAL_IO", message);

    /// <summary>
    /// As a positional record, two errors with the same code and message compare equal, and the
    /// message is stored as given, even null.
    /// </summary>
    private sealed record VectorError(string Code, string Message) : IError;
}
