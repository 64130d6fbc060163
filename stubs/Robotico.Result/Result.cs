// Stand-in for the Robotico.Result package, which no registry serves: the success/error result
// types BelvoNia calls, with only the members it uses.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

/// <summary>Outcome of an operation without a value: success, or one error.</summary>
public readonly struct Result
{
    private readonly IError? _error;

    private Result(IError error) => _error = error;

    public static Result Success() => default;

    public static Result<T> Success<T>(T data) => new(data, null);

    public static Result Error(IError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new Result(error);
    }

    public static Result<T> Error<T>(IError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new Result<T>(default, error);
    }

    public bool IsSuccess() => _error is null;

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}

/// <summary>Outcome of an operation with a value: the value, or one error.</summary>
public readonly struct Result<T>
{
    private readonly T? _data;
    private readonly IError? _error;

    internal Result(T? data, IError? error)
    {
        _data = data;
        _error = error;
    }

    public bool IsSuccess([MaybeNullWhen(false)] out T data, [NotNullWhen(false)] out IError? error)
    {
        data = _data;
        error = _error;
        return error is null;
    }

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}
