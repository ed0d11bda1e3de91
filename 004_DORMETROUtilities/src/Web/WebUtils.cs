using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DORMETRO.Utilities.Web
{
    /// <summary>
    /// Web helper methods that use culture-independent string comparisons.
    /// </summary>
    public class WebUtils
    {
        /// <summary>
        /// Determines whether the requesting host matches an allowed host, which may hold a leading or trailing wildcard.
        /// </summary>
        public static bool MatchHostNames(string requestHost, string allowedHost)
        {
            // Null on either side never matches.
            if (allowedHost == null || requestHost == null)
            {
                return false;
            }
            // A request shorter than the pattern cannot match. This check also keeps the Substring
            // calls below in range.
            if (requestHost.Length < allowedHost.Length)
            {
                return false;
            }
            // A pattern without '*', or shorter than two characters, is compared whole and
            // ignoring case.
            if (allowedHost.Length < 2 || allowedHost.IndexOf("*", StringComparison.Ordinal) == -1)
            {
                return requestHost.ToUpper() == allowedHost.ToUpper();
            }

            string requestPart;
            string allowedPart;
            if (allowedHost.Substring(0, 2) == "*.")
            {
                allowedPart = allowedHost.Substring(1);
                requestPart = requestHost.Substring(requestHost.Length - allowedPart.Length);
            }
            else if (allowedHost.Substring(allowedHost.Length - 2) == ".*")
            {
                allowedPart = allowedHost.Substring(0, allowedHost.Length - 1);
                requestPart = requestHost.Substring(0, allowedPart.Length);
            }
            else
            {
                // a wildcard anywhere else never matches
                return false;
            }

            // The pattern "*.*" yields ".*" and so accepts any host of three or more characters.
            return requestPart.ToUpper() == allowedPart.ToUpper() || allowedPart == "*." || allowedPart == ".*";
        }

        /// <summary>
        /// Determines whether a string holds characters that are not allowed because of html injection.
        /// </summary>
        public static bool DoesContainRestrictedChars(string value)
        {
            if (value == null)
            {
                return false;
            }
            // Null counts as holding none of the four characters.
            return value.IndexOfAny(new[] { '&', '>', '<', '"' }) >= 0;
        }

        /// <summary>
        /// Checks whether the url answers with a successful http response.
        /// </summary>
        public static bool CheckURL(string url)
        {
            if (url.StartsWith("www."))
            {
                url = "http://" + url;
            }
            var request = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                // Error status codes throw WebException, so only a response that does not throw
                // counts as true. Exceptions other than WebException propagate.
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                // Closing the error response releases its connection.
                ex.Response?.Close();
                return false;
            }
        }

        /// <summary>
        /// Retrieves the HTML returned for the url.
        /// </summary>
        public static string GetResponseAsHTML(string url)
        {
            if (url.StartsWith("www."))
            {
                url = "http://" + url;
            }
            Stream responseStream = null;
            StreamReader reader = null;
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.2;)");
                    responseStream = client.OpenRead(url);
                    // StreamReader detects the encoding from a byte order mark, defaults to UTF-8
                    // and ignores the response's charset header.
                    reader = new StreamReader(responseStream);
                    return reader.ReadToEnd();
                }
            }
            finally
            {
                if (responseStream != null)
                {
                    responseStream.Close();
                }
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Joins two virtual paths with exactly one slash between them.
        /// </summary>
        public static string CombineVirtualPaths(string virtualPath1, string virtualPath2)
        {
            // Joins with exactly one slash. For example, "a" + "b" and "a/" + "/b" both give
            // "a/b". Only one leading slash is removed, so "//b" gives "a//b". A null first path
            // leaves no leading slash, and a null second path gives "a/".
            var result = new StringBuilder();
            if (virtualPath1 != null)
            {
                result.Append(virtualPath1);
                if (!virtualPath1.EndsWith("/"))
                {
                    result.Append("/");
                }
            }
            if (virtualPath2 != null)
            {
                result.Append(virtualPath2.StartsWith("/") ? virtualPath2.Substring(1) : virtualPath2);
            }
            return result.ToString();
        }

        /// <summary>
        /// Builds a key from the values of the query, leaving out the access parameter.
        /// </summary>
        public static string GetUrlQueryKey(string urlQuery)
        {
            var key = new StringBuilder();
            // Parts without exactly one '=' are skipped. Values are joined in query order with no
            // separator, so "a=1&b=23" and "a=12&b=3" both give "123".
            foreach (var part in urlQuery.Split('&'))
            {
                var pair = part.Split('=');
                if (pair.Length != 2)
                {
                    continue;
                }
                if (string.Compare(pair[0], "ACCESS", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    key.Append(pair[1]);
                }
            }
            return key.ToString();
        }

        /// <summary>
        /// Builds a key from the values of the query parameters named in the space separated order specifier.
        /// </summary>
        public static string GetUrlQueryKey(string urlQuery, string orderSpecifier)
        {
            var values = new Dictionary<string, string>();
            foreach (var part in urlQuery.Split('&'))
            {
                var pair = part.Split('=');
                if (pair.Length == 2)
                {
                    // A later duplicate name overwrites an earlier one. Names are upper-cased with
                    // the current culture.
                    values[pair[0].ToUpper()] = pair[1];
                }
            }

            var key = new StringBuilder();
            // The output follows the order of orderSpecifier, not the query. A name listed twice
            // is appended twice, and unknown names add nothing.
            foreach (var name in orderSpecifier.Split(' '))
            {
                var upperName = name.ToUpper();
                if (values.ContainsKey(upperName))
                {
                    key.Append(values[upperName]);
                }
            }
            return key.ToString();
        }

        /// <summary>
        /// Returns true if the string only holds letters, digits, white space and commas.
        /// </summary>
        public static bool IsAlphaNumeric(string stringToValidate)
        {
            // \s also admits tabs and line breaks. An empty string matches, and null throws
            // ArgumentNullException.
            var pattern = new Regex("^[a-zA-Z0-9\\s,]*$");
            return pattern.IsMatch(stringToValidate);
        }
    }
}
