using System;

namespace DORMETRO.Utilities.Web
{
    /// <summary>
    /// This class provides extension methods for the UriBuilder class.
    /// </summary>
    public static class UriBuilderExtensions
    {
        // this is the array of characters that should be removed from the edges of a query string
        private static readonly char[] CharsToTrim = new[] { '?', '&' };

        /// <summary>
        /// This extension method will append the subQuery to the existing Query.
        /// </summary>
        /// <param name="uriBuilder">A UriBuilder.</param>
        /// <param name="subQuery">The new subQuery.</param>
        public static void AddToQuery(this UriBuilder uriBuilder, string subQuery)
        {
            // Leading '?' and '&' are trimmed from both parts so the join never yields "??" or
            // "&&". For example, "?a=1" plus "&b=2" gives "a=1&b=2". Trailing separators are kept,
            // and a null subQuery throws.
            uriBuilder.Query = String.IsNullOrEmpty(uriBuilder.Query)
                                   ? subQuery.TrimStart(CharsToTrim)
                                   : uriBuilder.Query.TrimStart(CharsToTrim) + "&" + subQuery.TrimStart(CharsToTrim);
        }

        /// <summary>
        /// This extension will create a new url instance by combine the uri and query into a Uri object.
        /// </summary>
        /// <param name="uriBuilder">The uriBuilder.</param>
        /// <param name="uri">The uri.</param>
        /// <param name="query">The query.</param>
        /// <returns>A uri string value.</returns>
        public static string CreateUrl(this UriBuilder uriBuilder, string uri, string query)
        {
            // The receiver is not used, and the result is built only from uri and query. A uri
            // without a scheme gets http from UriBuilder.
            var builder = new UriBuilder(uri.TrimStart(CharsToTrim));
            builder.AddToQuery(query);
            return builder.Uri.AbsoluteUri;
        }
    }
}
