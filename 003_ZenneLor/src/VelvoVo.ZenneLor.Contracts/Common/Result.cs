/*
 * A success-or-failure wrapper returned throughout these contracts. Ok carries a value. The Fail
 * overloads carry an error, and optionally a status code and a server message.
 */
namespace VelvoVo.ZenneLor.Contracts.Common;
public sealed class Result<T> {
    public bool IsSuccess { get; }

    public T Value { get; }

    public string Error { get; }

    public int? StatusCode { get; }

    public string? ServerMessage { get; }

    private Result(bool isSuccess, T value, string error, int? statusCode, string? serverMessage) {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
        StatusCode = statusCode;
        ServerMessage = serverMessage;
    }

    /// <summary>
    /// Error is null on success despite its non-nullable type, so read it only when IsSuccess is
    /// false.
    /// </summary>
    public static Result<T> Ok(T value) => new(true, value, null!, null, null);

    /// <summary>
    /// On failure Value holds the type's default, for example 0 for Result&lt;int&gt; and null for
    /// reference types.
    /// </summary>
    public static Result<T> Fail(string error) => new(false, default!, error, null, null);

    public static Result<T> Fail(string error, int? statusCode) => new(false, default!, error, statusCode, null);

    public static Result<T> Fail(string error, int? statusCode, string? serverMessage) => new(false, default!, error, statusCode, serverMessage);
}
