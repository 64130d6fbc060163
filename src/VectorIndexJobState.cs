namespace BelvoNia;

/// <summary>State of a collection's index build job.</summary>
public enum VectorIndexJobState : byte
{
    /// <summary>
    /// Idle is zero, so a default-initialised value reads as Idle.
    /// </summary>
    Idle = 0,
    Ingesting = 1,
    Relaxed = 2,
    Building = 3,
    Ready = 4,
}
