using System;
using System.Text;

namespace DORMETRO.Encryption
{
    /// <summary>
    /// Provides encryption and decryption services using the QSB algorithm
    /// </summary>
    [Obsolete("This algorithm is not FIPS compliant and should only be used for legacy support. Please use AesCryptoTask instead.")]
    public class QsbCryptoTask : ICryptoTask
    {
        private readonly string _key;

        /// <summary>
        /// Initializes an instance of QsbCryptoTask
        /// </summary>
        /// <param name="key">The key</param>
        public QsbCryptoTask(string key)
        {
            // A null or empty key falls back to a fixed default, so _key is never empty when
            // EncryptAndDecrypt indexes it.
            _key = string.IsNullOrEmpty(key) ? "QSB_DEFAULT_KEY_PLACEHOLDER" : key;
        }

        /// <summary>
        /// Encrypts the text using QSB algorithm
        /// </summary>
        /// <param name="plainText">The plain text to encrypt</param>
        /// <returns>The encrypted text</returns>
        /// <exception cref="ArgumentException">Thrown when parameter is null</exception>
        public string Encrypt(string plainText)
        {
            if (plainText == null)
            {
                throw new ArgumentNullException(nameof(plainText));
            }

            // The same call serves both directions: the keystream is XORed in, so applying it
            // twice restores the text.
            string cryptText = EncryptAndDecrypt(plainText);

            var buffer = new StringBuilder();

            foreach (char c in cryptText)
            {
                // Each char becomes two uppercase hex digits, e.g. 'A' (0x41) becomes "41". A char
                // above 0xFF after the XOR makes c >> 4 exceed 15, and Substring throws.
                buffer.Append("0123456789ABCDEF".Substring(c >> 4, 1));
                buffer.Append("0123456789ABCDEF".Substring(c & 0xf, 1));
            }

            return buffer.ToString();
        }



        /// <summary>
        /// Decrypts the encrypted text using QSB algorithm
        /// </summary>
        /// <param name="cipherText">The text to decrypt</param>
        /// <returns>The plain text</returns>
        /// <exception cref="ArgumentException">Thrown when parameter is null</exception>
        public string Decrypt(string cipherText)
        {
            if (cipherText == null)
            {
                throw new ArgumentNullException(nameof(cipherText));
            }

            int len = cipherText.Length;
            // Two hex digits make one char, so an odd trailing digit is ignored.
            len >>= 1;

            var buffer = new char[len];

            int n = 0;
            int i = 0;

            for (; n < len; n++)
            {
                char c = cipherText[i++];
                char d;

                if (c >= '0' && c <= '9')
                {
                    d = (char)(c - '0');
                }
                else if (c >= 'A' && c <= 'F')
                {
                    d = (char)(c - 'A' + 10);
                }
                else
                {
                    // Only 0-9 and uppercase A-F are accepted as a first digit; anything else
                    // returns an empty string.
                    return string.Empty;
                }

                d <<= 4;
                c = cipherText[i++];

                if (c >= '0' && c <= '9')
                {
                    d = (char)(d + (c - '0'));
                }
                else if (c >= 'A' && c <= 'F')
                {
                    d = (char)(d + (c - 'A' + 10));
                }

                buffer[n] = d;
            }

            var text = new string(buffer);
            return EncryptAndDecrypt(text);
        }

        /// <summary>
        /// Encrypts or decrypts the specified text
        /// </summary>
        /// <param name="text">The text</param>
        /// <returns>The encrypted or decrypted text</returns>
        private string EncryptAndDecrypt(string text)
        {
            // This is RC4-style: key scheduling over 256 entries, then one keystream value per
            // char. The state is rebuilt on every call, so each call starts the keystream from the
            // beginning.
            const int n = 256;

            var s = new char[n];
            var k = new char[n];

            int i = 0;
            int j = 0;

            for (; i < n; i++)
            {
                s[i] = (char)i;

                if (j == _key.Length)
                {
                    j = 0;
                }

                // Key chars are used as full 16-bit values; the sum below is reduced mod 256.
                k[i] = _key[j++];
            }

            i = 0;
            j = 0;

            for (; i < n; i++)
            {
                j = (j + s[i] + k[i]) % n;
                char c = s[i];
                s[i] = s[j];
                s[j] = c;
            }

            var w = new char[text.Length];
            i = 0;
            j = 0;

            for (int x = 0; x < text.Length; x++)
            {
                i = (i + 1) % n;
                j = (j + s[i]) % n;
                char c = s[i];
                s[i] = s[j];
                s[j] = c;
                int t = (s[i] + s[j]) % n;
                char c2 = s[t];
                // The keystream value is 0..255, so only the low byte of each char changes.
                w[x] = (char)(text[x] ^ c2);
            }

            return new string(w);
        }
    }
}
