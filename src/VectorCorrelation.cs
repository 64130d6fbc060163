using System;

namespace BelvoNia;

/// <summary>
/// Every explainable engine fact can be joined to one host trace/log id.
/// </summary>
internal static class VectorCorrelation
{
    /// <summary>
    /// A null, empty or whitespace id is replaced with a fresh 32-hex-digit GUID, so every fact
    /// gets a usable correlation id.
    /// </summary>
    public static string Resolve(string? correlationId) =>
        string.IsNullOrWhiteSpace(correlationId) ? Guid.NewGuid().ToString("N") : correlationId;
}
