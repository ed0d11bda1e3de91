/*
 * Tests the shared helpers in DORMETRO.Utilities: CSV building with the culture's separator,
 * WeirdTF8Encoding, ZoneDateTime and Windows-to-IANA zone mapping, version reading, URL building,
 * the XML and CDATA helpers, and the two WebUtils classes, which are checked side by side for
 * identical behaviour. Most facts are self-contained. The customer ID test sets the static
 * HttpContext.Current and clears it in a finally block. The page-reading test runs a background
 * HttpListener thread on a free loopback port that answers exactly four requests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using System.Xml.Serialization;
using DORMETRO.Utilities;
using DORMETRO.Utilities.CSV;
using DORMETRO.Utilities.Encoding;
using DORMETRO.Utilities.Timezones;
using DORMETRO.Utilities.Versioning;
using DORMETRO.Utilities.Web;
using DORMETRO.Utilities.Xml;
using Xunit;

namespace DORMETRO.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void CsvJoinsRowsByLinesAndLeavesOutEmptyRows()
        {
            var csv = new Csv();
            var first = new CsvRow(CultureInfo.InvariantCulture);
            first.AddValue("a");
            first.AddValue(1);
            csv.AddRow(first);
            csv.AddRow(new CsvRow(CultureInfo.InvariantCulture));
            var second = new CsvRow(CultureInfo.InvariantCulture);
            second.AddValue("b");
            second.AddValue(null);
            csv.AddRow(second);

            // The empty row is skipped, a null value becomes an empty field, and every row,
            // including the last, ends with Environment.NewLine.
            Assert.Equal("a,1" + Environment.NewLine + "b," + Environment.NewLine, csv.ToString());
            // Sixteen-digit numbers are returned with a leading apostrophe.
            Assert.Equal("'1234567890123456", Csv.Format16DigitNumber("1234567890123456"));
        }

        [Fact]
        public void CsvQuotesValuesThatNeedItForTheCulturesSeparator()
        {
            // Dutch uses ';' as its list separator, so ';' forces quotes here while ',' does not.
            var dutch = new CsvRow(new CultureInfo("nl-NL"));
            dutch.AddValue("a;b");
            dutch.AddValue("a,b");
            dutch.AddValue("say \"hi\"");
            dutch.AddValue("two\nlines");
            dutch.AddValue(" edge");
            dutch.AddValue("edge ");
            // A separator, a quote (written twice inside the field), a newline, or a leading or
            // trailing space all put the field in quotes.
            Assert.Equal("\"a;b\";a,b;\"say \"\"hi\"\"\";\"two\nlines\";\" edge\";\"edge \"", dutch.ToString());

            var english = new CsvRow(new CultureInfo("en-US"));
            english.AddValue("a;b");
            english.AddValue("a,b");
            // For en-US the roles swap: ',' forces quotes and ';' is written as it is.
            Assert.Equal("a;b,\"a,b\"", english.ToString());
        }

        [Fact]
        public void WeirdTF8EncodingRoundTripsTextWithNonAsciiLetters()
        {
            var encoding = new WeirdTF8Encoding();
            var encoded = encoding.Encode("café €");
            // Non-ASCII letters change on encoding, and Decode restores the original text.
            Assert.NotEqual("café €", encoded);
            Assert.Equal("café €", encoding.Decode(encoded));

            Assert.Null(encoding.Encode(null));
            Assert.Null(encoding.Decode(DBNull.Value));
            // A null input stays null and DBNull decodes to null. Values that are not strings pass
            // through unchanged.
            Assert.Equal(42, encoding.Encode(42));
            Assert.Equal(42, encoding.Decode(42));

            var collection = new object[] { encoded, 7, null };
            // The array is rewritten in place: the string is decoded, while the number and the
            // null are left alone.
            encoding.DecodeObjects(collection);
            Assert.Equal(new object[] { "café €", 7, null }, collection);
        }

        private class Record
        {
            public string Name { get; set; }
            public string ReadOnly { get; } = "é";
            public int Number { get; set; } = 3;
            internal string Hidden { get; set; } = "é";
        }

        [Fact]
        public void WeirdTF8EncodingTouchesOnlyWritablePublicStringProperties()
        {
            var encoding = new WeirdTF8Encoding();
            var record = new Record { Name = "é" };
            // Only Name changes. The getter-only, internal and int properties are skipped.
            encoding.EncodeProperties(record);
            Assert.Equal(encoding.Encode("é"), record.Name);
            Assert.Equal("é", record.ReadOnly);
            Assert.Equal("é", record.Hidden);
            Assert.Equal(3, record.Number);

            encoding.DecodeProperties(record);
            Assert.Equal("é", record.Name);
        }

        [Fact]
        public void ZoneDateTimeConvertsALocalTimeInANamedZoneToUtcAndBack()
        {
            var local = new DateTime(2024, 1, 15, 12, 0, 0);
            var zoned = new ZoneDateTime("Europe/Amsterdam", local);
            // Amsterdam is UTC+1 in standard time, so 12:00 local becomes 11:00 UTC.
            Assert.Equal(new DateTime(2024, 1, 15, 11, 0, 0), zoned.UtcDateTime);
            Assert.Equal(local, zoned.LocalDateTime);
            Assert.Equal("Europe/Amsterdam", zoned.TimeZoneName);

            // Changing the zone keeps the UTC instant and recomputes local time: 11:00 UTC is
            // 06:00 in New York at UTC−5.
            zoned.TimeZoneName = "America/New_York";
            Assert.Equal(new DateTime(2024, 1, 15, 6, 0, 0), zoned.LocalDateTime);
            zoned.LocalDateTime = new DateTime(2024, 7, 1, 8, 0, 0);
            // Setting local time uses the zone's daylight offset, UTC−4, so 08:00 becomes 12:00
            // UTC.
            Assert.Equal(new DateTime(2024, 7, 1, 12, 0, 0), zoned.UtcDateTime);
            zoned.LocalDateTime = new DateTime(2024, 7, 1, 9, 0, 0, DateTimeKind.Local);
            // A value marked as Local is still read as wall-clock time in the object's own zone,
            // not the machine's, so 09:00 becomes 13:00 UTC.
            Assert.Equal(new DateTime(2024, 7, 1, 13, 0, 0), zoned.UtcDateTime);
        }

        [Fact]
        public void ZoneDateTimeOperatorsWorkOnUtcAndRejectNull()
        {
            var earlier = new ZoneDateTime(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            var later = new ZoneDateTime(TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo"), new DateTime(2024, 1, 1, 12, 0, 0));
            // Tokyo 12:00 is 03:00 UTC, and subtraction works on UTC, giving three hours.
            Assert.Equal(TimeSpan.FromHours(3), later - earlier);

            var moved = later + TimeSpan.FromHours(1);
            Assert.Equal(later.UtcDateTime.AddHours(1), moved.UtcDateTime);
            // Adding a TimeSpan moves the UTC instant and keeps the zone.
            Assert.Equal("Asia/Tokyo", moved.TimeZoneName);

            Assert.Throws<ArgumentNullException>(() => earlier - null);
            Assert.Throws<ArgumentNullException>(() => null - earlier);
            Assert.Throws<ArgumentNullException>(() => (ZoneDateTime)null + TimeSpan.Zero);
        }

        [Fact]
        public void TimezoneConvertMapsWindowsAndIanaIds()
        {
            ITimezoneConvert convert = new TimezoneConvert();
            Assert.Equal("America/New_York", convert.WindowsToIana("Eastern Standard Time"));
            Assert.Equal("Eastern Standard Time", convert.IanaToWindows("America/New_York"));
            // A country code picks the zone for that territory instead of the default mapping.
            Assert.Equal("America/Toronto", convert.WindowsToIana("Eastern Standard Time", "CA"));

            var ianas = convert.WindowsToIanas("W. Europe Standard Time").ToList();
            Assert.Contains("Europe/Amsterdam", ianas);
            Assert.Contains("Europe/Berlin", ianas);
            // A Windows zone maps to several IANA zones, but only to those with the same rules, so
            // London is not among them.
            Assert.DoesNotContain("Europe/London", ianas);

            Assert.True(convert.IsValidWindowsTimezoneName("Tokyo Standard Time"));
            Assert.False(convert.IsValidWindowsTimezoneName("Nowhere Standard Time"));
            Assert.True(convert.IsValidIanaTimezoneName("Asia/Tokyo"));
            Assert.False(convert.IsValidIanaTimezoneName("Nowhere/Place"));
            Assert.Contains("Tokyo Standard Time", convert.GetWindowsTimeZoneNames());
            Assert.Contains("Asia/Tokyo", convert.GetIanaTimeZoneNames());

            Assert.Equal(TimeSpan.FromHours(9), convert.GetTimeZoneInfo("Tokyo Standard Time").BaseUtcOffset);
            // GetTimeZoneInfo accepts both Windows and IANA IDs.
            Assert.Equal(TimeSpan.FromHours(9), convert.GetTimeZoneInfo("Asia/Tokyo").BaseUtcOffset);

            Assert.Null(convert.WindowsToIana("Nowhere Standard Time"));
            // Unknown names give null instead of throwing.
            Assert.Null(convert.IanaToWindows("Nowhere/Place"));
        }

        [Fact]
        public void VersionProviderReadsTheVersionsTheBuildWrote()
        {
            var assembly = typeof(VersionProvider).Assembly;
            var provider = new VersionProvider();
            // The expected versions are read straight from the assembly attributes that the build
            // writes.
            Assert.Equal(assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version, provider.GetAssemblyVersion(typeof(VersionProvider)));
            Assert.Equal(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion, provider.GetProductVersion(typeof(VersionProvider)));
        }

        [Fact]
        public void UriBuilderExtensionsAppendToTheQuery()
        {
            var builder = new UriBuilder("http://example.com/page");
            // A leading '?' starts the query, and a later '&' part is appended to it.
            builder.AddToQuery("?a=1");
            Assert.Equal("http://example.com/page?a=1", builder.Uri.AbsoluteUri);
            builder.AddToQuery("&b=2");
            Assert.Equal("http://example.com/page?a=1&b=2", builder.Uri.AbsoluteUri);

            // The '?' in front of the base URL is dropped, and the '&x=1' part becomes the start
            // of the query.
            Assert.Equal("http://example.com/page?x=1", new UriBuilder().CreateUrl("?http://example.com/page", "&x=1"));
        }

        [Fact]
        public void BothWebUtilsMatchHostNamesTheSameWay()
        {
            // The same checks run against both WebUtils classes to prove they match in behaviour.
            Func<string, string, bool>[] matchers = { Utilities.Web.WebUtils.MatchHostNames, Utilities.WebUtils.MatchHostNames };
            foreach (var match in matchers)
            {
                Assert.True(match("www.example.com", "*.example.com"));
                Assert.False(match("www.example.org", "*.example.com"));
                Assert.True(match("example.org", "example.*"));
                Assert.False(match("sample.org", "example.*"));
                Assert.False(match("www.example.com", "www.*.com"));
                // "*.example.com" needs at least one label before "example.com", and a '*' in the
                // middle of a pattern matches nothing.
                Assert.False(match("a.com", "*.example.com"));
                Assert.True(match("WWW.Example.COM", "www.example.com"));
                Assert.False(match("www.example.com", "www.example.org"));
                // Hosts compare without case, and a null host never matches.
                Assert.False(match(null, "*.example.com"));
            }
        }

        [Fact]
        public void BothWebUtilsHandleTextTheSameWay()
        {
            Assert.True(Utilities.Web.WebUtils.DoesContainRestrictedChars("a<b"));
            Assert.True(Utilities.WebUtils.DoesContainRestrictedChars("a&b"));
            Assert.False(Utilities.Web.WebUtils.DoesContainRestrictedChars(null));
            Assert.False(Utilities.WebUtils.DoesContainRestrictedChars("plain"));

            // Exactly one '/' is kept between the parts. A null first part gives the second part
            // without its leading '/'.
            Assert.Equal("a/b", Utilities.Web.WebUtils.CombineVirtualPaths("a/", "/b"));
            Assert.Equal("a/b", Utilities.WebUtils.CombineVirtualPaths("a", "b"));
            Assert.Equal("b", Utilities.WebUtils.CombineVirtualPaths(null, "/b"));

            // Without a key list, the values of "a" and "b" are joined, and "access" and a part
            // without '=' add nothing.
            Assert.Equal("12", Utilities.Web.WebUtils.GetUrlQueryKey("a=1&access=x&b=2&broken"));
            Assert.Equal("12", Utilities.WebUtils.GetUrlQueryKey("a=1&ACCESS=x&b=2"));
            // With a key list, values follow the list's order and keys match without case, so "B
            // a" gives "21". A key that is absent adds nothing.
            Assert.Equal("21", Utilities.Web.WebUtils.GetUrlQueryKey("a=1&b=2&c=3", "B a"));
            Assert.Equal("3", Utilities.WebUtils.GetUrlQueryKey("a=1&b=2&c=3", "c missing"));

            // Spaces and commas count as allowed, but a hyphen does not.
            Assert.True(Utilities.Web.WebUtils.IsAlphaNumeric("abc 123,x"));
            Assert.False(Utilities.WebUtils.IsAlphaNumeric("abc-123"));
        }

        [Fact]
        public void BothWebUtilsReadAPageFromALocalServer()
        {
            var port = FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var server = new Thread(() =>
                {
                    try
                    {
                        // Four requests are expected: one for each of the two CheckURL calls and
                        // one for each of the two GetResponseAsHTML calls.
                        for (var i = 0; i < 4; i++)
                        {
                            var context = listener.GetContext();
                            var body = Encoding.UTF8.GetBytes("<html>" + context.Request.Url.AbsolutePath + "</html>");
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        // the test stopped the listener before all requests came
                    }
                }) { IsBackground = true };
                server.Start();

                var url = $"http://127.0.0.1:{port}/page";
                Assert.True(Utilities.Web.WebUtils.CheckURL(url));
                Assert.True(Utilities.WebUtils.CheckURL(url));
                Assert.Equal("<html>/page</html>", Utilities.Web.WebUtils.GetResponseAsHTML(url));
                Assert.Equal("<html>/page</html>", Utilities.WebUtils.GetResponseAsHTML(url));
                // A join within five seconds shows that all four requests reached the server.
                Assert.True(server.Join(5000));
            }

            var closed = $"http://127.0.0.1:{FreePort()}/";
            // The port was released again, so nothing listens there and CheckURL returns false.
            Assert.False(Utilities.Web.WebUtils.CheckURL(closed));
            Assert.False(Utilities.WebUtils.CheckURL(closed));
        }

        internal static int FreePort()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped before
            // returning, so the caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void GetCustomerIdReadsTheRequestThenTheSession()
        {
            try
            {
                // Outside a request there is no application cache and the install path is empty,
                // but the runtime cache is still returned.
                Assert.Null(Utilities.WebUtils.GetWebApplicationCache());
                Assert.Equal(string.Empty, Utilities.WebUtils.GetInstallPath());
                Assert.NotNull(Utilities.WebUtils.GetRuntimeCache());

                HttpContext.Current = NewContext("customerid=fromRequest", "fromSession");
                // The query string value wins over the session value.
                Assert.Equal("fromRequest", Utilities.WebUtils.GetCustomerId());
                Assert.NotNull(Utilities.WebUtils.GetWebApplicationCache());

                HttpContext.Current = NewContext(string.Empty, "fromSession");
                Assert.Equal("fromSession", Utilities.WebUtils.GetCustomerId());

                HttpContext.Current = NewContext(string.Empty, null);
                // With neither source, the result is an empty string, not null.
                Assert.Equal(string.Empty, Utilities.WebUtils.GetCustomerId());
            }
            finally
            {
                // HttpContext.Current is static, so it is cleared even when an assertion fails.
                HttpContext.Current = null;
            }
        }

        private static HttpContext NewContext(string query, string sessionCustomerId)
        {
            // A fake request with the given query string and a response that writes into memory.
            var context = new HttpContext(new HttpRequest(string.Empty, "http://localhost/page", query), new HttpResponse(new StringWriter()));
            var items = new SessionStateItemCollection();
            if (sessionCustomerId != null)
            {
                items["customerid"] = sessionCustomerId;
            }
            var session = new HttpSessionStateContainer("id", items, new HttpStaticObjectsCollection(), 10, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            // Attaching an in-process session container makes context.Session usable without a web
            // server.
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            return context;
        }

        /// <summary>
        /// XmlSerializer needs a public type with public properties.
        /// </summary>
        public class Question
        {
            public CDATA Text { get; set; }
        }

        [Fact]
        public void XmlUtilBuildsCDataAndReadsNodes()
        {
            Assert.Null(XmlUtil.GetCDATASection(null));
            Assert.Equal("<![CDATA[a<b]]>", XmlUtil.GetCDATASection("a<b").OuterXml);

            Assert.Equal("<q><![CDATA[x & y]]></q>", XmlUtil.GetCDataElement("q", "x & y").OuterXml);
            // Empty content gives a self-closing element, with its attributes in the order given.
            Assert.Equal("<q id=\"1\" lang=\"nl\" />", XmlUtil.GetCDataElement("q", string.Empty, new[] { new AttributeContainer("id", "1"), new AttributeContainer("lang", "nl") }).OuterXml);
            // Wraps the expression in an XPath translate that upper-cases ASCII letters, so
            // comparisons can ignore case.
            Assert.Equal("translate(@name, 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')", XmlUtil.UCaseTranslation("@name"));

            var doc = new XmlDocument();
            doc.LoadXml("<r><s>text</s><t>True</t><e /></r>");
            Assert.Equal("text", XmlUtil.GetNodeStringValue(doc.SelectSingleNode("/r/s")));
            Assert.Equal(string.Empty, XmlUtil.GetNodeStringValue(null));
            Assert.True(XmlUtil.GetNodeBoolValue(doc.SelectSingleNode("/r/t"), false));
            // The empty element has no value to parse, so the default true comes back. A null node
            // gives the default as well.
            Assert.True(XmlUtil.GetNodeBoolValue(doc.SelectSingleNode("/r/e"), true));
            Assert.False(XmlUtil.GetNodeBoolValue(null, false));

            var formatted = XmlUtil.GetFormattedXML(doc.DocumentElement);
            // Children are indented by two spaces. The split accepts both line ending styles, so
            // the check does not depend on the platform.
            Assert.Equal(new[] { "<r>", "  <s>text</s>", "  <t>True</t>", "  <e />", "</r>" }, formatted.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
        }

        [Fact]
        public void CDataMembersSerializeAsCDataAndReadBack()
        {
            var serializer = new XmlSerializer(typeof(Question));
            var writer = new StringWriter();
            serializer.Serialize(writer, new Question { Text = new CDATA("a < b & c") });
            // A CDATA member is written as a CDATA section, so '<' and '&' stay unescaped.
            Assert.Contains("<Text><![CDATA[a < b & c]]></Text>", writer.ToString());

            var read = (Question)serializer.Deserialize(new StringReader(writer.ToString()));
            // Reading back gives the raw text through InnerText.
            Assert.Equal("a < b & c", read.Text.InnerText);
        }
    }
}
