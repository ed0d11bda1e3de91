namespace DORMETRO.Validation
{
    using System;

    /// <summary>
    /// Provides extension like-methods for perfoming basic validation on specified values.
    /// </summary>
    public static class ValidationExtensions
    {
        /// <summary>
        /// Ensures that the <see cref="ValueToValidate{T}.Value" /> in <paramref name="valueToValidate" /> is
        /// greater than the specified minimum value. If it is not, then an <see cref="ArgumentOutOfRangeException" />
        /// is thrown.
        /// </summary>
        /// <typeparam name="T">The type of value to validate. This type must be <see cref="IComparable" />.</typeparam>
        /// <param name="valueToValidate">The value to validate.</param>
        /// <param name="min">The minimum value allowed.</param>
        /// <returns>The <see cref="ValueToValidate{T}" /> structure that can be used to define which validations to perform.</returns>
        public static ValueToValidate<T> GreaterThan<T>(this ValueToValidate<T> valueToValidate, T min)
            where T : IComparable<T>
        {
            // The check is strict: a value equal to min fails, so That(5).GreaterThan(5) throws.
            if (valueToValidate.Value.CompareTo(min) <= 0)
            {
                // min is formatted with the current culture, so decimal separators in the message
                // follow it.
                var message = string.Format("{0} must be greater than {1}.", valueToValidate.ParameterName, min);
                // Unlike LessThan and Between, this overload also records the rejected value in
                // ActualValue.
                throw new ArgumentOutOfRangeException(valueToValidate.ParameterName, valueToValidate.Value, message);
            }

            // The same instance is returned so checks can be chained, as in That(x,
            // "x").GreaterThan(0).LessThan(10); the first failing check stops the chain.
            return valueToValidate;
        }

        /// <summary>
        /// Ensures that the <see cref="ValueToValidate{T}.Value" /> in <paramref name="valueToValidate" /> is
        /// less than the specified maximum value. If it is not, then an <see cref="ArgumentOutOfRangeException" />
        /// is thrown.
        /// </summary>
        /// <typeparam name="T">The type of value to validate. This type must be <see cref="IComparable" />.</typeparam>
        /// <param name="valueToValidate">The value to validate.</param>
        /// <param name="max">The maximum value allowed.</param>
        /// <returns>The <see cref="ValueToValidate{T}" /> structure that can be used to define which validations to perform.</returns>
        public static ValueToValidate<T> LessThan<T>(this ValueToValidate<T> valueToValidate, T max)
            where T : IComparable<T>
        {
            // The check is strict: a value equal to max fails, so That(10).LessThan(10) throws.
            if (valueToValidate.Value.CompareTo(max) >= 0)
            {
                var message = string.Format("{0} must be less than {1}.", valueToValidate.ParameterName, max);
                throw new ArgumentOutOfRangeException(valueToValidate.ParameterName, message);
            }

            return valueToValidate;
        }

        /// <summary>
        /// Ensures that the <see cref="ValueToValidate{T}.Value" /> in <paramref name="valueToValidate" /> fits within the
        /// valid range of <paramref name="min" /> and <paramref name="max" />. If it is not
        /// valid, the <see cref="ArgumentOutOfRangeException" /> is thrown.
        /// </summary>
        /// <typeparam name="T">The type of value to validate. This type must be <see cref="IComparable" />.</typeparam>
        /// <param name="valueToValidate">The value to validate.</param>
        /// <param name="min">The minimum value allowed.</param>
        /// <param name="max">The maximum value allowed.</param>
        /// <param name="inclusive"><see langword="true" /> if this range is inclusive; otherwise <see langword="false" /> if it is not inclusive.</param>
        /// <returns>The <see cref="ValueToValidate{T}" /> structure that can be used to define which validations to perform.</returns>
        public static ValueToValidate<T> Between<T>(this ValueToValidate<T> valueToValidate, T min, T max, bool inclusive = false) 
            where T : IComparable<T>
        {
            // With the default exclusive range, Between(1, 10) accepts 2 through 9 but not 1 or
            // 10; with inclusive set, 1 and 10 pass too. If min is greater than max, no value can
            // pass.
            var valid = inclusive
                ? valueToValidate.Value.CompareTo(min) >= 0 && valueToValidate.Value.CompareTo(max) <= 0
                : valueToValidate.Value.CompareTo(min) > 0 && valueToValidate.Value.CompareTo(max) < 0;

            if (!valid)
            {
                // The "(inclusive)" suffix appears only for inclusive ranges, so an exclusive
                // message reads "x must be between the range 1 and 10.".
                var message = string.Format("{0} must be between the range {1} and {2}{3}.", valueToValidate.ParameterName, min, max, inclusive ? " (inclusive)" : string.Empty);
                throw new ArgumentOutOfRangeException(valueToValidate.ParameterName, message);
            }

            return valueToValidate;
        }
    }
}
