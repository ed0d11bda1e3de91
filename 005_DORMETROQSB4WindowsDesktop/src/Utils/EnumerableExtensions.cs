/*
 * Adds string helpers for distinct values and for ordinal sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORMETRO.QSB4WindowsDesktop.Utils
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<string> Unique(this IEnumerable<string> values)
        {
            return values.Distinct();
        }

        public static IEnumerable<string> Sorted(this IEnumerable<string> values)
        {
            // Ordinal order compares character codes, so "B" comes before "a" in every culture.
            return values.OrderBy(value => value, StringComparer.Ordinal);
        }
    }
}
