namespace VelvoVo.ZenneLor.Contracts.Common
{
    // Client-facing success/failure container. Errors are plain messages -- exceptions
    // stay internal to the backend.
    // The trailing status/server-message pair lets a facade surface the API's status
    // code and message alongside the error.
    public sealed class Result<T>
    {
        public bool IsSuccess { get; }
        public T Value { get; }
        public string Error { get; }
        public int? StatusCode { get; }
        public string ServerMessage { get; }

        private Result(bool isSuccess, T value, string error, int? statusCode, string serverMessage)
        {
            IsSuccess = isSuccess;
            Value = value;
            Error = error;
            StatusCode = statusCode;
            ServerMessage = serverMessage;
        }

        public static Result<T> Ok(T value) => new Result<T>(true, value, null, null, null);

        public static Result<T> Fail(string error) => new Result<T>(false, default(T), error, null, null);

        public static Result<T> Fail(string error, int? statusCode) =>
            new Result<T>(false, default(T), error, statusCode, null);

        public static Result<T> Fail(string error, int? statusCode, string serverMessage) =>
            new Result<T>(false, default(T), error, statusCode, serverMessage);
    }
}
