namespace DORMETRO.Validation
{
    /// <summary>
    /// Defines a value and whit what to validate it.
    /// </summary>
    /// <typeparam name="T">The type of value being validated.</typeparam>
    public class ValueToValidate<T>
    {
        /// <summary>
        /// Gets or sets the value being validated.
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Gets or sets the name of the parameter being validated.
        /// </summary>
        public string ParameterName { get; set; }
    }
}
