using DORMETRO.Encryption;

namespace DORMETRO.QSB4WindowsDesktop.Utils
{
    public static class Util
    {
        private const string LogPassword = "LOG_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Base64 of 16 bytes, as RsaWithAesCryptoTask makes its salts.
        /// </summary>
        private const string LogSalt = "TE9HX1NBTFRfUExDSExEUg==";

        /// <summary>
        /// Encrypts a log message with AES; any text, in any language, can be encrypted.
        /// </summary>
        public static string EncryptMessage(string message)
        {
            return new AesCryptoTask(LogPassword, LogSalt).Encrypt(message);
        }
    }
}
