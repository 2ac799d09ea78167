// Stand-in for Robotico.Result (not served by any registry): only the members PelraNor calls.
namespace Robotico.Result.Errors;

/// <summary>How serious an error is.</summary>
public enum ErrorSeverity
{
    Error,
    Internal
}
