using System;
using System.Collections.Generic;
using System.Text;

namespace DORMETRO.Encryption
{
	/// <summary>
	/// Provides utility methods for encrypting and decrypting data using ASCII algorithm with simple key approach.
	/// </summary>
    [Obsolete("This algorithm is not FIPS compliant and should only be used for legacy support. Please use RsaCryptoTask instead.")]
    public class AsciiCryptoTask : ICryptoTask
	{
		/// <summary>
		/// Every cipher text depends on this value; changing it makes existing data unreadable.
		/// </summary>
		private const string Key = "ASCII_KEY_PLACEHOLDER";
	    /// <summary>
	    /// Encrypt puts this many random bytes before and after the encoded text, and Decrypt skips
	    /// exactly this many at each end, so both must agree.
	    /// </summary>
	    private const int Padding = 17;

		/// <summary>
		/// Encrypts the text using ASCII algorithm
		/// </summary>
		/// <param name="plainText">The plain text to encrypt</param>
		/// <returns>The encrypted text</returns>
		/// <exception cref="ArgumentException">Thrown when parameter is null</exception>
		public string Encrypt(string plainText)
		{
			if (plainText == null)
			{
				throw new ArgumentException("Parameters cannot be null", nameof(plainText));
			}

			/* THE ASCII-CODE GENERATOR FUNCTION */

			var buffer = new byte[(AsciiCryptoTask.Padding + plainText.Length + AsciiCryptoTask.Padding + 1) * 3];
			// The buffer allows 3 bytes per char, the worst case of the encoding below, plus one
			// slot for the 0 that GeneratePadding writes after the second pad.
			int bufNdx = 0;

			/* GENERATE PADDING */

			GeneratePadding(buffer, 0, AsciiCryptoTask.Padding);

			bufNdx += AsciiCryptoTask.Padding;

			/* CONTRUCT BUFFER */

			foreach (char ch in plainText)
			{
				// Each char becomes 1 to 3 bytes of 7 bits, with the high bit set on all but the
				// last. Example: 0xE9 becomes 0x81, 0x69, and Decrypt shifts 1 left by 7 and adds
				// 0x69.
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

			GeneratePadding(buffer, bufNdx, AsciiCryptoTask.Padding);

			bufNdx += AsciiCryptoTask.Padding;

			/* ALLOCATE CIPHER BUFFER */

			var strRetVal = new StringBuilder("", (plainText.Length + 2 * AsciiCryptoTask.Padding) * 3);

			// With Padding at 17, bufNdx is at least 34, so only a Key shorter than 2 chars makes
			// the result empty.
			if ((bufNdx >= 4) && (AsciiCryptoTask.Key.Length >= 2))
			{
				/* ENCRYPT THE BUFFER WITH SECRET KEY */

				int keyNdx = 0;
				byte keyByte = (byte)AsciiCryptoTask.Key[keyNdx];
				// The mask starts at 32, so the first byte is XORed with keyByte & 32.
				byte lastKeyOut = 32;
				int offset = 0;

				for (int ndx = 0; ndx < bufNdx; ++ndx)
				{
					++offset;
					byte crypt = (byte)(buffer[ndx] ^ (keyByte & lastKeyOut));
					strRetVal.Append(WriteCipherChar(crypt));
					// The next mask is built from the plain byte OR its 1-based position, cut to a
					// byte, so Decrypt must rebuild the bytes in the same order.
					lastKeyOut = (byte)(buffer[ndx] | offset);
					// After the first byte the key index cycles through 1..Key.Length-1. With
					// length 5 it runs 0,1,2,3,4,1,2,3,4, and Decrypt must step the same way.
					keyNdx %= AsciiCryptoTask.Key.Length - 1;
					keyByte = (byte)AsciiCryptoTask.Key[++keyNdx];
				}
			}

			return strRetVal.ToString();
		}

		/// <summary>
		/// Decrypts the ciphered text using ASCII algorithm
		/// </summary>
		/// <param name="cipherText">The text to decrypt</param>
		/// <returns>The plain text</returns>
		/// <exception cref="ArgumentException">Thrown when parameter is null</exception>
		public string Decrypt(string cipherText)
		{
			if (string.IsNullOrEmpty(cipherText))
			{
				throw new ArgumentException("Parameter cannot be null or empty", nameof(cipherText));
			}

			var plainText = new StringBuilder("", cipherText.Length);

			if ((cipherText.Length >= 4) && (AsciiCryptoTask.Key.Length >= 2))
			{
				// Every byte takes at least one char, so cipherText.Length bounds the byte count.
				var buffer = new byte[cipherText.Length + 1];

				int keyNdx = 0;
				byte keyByte = (byte)AsciiCryptoTask.Key[keyNdx];
				byte lastKeyOut = 32;
				int bufNdx = 0;

				for (int cndx = 0; cndx < cipherText.Length; ++cndx)
				{
					++bufNdx;
					// ReadCipherChar moves cndx past a %XX group, so one pass may consume 1 or 3
					// chars. A '%' without two chars after it throws.
					byte crypt = (byte)(AsciiCryptoTask.ReadCipherChar(cipherText, ref cndx) ^ (keyByte & lastKeyOut));
					buffer[bufNdx - 1] = crypt;
					lastKeyOut = (byte)(crypt | bufNdx);
					keyNdx %= AsciiCryptoTask.Key.Length - 1;
					++keyNdx;
					keyByte = (byte)AsciiCryptoTask.Key[keyNdx];
				}

				buffer[bufNdx] = 0;
				char ch = '\0';

				// Only the bytes between the two pads are decoded. An unfinished multi-byte char
				// at the end is never appended.
				for (int ndx = AsciiCryptoTask.Padding; ndx < (bufNdx - AsciiCryptoTask.Padding); ++ndx)
				{
					byte crypt = buffer[ndx];

					if ((crypt & 128) != 0)
					{
						// A set high bit means another 7-bit group follows.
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
		/// Generates random pad between characters while buffering the text for encryption
		/// </summary>
		/// <param name="text">The buffer containing text to encrypt</param>
		/// <param name="offset">The starting position of the pad</param>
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
				// For length 17 the index ranges over 0..83; every pad byte is a letter or digit.
				text[ndx] = (byte)sbValues[rand.Next((length * 5) - 1)];
			}

			// This writes one byte past the pad, so the caller's buffer needs offset + length + 1
			// slots.
			text[ndx] = 0;
		}

		/// <summary>
		/// Writes the UTF-8 compatible character to the buffer
		/// </summary>
		/// <param name="buffer">The character to write</param>
		/// <returns>The character encoded as string</returns>
		private static string WriteCipherChar(byte buffer)
		{
			var strOut = new StringBuilder("", 4);

			// Letters and digits pass as they are. Any other byte becomes %XX in uppercase hex,
			// e.g. 0x0A becomes "%0A", so each byte yields 1 or 3 chars.
			if (((48 <= buffer) && (buffer <= 57)) || ((65 <= buffer) && (buffer <= 90)) || ((97 <= buffer) && (buffer <= 122)))
			{
				strOut.Append(Convert.ToString((char)buffer));
			}
			else
			{
				strOut.Append("%" + (Convert.ToString(buffer, 16).PadLeft(2, '0')).ToUpper());
			}

			return strOut.ToString();
		}

		/// <summary>
		/// Reads a cipher character and returns the ASCII value
		/// </summary>
		/// <param name="cipher">The cipher text to read the character from</param>
		/// <param name="index">The index of the character</param>
		/// <returns>The ASCII value of the character pointed to</returns>
		private static byte ReadCipherChar(string cipher, ref int index)
		{
			byte byRet = 0;

			char ch = cipher[index];

			if (ch == '%')
			{
				++index;
				byRet += (byte)(AsciiCryptoTask.HexToInt(cipher[index]) * 16);
				++index;
				byRet += (byte)AsciiCryptoTask.HexToInt(cipher[index]);
			}
			else
			{
				byRet = (byte)ch;
			}

			return byRet;
		}

		/// <summary>
		/// Gets the integer value for the specified hex character
		/// </summary>
		/// <param name="hex">The hexidecimal character</param>
		/// <returns>The integer value of the character specified</returns>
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
