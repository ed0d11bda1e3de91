using System;
using System.Collections.Generic;
using System.Text;

namespace DORMETRO.Encryption
{
	/// <summary>
	/// Provides utility methods for encrypting and decrypting data using ASCII algorithm with simple key approach.
	/// <remarks>
	/// This class only expects UTF-8 characters (ASCII-7)
	/// </remarks>
	/// </summary>
	[Obsolete("This algorithm is not FIPS compliant and should only be used for legacy support. Please use AesCryptoTask instead.")]
	public class QmlCryptoTask: IQmlCryptoTask, ICryptoTask
    {
        private const char ZeroChar = '\x0000';
        private const char StartChar = '\xAAAA';
        /// <summary>
        /// Unicode results of 0, or at or above this value, are never emitted; the input char is
        /// written instead.
        /// </summary>
        private const char LastValid = '\xFFF8';
		private const char ReplacementChar = '\uFFFD';
        /// <summary>
        /// When this is null, Encrypt and Decrypt use KeyForNonUnicodeEncryption, while the Unicode
        /// methods use KeyForUnicodeEncryption.
        /// </summary>
        private string _key;

        private const string KeyForUnicodeEncryption = "UNICODE_KEY_PLACEHOLDER";
        private const string KeyForNonUnicodeEncryption = "NON_UNICODE_KEY_PLACEHOLDER";
        /// <summary>
        /// Encrypt adds this many random bytes at each end and Decrypt skips exactly this many, so
        /// both must agree.
        /// </summary>
        private const int Padding = 17;

        public QmlCryptoTask()
        {
        }

        public QmlCryptoTask(string key)
        {
            _key = key;
        }

		/// <summary>
		/// Cryptographically encrypts the supplied plain text using ASCII algorithm
		/// </summary>
		/// <param name="plainText">The plain text</param>
		/// <returns>The cipher text</returns>
		/// <exception cref="ArgumentException">Thrown when parameters are null</exception>
		public string Encrypt(string plainText)
        {
            if (plainText == null)
            {
                throw new ArgumentException("Parameters cannot be null", nameof(plainText));
            }

            var key = _key ?? KeyForNonUnicodeEncryption;
            /* THE ASCII-CODE GENERATOR FUNCTION */

            var buffer = new byte[(Padding + plainText.Length + Padding + 1) * 3];
            // The buffer allows 3 bytes per char plus one slot for the 0 that GeneratePadding
            // writes past the second pad.
            int bufNdx = 0;

            /* GENERATE PADDING */

            GeneratePadding(buffer, 0, Padding);

            bufNdx += Padding;

            /* CONTRUCT BUFFER */

            foreach (char ch in plainText)
            {
                // Each char is stored as 1 to 3 bytes of 7 bits, all but the last with the high
                // bit set; 0xE9 becomes 0x81, 0x69.
                if ((ch & 0xC000) != 0)
                {
                    buffer[bufNdx++] = (byte)(((ushort)(ch >> 14) & 3) | 128);
                }

                if ((ch & 0xFF80) != 0)
                {
                    buffer[bufNdx++] = (byte)(((ushort)(ch >> 7) & 127) | 128);
                }

                buffer[bufNdx++] = (byte)((ushort)ch & 127);
            }

            buffer[bufNdx] = 0;

            /* GENERATE PADDING AGAIN */

            GeneratePadding(buffer, bufNdx, Padding);

            bufNdx += Padding;

            /* ALLOCATE CIPHER BUFFER */

            var strRetVal = new StringBuilder("", (plainText.Length + 2 * Padding) * 3);

            // A key shorter than 2 chars, such as an empty string passed to the constructor, gives
            // an empty result.
            if ((bufNdx >= 4) && (key.Length >= 2))
            {
                /* ENCRYPT THE BUFFER WITH SECRET KEY */

                int keyNdx = 0;
                byte keyByte = (byte)key[keyNdx];
                byte lastKeyOut = 32;
                int offset = 0;

                for (int ndx = 0; ndx < bufNdx; ++ndx)
                {
                    ++offset;
                    // The mask combines the key char with the previous plain byte OR its 1-based
                    // position; the first mask is 32.
                    byte crypt = (byte)(buffer[ndx] ^ (keyByte & lastKeyOut));
                    strRetVal.Append(WriteCipherChar(crypt));
                    lastKeyOut = (byte)(buffer[ndx] | offset);
                    // Key index 0 is used only for the first byte. After that the index cycles
                    // through 1..key.Length-1.
                    keyNdx %= key.Length - 1;
                    keyByte = (byte)key[++keyNdx];
                }
            }

            return strRetVal.ToString();
        }


