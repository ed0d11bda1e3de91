/*
 * xUnit tests that pin the exact behaviour of the Requires guard helpers. The plain boolean guards
 * throw their own exception type carrying the given message, and the string checks escalate from
 * null to empty to white space. The fluent That chain checks strict and ranged bounds and throws
 * ArgumentOutOfRangeException. Messages, ParamName and ActualValue are asserted literally, so any
 * wording change in Requires breaks these tests.
 */
using System;
using DORMETRO.Validation;
using Xunit;

namespace DORMETRO.Tests
{
    public class ValidationTests
    {
        [Fact]
        public void ArgumentGuardsPassGoodValuesAndThrowTheirOwnExceptionType()
        {
            // Each guard must return quietly for valid input; a throw here fails the test before
            // any assertion runs.
            Requires.NotNull("x", "name");
            Requires.NotNullOrEmpty("x", "name");
            Requires.NotNullOrEmptyOrWhiteSpace(" a ", "name");
            Requires.Operation(true, "m");
            Requires.Range(true, "m");
            Requires.Format(true, "m");
            Requires.Argument(true, "m");

            Assert.Equal("op", Assert.Throws<InvalidOperationException>(() => Requires.Operation(false, "op")).Message);
            var range = Assert.Throws<ArgumentOutOfRangeException>(() => Requires.Range(false, "range"));
            // Range(false, ...) sets no parameter name, and its message is only prefix-checked
            // because ArgumentOutOfRangeException may append extra text.
            Assert.Null(range.ParamName);
            Assert.StartsWith("range", range.Message);
            Assert.Equal("format", Assert.Throws<FormatException>(() => Requires.Format(false, "format")).Message);
            Assert.Equal("argument", Assert.Throws<ArgumentException>(() => Requires.Argument(false, "argument")).Message);
        }

        [Fact]
        public void NullIsRejectedBeforeTheEmptyCheckAndNamesTheParameter()
        {
            var ex = Assert.Throws<ArgumentNullException>(() => Requires.NotNull<string>(null, "name"));
            // ParamName holds the whole sentence "name cannot be null.", not the bare name.
            Assert.Equal("name cannot be null.", ex.ParamName);
            Assert.Throws<ArgumentNullException>(() => Requires.NotNullOrEmpty(null, "name"));
            Assert.Throws<ArgumentNullException>(() => Requires.NotNullOrEmptyOrWhiteSpace(null, "name"));
        }

        [Fact]
        public void EmptyAndWhiteSpaceAreToldApart()
        {
            var empty = Assert.Throws<ArgumentException>(() => Requires.NotNullOrEmpty(string.Empty, "name"));
            Assert.Equal("name cannot be empty.", empty.Message);
            // A single space passes NotNullOrEmpty; only the stricter check rejects white space.
            Requires.NotNullOrEmpty(" ", "name");

            var white = Assert.Throws<ArgumentException>(() => Requires.NotNullOrEmptyOrWhiteSpace("\t \n", "name"));
            Assert.Equal("name cannot be white space only.", white.Message);
            // An empty string is reported as empty rather than white space, so the empty check
            // runs before the white-space check.
            Assert.Equal("name cannot be empty.", Assert.Throws<ArgumentException>(() => Requires.NotNullOrEmptyOrWhiteSpace(string.Empty, "name")).Message);
        }

        [Fact]
        public void FluentChecksChainAndStopAtTheFirstFailure()
        {
            var checkedValue = Requires.That(5, "x").GreaterThan(0).LessThan(10).Between(1, 10);
            Assert.Equal(5, checkedValue.Value);

            // 20 passes GreaterThan(0) and fails LessThan(10), so GreaterThan(100) is never
            // reached and the message names 10.
            var ex = Assert.Throws<ArgumentOutOfRangeException>(() => Requires.That(20, "x").GreaterThan(0).LessThan(10).GreaterThan(100));
            // Unlike Range, the fluent checks carry the name given to That as ParamName.
            Assert.Equal("x", ex.ParamName);
            Assert.StartsWith("x must be less than 10.", ex.Message);
        }

        [Fact]
        public void GreaterThanAndLessThanAreStrictAndOnlyGreaterThanRecordsTheValue()
        {
            // GreaterThan is strict, so 5 fails against 5.
            var greater = Assert.Throws<ArgumentOutOfRangeException>(() => Requires.That(5, "x").GreaterThan(5));
            Assert.StartsWith("x must be greater than 5.", greater.Message);
            Assert.Equal(5, greater.ActualValue);

            var less = Assert.Throws<ArgumentOutOfRangeException>(() => Requires.That(10, "x").LessThan(10));
            // LessThan does not record the failing value, while GreaterThan does.
            Assert.Null(less.ActualValue);
        }

        [Fact]
        public void BetweenIsExclusiveUnlessAskedAndSaysSo()
        {
            // The exclusive default rejects both ends: 1 and 10 fail, but both pass with inclusive
            // set.
            var exclusive = Assert.Throws<ArgumentOutOfRangeException>(() => Requires.That(1, "x").Between(1, 10));
            Assert.StartsWith("x must be between the range 1 and 10.", exclusive.Message);
            Assert.Null(exclusive.ActualValue);
            Assert.Throws<ArgumentOutOfRangeException>(() => Requires.That(10, "x").Between(1, 10));

            Requires.That(1, "x").Between(1, 10, inclusive: true);
            Requires.That(10, "x").Between(1, 10, inclusive: true);
            var inclusive = Assert.Throws<ArgumentOutOfRangeException>(() => Requires.That(11, "x").Between(1, 10, true));
            Assert.StartsWith("x must be between the range 1 and 10 (inclusive).", inclusive.Message);
        }

        [Fact]
        public void AMissingParameterNameGivesAnEmptyNameInTheMessage()
        {
            var ex = Assert.Throws<ArgumentOutOfRangeException>(() => Requires.That(1).GreaterThan(5));
            // With no name given, the message starts with an empty name and so with a space.
            Assert.StartsWith(" must be greater than 5.", ex.Message);
        }
    }
}
