// Stand-in for Robotico.Result (not served by any registry): only the members PelraNor calls.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

/// <summary>Outcome of an operation without a value: success, or one error.</summary>
public readonly struct Result
{
    private readonly IError? _error;

    private Result(IError? error)
    {
        _error = error;
    }

    public static Result Success() => new(null);

    public static Result Error(IError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new Result(error);
    }

    public static Result<T> Success<T>(T value) => Result<T>.FromValue(value);

    public static Result<T> Error<T>(IError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return Result<T>.FromError(error);
    }

    public bool IsSuccess() => _error is null;

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}
