namespace DORMETRO.Validation
{
    using System;

    /// <summary>
    /// Contains argument validation.
    /// </summary>
    public class Requires
    {
        /// <summary>
        /// Ensures that <paramref name="value" /> does not equal <see langword="null" />.
        /// If it does, then an <see cref="ArgumentNullException" /> is thrown.
        /// </summary>
        /// <typeparam name="T">The type of value to validate.</typeparam>
        /// <param name="value">The value to validate.</param>
        /// <param name="parameterName">The name of the argument.</param>
        public static void NotNull<T>(T value, string parameterName) 
            where T : class
        {
            if (value == null)
            {
                // The combined text is passed as the only argument, so it becomes ParamName rather
                // than the message, and the exception's Message is built from it by the framework.
                throw new ArgumentNullException(parameterName + " cannot be null.");
            }
        }

        /// <summary>
        /// Ensures that <paramref name="value" /> does not equal <see langword="null" /> or empty.
        /// If it does, then an <see cref="ArgumentNullException" /> or <see cref="ArgumentException" /> is thrown.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="parameterName">The name of the argument.</param>
        public static void NotNullOrEmpty(string value, string parameterName)
        {
            // Order matters: the null check runs first so a null value raises
            // ArgumentNullException rather than ArgumentException.
            NotNull(value, parameterName);

            // Only the zero-length string fails here; a value such as " " passes and is left to
            // the whitespace check.
            if (value == string.Empty)
            {
                throw new ArgumentException(parameterName + " cannot be empty.");
            }
        }

        /// <summary>
        /// Ensures that <paramref name="value" /> does not equal <see langword="null" />, empty, or only whitespace.
        /// If it does, then an <see cref="ArgumentNullException" /> or <see cref="ArgumentException" /> is thrown.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="parameterName">The name of the argument.</param>
        public static void NotNullOrEmptyOrWhiteSpace(string value, string parameterName)
        {
            // Null and empty are rejected first, so Trim below is never called on null.
            NotNullOrEmpty(value, parameterName);

            // Trim removes all leading and trailing whitespace characters, so "\t \n" trims to
            // empty and is rejected while " a " passes.
            if (value.Trim() == string.Empty)
            {
                throw new ArgumentException(parameterName + " cannot be white space only.");
            }
        }

        /// <summary>
        /// Ensures that the condition returns true. If it does not, then an <see cref="InvalidOperationException" /> is thrown.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <param name="message">The error message.</param>
        public static void Operation(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Ensures that the condition returns true. If it does not, then an <see cref="ArgumentOutOfRangeException" /> is thrown.
        /// </summary>
        /// <param name="range">The condition.</param>
        /// <param name="message">The error message.</param>
        public static void Range(bool range, string message)
        {
            if (!range)
            {
                // No parameter name is known here, so ParamName is null and only the message
                // describes the failure.
                throw new ArgumentOutOfRangeException(null, message);
            }
        }

        /// <summary>
        /// Ensures that format of the string value is correct. If it is not, then an <see cref="FormatException" /> is thrown.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <param name="message">The error message.</param>
        public static void Format(bool condition, string message)
        {
            if (!condition)
            {
                throw new FormatException(message);
            }
        }

        /// <summary>
        /// Specifies a value to validate.
        /// </summary>
        /// <typeparam name="T">The type of value to validate. This type must be <see cref="IComparable" />.</typeparam>
        /// <param name="value">The value to validate.</param>
        /// <param name="parameterName">The name of the argument.</param>
        /// <returns>The <see cref="ValueToValidate{T}" /> structure that can be used to define which validations to perform.</returns>
        public static ValueToValidate<T> That<T>(T value, string parameterName = null)
            where T : IComparable
        {
            // The parameter name may be null; the fluent checks then format it as empty text,
            // giving messages such as " must be greater than 5.".
            return new ValueToValidate<T>
            {
                Value = value,
                ParameterName = parameterName
            };
        }

        /// <summary>
        /// Ensures that the value has met the condition. If it does not, then an <see cref="ArgumentException"/> is thrown.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <param name="message">The error message.</param>
        public static void Argument(bool condition, string message)
        {
            if (!condition)
            {
                throw new ArgumentException(message);
            }
        }
    }
}