		/// <summary>
		/// Cryptographically decrypts the supplied cipher text using ASCII algorithm
		/// </summary>
		/// <param name="cipherText">The cipher text</param>
		/// <returns>The plain text</returns>
		/// <exception cref="ArgumentException">Thrown when parameters are null</exception>
		public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                throw new ArgumentException("Parameter cannot be null or empty", nameof(cipherText));
            }

            var key = _key ?? KeyForNonUnicodeEncryption;
            var plainText = new StringBuilder("", cipherText.Length);

            // Input shorter than 4 chars, or a key shorter than 2, decrypts to an empty string.
            if ((cipherText.Length >= 4) && (key.Length >= 2))
            {
                var buffer = new byte[cipherText.Length + 1];

                int keyNdx = 0;
                byte keyByte = (byte)key[keyNdx];
                byte lastKeyOut = 32;
                int bufNdx = 0;

                for (int cndx = 0; cndx < cipherText.Length; ++cndx)
                {
                    ++bufNdx;
                    // ReadCipherChar advances cndx past a %XX group. The mask is rebuilt from each
                    // recovered byte, so bytes must be handled in order.
                    byte crypt = (byte)(ReadCipherChar(cipherText, ref cndx) ^ (keyByte & lastKeyOut));
                    buffer[bufNdx - 1] = crypt;
                    lastKeyOut = (byte)(crypt | bufNdx);
                    keyNdx %= key.Length - 1;
                    ++keyNdx;
                    keyByte = (byte)key[keyNdx];
                }

                buffer[bufNdx] = 0;
                char ch = '\0';

                // Padding bytes are skipped at each end, and an unfinished multi-byte char at the
                // end is not appended.
                for (int ndx = Padding; ndx < (bufNdx - Padding); ++ndx)
                {
                    byte crypt = buffer[ndx];

                    // A set high bit means another 7-bit group follows, so the partial char is
                    // shifted left by 7.
                    if ((crypt & 128) != 0)
                    {
                        ch += (char)(crypt & 127);
                        ch <<= 7;
                    }
                    else
                    {
                        ch += (char)crypt;
                        plainText.Append(ch);
                        ch = '\0';
                    }
                }
            }

