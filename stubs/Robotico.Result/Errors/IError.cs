// Stand-in for Robotico.Result (not served by any registry): only the members PelraNor calls.
namespace Robotico.Result.Errors;

/// <summary>An error carried by a failed result.</summary>
public interface IError
{
    string Message { get; }

    string Code { get; }

    ErrorSeverity Severity { get; }
}
