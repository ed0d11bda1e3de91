using System.Collections.Generic;

namespace DORMETRO.QSB4WindowsDesktop.Extensions
{
    public static class IReadOnlyDictionaryStringToObjectExtensions
    {
        /*
         * Returns the value for the given key if present or null if not.
         */
        public static string GetStringValueOrNull(this IReadOnlyDictionary<string, object> dict, string name)
        {
            // The return value is ignored because a missing key leaves value null, which yields
            // null below.
            dict.TryGetValue(name, out var value);
			return value?.ToString();
        }
    }
}