            return plainText.ToString();
        }

        /// <summary>
        /// Encrypts a unicode plain text using a cryptographically qualified
        /// unicode encryption protocol
        /// </summary>
        /// <param name="plainText">The plain text</param>
        /// <returns>The cipher text</returns>
        /// <exception cref="ArgumentException">Thrown when parameter is null</exception>
        public string EncryptUnicode(string plainText)
        {
            if (plainText == null)
            {
                throw new ArgumentException("plainText");
            }

            // A null key falls back to the default. An empty key makes key[keyNdx] throw on the
            // first char.
            var key = _key ?? KeyForUnicodeEncryption;

            /* 
			 * NOTE: To Enhance Crptographic Strength Of The Resultant Encrypted Cipher And 
			 * To Foolproof Against Very Shorter Inputs, We Prepend An Eight Character 
			 * Sufficiently Random String To Establish The Basic Entropy. This Will
			 * Also Provide Sufficient Padding.
			 */

            string cryptString = QmlCryptoTask.GenerateRandomString(8) + plainText;

            // cryptLen is always plainText.Length + 8 because of the random prefix.
            int keyLen = key.Length;
            int cryptLen = cryptString.Length;

            int keyNdx = 0; // The index to track the cipher key
            // The first mask is key[0] & 0xAAAA. Later masks come from the previous plain char OR
            // its index.
            char lastKeyOut = StartChar; // The last cipher key used

            var cipherBlock = new StringBuilder("", cryptLen);

            for (int ndx = 0; ndx < cryptLen; ++ndx)
            {
                // Foolproof the encryption key to make sure the cipher is always
                // nonzero and is the region [0x0000, 0xFFF7]

                char cipher = (char)(key[keyNdx] & lastKeyOut);
                char crypted = (char)(cryptString[ndx] ^ cipher);

                // A result of 0, or at least 0xFFF8, is never written; the plain char is copied
                // instead.
                if ((crypted == QmlCryptoTask.ZeroChar) || (crypted >= QmlCryptoTask.LastValid))
                {
                    cipherBlock.Append(cryptString[ndx]);
                }
                else
                {
                    cipherBlock.Append(crypted);
                }

                // Unlike Encrypt, this cycles through every key position 0..keyLen-1.
                keyNdx = (keyNdx + 1) % keyLen;
                // ndx is 0-based here, and the OR is cut to 16 bits. DecryptUnicode rebuilds this
                // from the char it just recovered, so chars must be processed in order.
                lastKeyOut = (char)(cryptString[ndx] | ndx);
            }

            return cipherBlock.ToString();
        }

        /// <summary>
        /// Decrypts a cipher text that was encrypted using the
        /// cryptographically qualified unicode encryption protocol
        /// </summary>
        /// <param name="cipherText">The cipher text</param>
        /// <returns>The plain text</returns>
        /// <exception cref="ArgumentException">Thrown when parameter is null or empty</exception>
        public string DecryptUnicode(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                throw new ArgumentException("cipherText");
            }

            var key = _key ?? KeyForUnicodeEncryption;

            int keyLen = key.Length;
            int cipherLen = cipherText.Length;
            int keyNdx = 0;

            // Text already holding "<QUESTION" is treated as plain and returned unchanged.
            if (cipherText.IndexOf("<QUESTION", StringComparison.Ordinal) > -1)
            {
                return cipherText;
            }

            char lastKeyOut = StartChar; // The last cipher key used 

            var plainText = new StringBuilder("", cipherLen);

            for (int ndx = 0; ndx < cipherLen; ++ndx)
            {
                // Foolproof the encryption key to make sure the cipher is always
                // nonzero and is the region [0x0000, 0xFFF7]

                char cipher = (char)(key[keyNdx] & lastKeyOut);
                char decrypted = (char)(cipherText[ndx] ^ cipher);

                if ((decrypted == QmlCryptoTask.ZeroChar) || (decrypted >= QmlCryptoTask.LastValid && decrypted != ReplacementChar))
                {
                    plainText.Append(cipherText[ndx]);
                }
                else
                {
                    plainText.Append(decrypted);
                }

                keyNdx = (keyNdx + 1) % keyLen;
                // plainText holds exactly ndx+1 chars at this point, so this reads the char just
                // recovered.
                lastKeyOut = (char)(plainText[ndx] | ndx);
            }

            /* 
			 * NOTE: We Prepended An Eight Character Randum String To The Original
			 * Plain Text Before We Encrypted.  So Now We Need To Slice Out The 
			 * Extra String.
			 */

            // Skip the extra string

            int charNdx = plainText.ToString().IndexOf("<QUESTION", StringComparison.Ordinal);

            // This removes everything before "<QUESTION", including the 8-char random prefix. When
            // the marker is absent or at index 0, nothing is removed.
            if (charNdx > 0)
            {
                plainText.Remove(0, charNdx);
            }

            // Truncate extra padding appended to the cipher block
            charNdx = plainText.ToString().IndexOf("</QUESTION>", StringComparison.Ordinal);
            if (charNdx > -1)
            {
                // Everything after the first "</QUESTION>" is dropped.
                plainText.Remove(charNdx + "</QUESTION>".Length, plainText.Length - (charNdx + "</QUESTION>".Length));
            }

            return plainText.ToString();
        }

		/// <summary>
		/// Generates a random string for pseudoentropy
		/// </summary>
		/// <param name="length">The length of the string to generate</param>
		/// <returns>The random string</returns>
		private static string GenerateRandomString(int length)
        {
            const string strvectors = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

            var retVal = new StringBuilder("", length + 1);
            var rand = new Random();

            for (int ndx = 0; ndx < length; ++ndx)
            {
                // The result always has exactly length chars, each taken from strvectors.
                retVal.Append(Convert.ToString(strvectors[rand.Next(strvectors.Length - 1)]));
            }

            return retVal.ToString();
        }

        /// <summary>
        /// Generates random pad between characters while buffering the text before encryption
        /// </summary>
        /// <param name="text">The text of the pad</param>
        /// <param name="offset">The starting position of the buffer</param>
        /// <param name="length">The length of the pad</param>
        private static void GeneratePadding(IList<byte> text, int offset, int length)
        {
            /* GENERATE PADDING VALUES TO BE USED */

            const string strVectors = "A8FHKB2ZLM5GO9Y3WP4EX7QC6RDSITJUNV"; // UTF-8 Compliant

            var sbValues = new StringBuilder("", (length * 5) + 1);

            while (sbValues.Length < (length * 5))
            {
                sbValues.Append(strVectors);
            }

            var rand = new Random();

            int ndx = offset;
            for (; ndx < (offset + length); ++ndx)
            {
                text[ndx] = (byte)sbValues[rand.Next((length * 5) - 1)];
            }

            // This writes one byte past the pad, so the caller's buffer needs offset + length + 1
            // slots.
            text[ndx] = 0;
        }

        /// <summary>
        /// Writes the UTF-8 compatible character to the buffer and returns the result
        /// </summary>
        /// <param name="buffer">The character to write</param>
        /// <returns>The UTF-8 compatible character</returns>
        private static string WriteCipherChar(byte buffer)
        {
            var strOut = new StringBuilder("", 4);

            if (((48 <= buffer) && (buffer <= 57)) || ((65 <= buffer) && (buffer <= 90))
                || ((97 <= buffer) && (buffer <= 122)))
            {
                strOut.Append(Convert.ToString((char)buffer));
            }
            else
            {
                // Non-alphanumeric bytes become %XX in uppercase hex, e.g. 0x0A becomes "%0A", so
                // each byte yields 1 or 3 chars.
                strOut.Append("%" + (Convert.ToString(buffer, 16).PadLeft(2, '0')).ToUpper());
            }

            return strOut.ToString();
        }

        /// <summary>
        /// Gets the ASCII value of the cipher character
        /// </summary>
        /// <param name="cipher">The cipher to read the character from</param>
        /// <param name="index">The index of the character</param>
        /// <returns>The ASCII value</returns>
        private static byte ReadCipherChar(string cipher, ref int index)
        {
            byte byRet = 0;
            char ch = cipher[index];

            if (ch == '%')
            {
                ++index;
                byRet += (byte)(QmlCryptoTask.HexToInt(cipher[index]) * 16);
                ++index;
                // A '%' must be followed by two more chars; if the text ends sooner, indexing
                // throws.
                byRet += (byte)QmlCryptoTask.HexToInt(cipher[index]);
            }
            else
            {
                byRet = (byte)ch;
            }

            return byRet;
        }

        /// <summary>
        /// Converts a hex value to INT32
        /// </summary>
        /// <param name="hex">The hex value</param>
        /// <returns>The INT32 equivalent</returns>
        private static int HexToInt(char hex)
        {
            if ((hex >= '0') && (hex <= '9'))
            {
                return hex - '0';
            }

            if ((hex >= 'a') && (hex <= 'z'))
            {
                return hex - 'a' + 10;
            }

            if ((hex >= 'A') && (hex <= 'Z'))
            {
                return hex - 'A' + 10;
            }

            return -1;
        }
    }
}
