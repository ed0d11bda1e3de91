/*
 * Exercises the desktop client's parsing, launch-link, signing and logging helpers without a
 * window. Popup option strings go through ParamParser into typed values, own-protocol launch links
 * become web URLs with their launch signature, requests and session cookies are signed with
 * HMAC-SHA256, log text is AES-encrypted, and running-process names are deduplicated and checked
 * against the forbidden list. Each fact builds its own objects and needs no setup or call order.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using DORMETRO.Encryption;
using DORMETRO.QSB4WindowsDesktop;
using DORMETRO.QSB4WindowsDesktop.Parsing;
using DORMETRO.QSB4WindowsDesktop.Security;
using DORMETRO.QSB4WindowsDesktop.Source.Utils;
using DORMETRO.QSB4WindowsDesktop.Utils;
using Xunit;

namespace DORMETRO.Tests
{
    /// <summary>
    /// The program's classes that touch no WPF type, which load under Mono.
    /// </summary>
    public class DesktopTests
    {
        [Fact]
        public void PopupOptionsParseIntoPixelsPercentagesAndText()
        {
            // A value runs from the first '=' to the next space, so the URL keeps its own '=' and
            // '?'. Quoted values may hold spaces and colons and lose their quotes. "top" appears
            // twice, and the later 7% replaces 5%.
            var values = new ParamParser("href=https://example.com/a?b=1 top=5% left=120 width=50% height=800px resizable='true' title=\"a  b: c\" top=7%").Parse();
            Assert.Equal("https://example.com/a?b=1", values["href"].StringValue);
            Assert.False(values["href"].IsInt);
            Assert.True(values["top"].IsInt && values["top"].IsPercentage);
            Assert.Equal(7, values["top"].IntValue);
            Assert.True(values["left"].IsInt);
            Assert.False(values["left"].IsPercentage);
            Assert.Equal(120, values["left"].IntValue);
            // Only digits, optionally followed by '%', count as a number. A "px" suffix leaves the
            // value as plain text.
            Assert.False(values["height"].IsInt);
            Assert.Equal("800px", values["height"].StringValue);
            Assert.Equal("true", values["resizable"].StringValue);
            Assert.Equal("a  b: c", values["title"].StringValue);
            // Seven distinct keys: href, top, left, width, height, resizable and title. The
            // repeated "top" replaces the earlier entry instead of adding one.
            Assert.Equal(7, values.Count);
        }

        [Fact]
        public void MalformedOptionsGiveAParseExceptionAtTheIndex()
        {
            var missingEquals = Assert.Throws<ParseException>(() => new ParamParser("width=5 height").Parse());
            // "width=5 height" is 14 characters long, so the error points just past the input's
            // end, where '=' was expected after "height".
            Assert.Equal(14, missingEquals.Index);
            Assert.Equal("=", missingEquals.LookingFor);

            var unclosed = Assert.Throws<ParseException>(() => new ParamParser("title='open").Parse());
            // "title='open" is 11 characters long, so the missing closing quote is reported at the
            // end of the input.
            Assert.Equal(11, unclosed.Index);

            // A key followed only by '=' and a space gets an empty string rather than an error.
            Assert.Equal(string.Empty, new ParamParser("width=5 title= ").Parse()["title"].StringValue);
            Assert.Empty(new ParamParser(" ").Parse());
            // Whitespace-only and null input both give an empty result instead of throwing.
            Assert.Empty(new ParamParser(null).Parse());
        }

        [Fact]
        public void LaunchLinksInTheOwnProtocolStandForHttpAndCarryTheLaunchSignature()
        {
            // "qsbs" maps to https and "qsb" to http. The query is kept exactly as given, while
            // LaunchSig is percent-decoded, so "%2B" becomes '+'.
            var secure = new QmsbUri("qsbs://exam.example.com/start?x=1&launchSig=ab%2Bc");
            Assert.Equal(ActivationKind.Protocol, secure.ActivationKind);
            Assert.Equal("https://exam.example.com/start?x=1&launchSig=ab%2Bc", secure.Uri.AbsoluteUri);
            Assert.Equal("ab+c", secure.LaunchSig);

            var plain = new QmsbUri("qsb://exam.example.com:8080/start");
            Assert.Equal(ActivationKind.Protocol, plain.ActivationKind);
            Assert.Equal("http://exam.example.com:8080/start", plain.Uri.AbsoluteUri);
            // The port is kept, and a link with no launchSig parameter gives null.
            Assert.Null(plain.LaunchSig);

            var web = new QmsbUri("https://exam.example.com/start?launchSig=s");
            // An ordinary https link counts as a Launch activation, not a Protocol one, but its
            // launchSig is still read.
            Assert.Equal(ActivationKind.Launch, web.ActivationKind);
            Assert.Equal("https://exam.example.com/start?launchSig=s", web.Uri.AbsoluteUri);
            Assert.Equal("s", web.LaunchSig);
        }

        [Fact]
        public void RequestsAndSessionsAreSignedWithHmacSha256()
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("HMAC_KEY_PLACEHOLDER")))
            {
                // The expected value is computed directly with HMACSHA256 over UTF-8 bytes and
                // Base64-encoded, so Sign must encode the '€' as UTF-8 too.
                Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("9.13/path€"))), HmacSha256.Sign("9.13/path€"));
            }

            var time = new DateTime(2026, 12, 14, 9, 30, 0, DateTimeKind.Utc);
            var session = new SecurityProtocolSessionV2("6.1.64", time, "machine_1", "exam.example.com", "sig");
            // The signature follows the last '|'. Base64 never contains '|', so LastIndexOf splits
            // the cookie cleanly even if a field did.
            var signatureAt = session.CookieValue.LastIndexOf('|');
            var fields = session.CookieValue.Substring(0, signatureAt);
            // Fields appear in constructor order, and the UTC time is written to the second with a
            // trailing 'Z'.
            Assert.Equal(new[] { "6.1.64", "2026-12-14T09:30:00Z", "machine_1", "exam.example.com", "sig" }, fields.Split('|'));
            // The signature covers exactly the joined field text, without the '|' that separates
            // it from the signature.
            Assert.Equal(HmacSha256.Sign(fields), session.CookieValue.Substring(signatureAt + 1));
        }

        [Fact]
        public void LogMessagesAreEncryptedWithAes()
        {
            const string message = "Navigation to https://example.com/é€ 漢字 failed";
            var encrypted = Util.EncryptMessage(message);
            Assert.DoesNotContain("example", encrypted);
            // Decrypting with this password and salt proves EncryptMessage uses exactly that AES
            // pair.
            Assert.Equal(message, new AesCryptoTask("LOG_PASSWORD_PLACEHOLDER", "TE3BH7NLBMQnEIrPSGlYFk==").Decrypt(encrypted));
        }

        [Fact]
        public void RunningProcessNamesAreMadeUniqueSortedAndLookedUpInLowerCase()
        {
            // Unique drops the repeated "slack", and Sorted orders the rest alphabetically.
            Assert.Equal(new[] { "anydesk", "python", "slack" }, new[] { "slack", "anydesk", "python", "slack" }.Unique().Sorted());

            var forbidden = new ForbiddenProcessList().forbiddenProcesses;
            // Keys are lower-case process names and values are display names. The lookup is
            // case-sensitive, so callers must lower-case a name before checking it.
            Assert.Equal("Powershell", forbidden["powershell"]);
            Assert.False(forbidden.ContainsKey("PowerShell"));
            Assert.False(forbidden.ContainsKey("notepad"));
        }
    }
}
