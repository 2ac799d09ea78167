// Stand-in for Robotico.Result (not served by any registry): only the members PelraNor calls.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

/// <summary>Outcome of an operation with a value: the value on success, else one error.</summary>
public readonly struct Result<T>
{
    private readonly T? _value;
    private readonly IError? _error;

    private Result(T? value, IError? error)
    {
        _value = value;
        _error = error;
    }

    internal static Result<T> FromValue(T value) => new(value, null);

    internal static Result<T> FromError(IError error) => new(default, error);

    /// <summary>The value is the type's default when the result is an error.</summary>
    public bool IsSuccess(out T value, [NotNullWhen(false)] out IError? error)
    {
        value = _value!;
        error = _error;
        return error is null;
    }
}
