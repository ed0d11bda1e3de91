using System;
using System.Security.Cryptography;
using System.Text;

namespace DORMETRO.QSB4WindowsDesktop.Security
{
    public static class HmacSha256
    {
        private const string Key = "HMAC_KEY_PLACEHOLDER";

        /// <summary>
        /// The HMAC-SHA256 of the text's UTF-8 bytes, in base64.
        /// </summary>
        public static string Sign(string text)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
