// Stand-in for the Light.GuardClauses package, which no registry here serves: only the guard
// members that this project calls. Each returns its value when the check holds and throws when not.
using System.Collections;
using System.Runtime.CompilerServices;
using Light.GuardClauses.Exceptions;

namespace Light.GuardClauses
{
    public enum StringComparisonType
    {
        CurrentCulture, CurrentCultureIgnoreCase, InvariantCulture, InvariantCultureIgnoreCase, Ordinal, OrdinalIgnoreCase
    }

    public static class Check
    {
        public static T MustNotBeNull<T>(this T? parameter, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null)
            where T : class =>
            parameter ?? throw new ArgumentNullException(parameterName, message ?? $"{parameterName} must not be null.");

        public static T MustNotBeNullOrEmpty<T>(this T? parameter, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null)
            where T : class, IEnumerable
        {
            parameter.MustNotBeNull(parameterName, message);
            if (parameter.IsNullOrEmpty())
            {
                throw new EmptyCollectionException(parameterName, message ?? $"{parameterName} must not be empty.");
            }

            return parameter;
        }

        public static string MustNotBeNullOrWhiteSpace(this string? parameter, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null)
        {
            // In this stub an empty string throws EmptyCollectionException and white space throws
            // a plain ArgumentException. Light.GuardClauses throws EmptyStringException and
            // WhiteSpaceStringException instead; both derive from ArgumentException, so a catch
            // for ArgumentException works for either.
            parameter.MustNotBeNullOrEmpty(parameterName, message);
            return string.IsNullOrWhiteSpace(parameter)
                ? throw new ArgumentException(message ?? $"{parameterName} must not be white space.", parameterName)
                : parameter;
        }

        /// <summary>
        /// This stub throws a plain ArgumentException, where Light.GuardClauses throws
        /// ValuesNotEqualException. MustNotBe below does the same in place of ValuesEqualException.
        /// </summary>
        public static T MustBe<T>(this T parameter, T other, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null) =>
            EqualityComparer<T>.Default.Equals(parameter, other)
                ? parameter
                : throw new ArgumentException(message ?? $"{parameterName} must be {other}, but it is {parameter}.", parameterName);

        public static T MustNotBe<T>(this T parameter, T other, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null) =>
            EqualityComparer<T>.Default.Equals(parameter, other)
                ? throw new ArgumentException(message ?? $"{parameterName} must not be {other}.", parameterName)
                : parameter;

        public static string MustContain(this string? parameter, string value, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null) =>
            parameter.MustNotBeNull(parameterName, message).Contains(value)
                ? parameter
                : throw new ArgumentException(message ?? $"{parameterName} must contain \"{value}\".", parameterName);

        public static Uri MustBeAbsoluteUri(this Uri? parameter, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null) =>
            parameter.MustNotBeNull(parameterName, message).IsAbsoluteUri
                ? parameter
                : throw new ArgumentException(message ?? $"{parameterName} must be an absolute URI.", parameterName);

        public static T MustNotBeDefault<T>(this T parameter, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null) =>
            EqualityComparer<T>.Default.Equals(parameter, default!)
                ? throw new ArgumentException(message ?? $"{parameterName} must not be the default value.", parameterName)
                : parameter;

        public static T MustBeGreaterThan<T>(this T parameter, T boundary, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null)
            where T : IComparable<T> =>
            parameter.CompareTo(boundary) > 0
                ? parameter
                : throw new ArgumentOutOfRangeException(parameterName, parameter, message ?? $"{parameterName} must be greater than {boundary}.");

        public static T MustBeGreaterThanOrEqualTo<T>(this T parameter, T boundary, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null)
            where T : IComparable<T> =>
            parameter.CompareTo(boundary) >= 0
                ? parameter
                : throw new ArgumentOutOfRangeException(parameterName, parameter, message ?? $"{parameterName} must be greater than or equal to {boundary}.");

        public static T MustBeLessThan<T>(this T parameter, T boundary, [CallerArgumentExpression(nameof(parameter))] string? parameterName = null, string? message = null)
            where T : IComparable<T> =>
            parameter.CompareTo(boundary) < 0
                ? parameter
                : throw new ArgumentOutOfRangeException(parameterName, parameter, message ?? $"{parameterName} must be less than {boundary}.");

        public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

        public static bool IsNullOrEmpty(this IEnumerable? collection) =>
            collection is null || (collection is string text ? text.Length == 0 : !collection.GetEnumerator().MoveNext());

        public static bool Equals(this string? value, string? other, StringComparisonType comparisonType) =>
            string.Equals(value, other, (StringComparison)comparisonType);
    }
}

namespace Light.GuardClauses.Exceptions
{
    public class EmptyCollectionException(string? parameterName, string message) : ArgumentException(message, parameterName);
}
