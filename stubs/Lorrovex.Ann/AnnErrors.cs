// Stand-in for the Lorrovex.Ann package, which no registry serves: the errors its calls return.
using Robotico.Result.Errors;

namespace Lorrovex.Ann;

/// <summary>Error factories of the ANN library; each kind has its own code.</summary>
public static class AnnErrors
{
    public static IError Argument(string message) => new AnnError("ANN_ARGUMENT", message);

    public static IError Dimension(string message) => new AnnError("ANN_DIMENSION", message);

    internal static IError Format(string message) => new AnnError("ANN_FORMAT", message);

    private sealed record AnnError(string Code, string Message) : IError;
}
