// Stand-in for the Robotico.Result package, which no registry serves: the error contract that
// results carry.
namespace Robotico.Result.Errors;

/// <summary>An error with a stable machine-readable code and a message for people.</summary>
public interface IError
{
    string Code { get; }

    string Message { get; }
}
