using System;
using System.Globalization;

namespace DORMETRO.QSB4WindowsDesktop.Security
{
    /// <summary>
    /// The session cookie of security protocol V2: the launch's fields, separated by '|', followed
    /// by their HmacSha256 signature.
    /// </summary>
    public class SecurityProtocolSessionV2
    {
        public SecurityProtocolSessionV2(string appVersion, DateTime utcNow, string machineId, string host, string launchSig)
        {
            var fields = string.Join("|", appVersion, utcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), machineId, host, launchSig ?? string.Empty);
            CookieValue = fields + "|" + HmacSha256.Sign(fields);
        }

        public string CookieName => "QSB-Session-V2";

        public string CookieValue { get; }
    }
}
