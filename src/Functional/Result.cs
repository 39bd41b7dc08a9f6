namespace Configurator.Shared.Functional
{
    /// <summary>
    /// Outcome of an operation: success, or failure with an error message.
    /// </summary>
    public class Result
    {
        protected Result(bool isSuccess, string error)
        {
            IsSuccess = isSuccess;
            Error = error;
        }

        public bool IsSuccess { get; }

        public string Error { get; }

        public static Result Ok()
        {
            return new Result(true, null);
        }

        public static Result<T> Ok<T>(T value)
        {
            return new Result<T>(value, true, null);
        }

        public static Result Fail(string message)
        {
            return new Result(false, message);
        }

        public static Result<T> Fail<T>(string message)
        {
            return new Result<T>(default(T), false, message);
        }
    }

    /// <summary>
    /// Outcome that carries a value when it succeeded.
    /// </summary>
    public class Result<T> : Result
    {
        protected internal Result(T value, bool isSuccess, string error)
            : base(isSuccess, error)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
