using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Collections.Generic;

namespace DORMETRO.Utilities
{
    /// <summary>
    /// Most methods read HttpContext.Current, so they need a live request. Outside one they return
    /// null or empty, or throw.
    /// </summary>
    public class WebUtils
    {
        /// <summary>
        /// These are mutable statics, so assigning one changes the key for every later call in the
        /// process.
        /// </summary>
        public static string CustomerIdKey = "customerid";
        public static string CustomerIdCookieNameKey = "QM_CUSTCOOKIE"; 
        
        /// <summary>
        /// This function retrieves the customerid, first from the URL and then from Session
        /// </summary>
        /// <returns>Customerid</returns>
        public static string GetCustomerId()
        {
            string customerId;
            
            // The Request indexer searches query string, form, cookies and server variables, so
            // any of these wins over Session. An empty value falls through to Session. This throws
            // NullReferenceException outside a request.
            if (!string.IsNullOrEmpty(HttpContext.Current.Request[CustomerIdKey]))
            {
                customerId = HttpContext.Current.Request[CustomerIdKey];
            }
            else if ((HttpContext.Current.Session != null) && (HttpContext.Current.Session[CustomerIdKey] != null))
            {
                // Session is null when session state is off for the handler, which is why it is
                // checked.
                customerId = HttpContext.Current.Session[CustomerIdKey].ToString();
            }
            else
            {
                // Returns an empty string, never null, when no customer id is found.
                return string.Empty;
            }
            return customerId;
        }

        /// <summary>
        /// Method to get the web application cache.
        /// </summary>
        /// <returns>Web application cache.</returns>
        public static Cache GetWebApplicationCache()
        {
            // HttpContext.Current is null outside a request, as in a scheduled job, so callers
            // must handle a null cache.
            if (HttpContext.Current == null)//We do have scheduled job
            {
                return null;
            }
            else
            {
                return HttpContext.Current.Cache;
            }
        }

        /// <summary>
        /// Method to get the runtime cache.
        /// </summary>
        /// <returns>Runtime cache.</returns>
        public static Cache GetRuntimeCache()
        {
            // HttpRuntime.Cache is the same application cache and is available without a request.
            return HttpRuntime.Cache;
        }

        /// <summary>
        /// Method to get the physical installation path of the DORMETRO application
        /// </summary>
        /// <returns>Installation path of the application</returns>
        public static string GetInstallPath()
        {
            string instPath = string.Empty;
            if (HttpContext.Current!=null)
            {
                // Stays empty outside a request.
                instPath = HttpContext.Current.Server.MapPath("~/");
            }
            return instPath;
        }

        /// <summary>
        /// Method to determine if the requesting host matches an allowedDomain, 
        /// which may include wildcards
        /// </summary>
        public static bool MatchHostNames(string requestHost, string allowedHost)
        {
            // Null on either side falls through to false.
            if (allowedHost!=null && requestHost!=null)
            {
                // A request shorter than the pattern cannot match. This also keeps the Substring
                // calls below in range.
                if (requestHost.Length < allowedHost.Length)
                {
                    return false;
                }
                // Without a wildcard, or with a pattern under two characters, the whole hosts are
                // compared ignoring case.
                if (allowedHost.IndexOf("*")==-1 || allowedHost.Length < 2)
                {
                    //No wildcards. Compare domains
                    return (requestHost.ToUpper() == allowedHost.ToUpper());
                }
                else
                {
                    string requestSubstr;
                    string allowedSubstr;

                    if (allowedHost.Substring(0, 2) == "*.")
                    {
                        requestSubstr = requestHost.Substring(requestHost.Length - allowedHost.Length + 1);
                        allowedSubstr = allowedHost.Substring(1);
                    }
                    else if (allowedHost.Substring(allowedHost.Length - 2) == ".*")
                    {
                        // For "example.*" (9 characters), the first 8 characters of the request
                        // are compared with "example.".
                        requestSubstr = requestHost.Substring(0, allowedHost.Length - 1);
                        allowedSubstr = allowedHost.Substring(0, allowedHost.Length - 1);
                    }
                    else
                    {
                        //wildcard is in invalid location. treat as no match
                        return false;
                    }

                    // The pattern "*.*" yields ".*" and accepts any host of three or more
                    // characters.
                    return (requestSubstr.ToUpper() == allowedSubstr.ToUpper()) || (allowedSubstr == "*.") || (allowedSubstr == ".*");
                }
            }           
            return false;
        }
        /// <summary>
        /// Determines whether a string contains any characters that are prohibited due to html injection concerns.
        /// </summary>
        public static bool DoesContainRestrictedChars(string value)
        {
            // Null is treated as having no restricted characters.
            return (value != null && (value.IndexOfAny(new char[] {'&','>','<','"'})>-1));
        }

