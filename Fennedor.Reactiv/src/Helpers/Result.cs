namespace Fennedor.Helpers
{
    /// <summary>
    /// The failure side of a <see cref="Result{T}"/>: carries the message shown to the user.
    /// </summary>
    public sealed class ErrorResult
    {
        public ErrorResult(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>
    /// Either a value or an error. A value converts to an ok result, an <see cref="ErrorResult"/>
    /// to a failed one.
    /// </summary>
    public sealed class Result<T>
    {
        private Result(T value, ErrorResult error)
        {
            Value = value;
            Error = error;
        }

        public T Value { get; }

        public ErrorResult Error { get; }

        public bool IsOk => Error == null;

        public bool IsError => Error != null;

        public static implicit operator Result<T>(T value) => new Result<T>(value, null);

        public static implicit operator Result<T>(ErrorResult error) => new Result<T>(default, error);
    }
}
