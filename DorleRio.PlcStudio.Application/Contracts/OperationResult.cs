namespace DorleRio.PlcStudio.Application.Contracts;

/// <summary>
/// Outcome of a service call. Failures carry a short code and a user-facing message instead of
/// throwing.
/// </summary>
public sealed record OperationResult(bool IsSuccess, string Code, string Message)
{
    public static OperationResult Failure(string code, string message) => new(false, code, message);
}
