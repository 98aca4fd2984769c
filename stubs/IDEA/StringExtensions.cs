// Stand-in for the IDEA test framework's string extensions.
using System.Globalization;

namespace IDEA.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Converts the string to <typeparamref name="T"/>, in the invariant culture.
        /// </summary>
        public static T Parse<T>(this string value)
        {
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
