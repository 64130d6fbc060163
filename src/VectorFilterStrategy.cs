/*
 * A byte-sized choice passed to exact searches, which default to PreFilter.
 */
namespace BelvoNia;

public enum VectorFilterStrategy : byte
{
    PreFilter = 0,
    PostFilter = 1,
}