        /// <summary>
        /// Check whether the url exists from http response
        /// </summary>
        /// <param name="url"></param>
        /// <returns>bool</returns>
        public static bool CheckURL(string url)
        {
            bool retVal = false;
            //if url is www.abc.com, fix the use to process
            if (url.StartsWith("www."))
            {
                url = "http://" + url;
            }
            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                // Error status codes throw WebException and leave retVal false. Closing the
                // response releases the connection.
                webRequest.GetResponse().Close();
                retVal = true;
            }
            catch (WebException ex)
            {
                // Closing the error response releases its connection. Exceptions other than
                // WebException propagate.
                ex.Response?.Close();
            }
            return retVal;
        }

        /// <summary>
        /// Method to retrieve the HTML from a web response
        /// </summary>
        /// <param name="url"></param>
        /// <returns>string</returns>
        public static string GetResponseAsHTML(string url)
        {
            //if url is www.abc.com, fix the use to process
            if (url.StartsWith("www."))
            {
                url = "http://" + url;
            }
            Stream strReceiveStream = null;
            StreamReader sr = null;
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 5.2;)");
                    strReceiveStream = webClient.OpenRead(url);
                    // StreamReader uses a byte order mark or UTF-8 and ignores the response's
                    // charset.
                    sr = new StreamReader(strReceiveStream);
                    return sr.ReadToEnd();
                }
            }
            finally
            {
                if (strReceiveStream != null)
                {
                    strReceiveStream.Close();
                }
                if (sr != null)
                {
                    sr.Close();
                }
            }
        }
        
        /// <summary>
        /// Combine virtual paths.
        /// </summary>
        /// <param name="virtualPath1">Path one.</param>
        /// <param name="virtualPath2">Path two.</param>
        /// <returns>Both paths combined.</returns>
        public static string CombineVirtualPaths(string virtualPath1, string virtualPath2)
        {
            // "a" + "b" and "a/" + "/b" both give "a/b". Only one leading slash of the second path
            // is removed.
            StringBuilder sb = new StringBuilder();
            if (virtualPath1 != null)
            {
                sb.Append(virtualPath1);
                if (!virtualPath1.EndsWith("/"))
                {
                    sb.Append("/");
                }
            }
            if (virtualPath2 != null)
            {
                sb.Append((virtualPath2.StartsWith("/")) ? virtualPath2.Substring(1) : virtualPath2);
            }
            return sb.ToString();
        }

        /// <summary>
        /// This method returns the URL query string from the complete URL query
        /// and excludes the access related parameters.
        /// </summary>
        /// <param name="urlQuery">Complete URL Query.</param>
        /// <returns>URL query key.</returns>
        public static string GetUrlQueryKey(string urlQuery)
        {
            // A null urlQuery throws. Values are joined without a separator, so different queries
            // can produce the same key.
            string[] queryStrgs = urlQuery.Split('&');
            StringBuilder sbQueryVals = new StringBuilder();
            foreach (var qrs in queryStrgs)
            {
                var queryPair = qrs.Split('=');
                // The name comparison ignores case using the current culture. Parts without
                // exactly one '=' are skipped.
                if (queryPair.Length == 2 && string.Compare(queryPair[0], "ACCESS", true) != 0)
                {
                    sbQueryVals.Append(queryPair[1]);
                }
            }
            return sbQueryVals.ToString();
        }

        /// <summary>
        /// This method returns the sub URL query string from the complete URL query based on the
        /// sub URL query specifier - either a single query string parameter or two parameters - and excludes the
        /// access related parameters.
        /// </summary>
        /// <param name="urlQuery">Complete URL Query.</param>
        /// <param name="orderSpecifier">Order specifier.</param>
        /// <returns>URL query key.</returns>
        public static string GetUrlQueryKey(string urlQuery, string orderSpecifier)
        {
            string[] queryStrgs = urlQuery.Split('&');
            Dictionary<string, string> queryVals = new Dictionary<string, string>();
            foreach (var qrs in queryStrgs)
            {
                var queryPair = qrs.Split('=');
                if (queryPair.Length == 2)
                {
                    // A later duplicate name overwrites an earlier one.
                    queryVals[queryPair[0].ToUpper()] = queryPair[1];
                }
            }
            StringBuilder sbQueryVals = new StringBuilder();
            // The key follows the order of orderSpecifier. A name repeated there is appended
            // twice.
            foreach (var otherQryString in orderSpecifier.Split(' '))
            {
                var key = otherQryString.ToUpper();
                if (queryVals.ContainsKey(key))
                {
                    sbQueryVals.Append(queryVals[key]);
                }
            }
            return sbQueryVals.ToString();
        }
        /// <summary>
        /// This method returns true if the input is alpha-numeric
        /// </summary>
        /// <param name="stringToValidate">String to validate.</param>
        /// <returns>True if the string only holds letters, digits, white space and commas.</returns>
        public static bool IsAlphaNumeric(string stringToValidate)
        {
            // \s admits tabs and line breaks. An empty string matches, and null throws.
            Regex rgx = new Regex("^[a-zA-Z0-9\\s,]*$");
            return rgx.IsMatch(stringToValidate);
        }
    }
}
