// Stand-in for Robotico.Result (not served by any registry): only the members PelraNor calls.
namespace Robotico.Result.Errors;

/// <summary>An error made of a message, a stable code and a severity.</summary>
public sealed record SimpleError(string Message, string Code, ErrorSeverity Severity = ErrorSeverity.Error) : IError;
