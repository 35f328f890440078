using System;

namespace Raid.Core.Results
{
    /// <summary>
    /// Outcome of an operation: either a value or an error, never both.
    /// default(Result) is neither: IsSuccess and IsFailure are both false.
    /// </summary>
    public readonly struct Result<TValue, TError>
    {
        readonly TValue _value;
        readonly TError _error;
        readonly byte _state;

        Result(TValue value, TError error, byte state)
        {
            _value = value;
            _error = error;
            _state = state;
        }

        public bool IsSuccess => _state == 1;

        public bool IsFailure => _state == 2;

        /// <summary>
        /// Throws InvalidOperationException unless IsSuccess.
        /// </summary>
        public TValue Value
        {
            get
            {
                if (!IsSuccess)
                    throw new InvalidOperationException("Результат не содержит значения.");

                return _value;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException unless IsFailure.
        /// </summary>
        public TError Error
        {
            get
            {
                if (!IsFailure)
                    throw new InvalidOperationException("Результат не содержит ошибки.");

                return _error;
            }
        }

        public static Result<TValue, TError> Success(TValue value) => new Result<TValue, TError>(value, default, 1);

        public static Result<TValue, TError> Failure(TError error) => new Result<TValue, TError>(default, error, 2);
    }
}
