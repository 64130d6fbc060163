using Robotico.Result;

namespace BelvoNia.Storage;

/// <summary>Checks on database file paths before anything touches disk.</summary>
internal static class VectorPathRules
{
    /// <summary>A database path must be non-blank and name a file, not only a folder.</summary>
    public static Result TryValidateDatabasePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Result.Error(VectorErrors.Path("Database path is empty. Hint: pass a file path such as 'data/store.mvec'."));
        }

        if (string.IsNullOrWhiteSpace(System.IO.Path.GetFileName(path)))
        {
            return Result.Error(VectorErrors.Path($"Database path '{path}' has no file name. Hint: end it with a file name, not a folder separator."));
        }

        return Result.Success();
    }
}
