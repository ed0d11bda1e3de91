using System;
using System.Security.Cryptography;
using System.Text;
using DORMETRO.Validation;
using DORMETRO.Encryption.Keys;

namespace DORMETRO.Encryption
{
	public class RsaCryptoTask : IRsaCryptoTask, ICryptoTask
	{
		private const string EmptyArgumentExceptionMessage = "Parameter cannot be null or empty";
		private const string NullArgumentExceptionMessage = "Parameter cannot be null";
		private readonly IRsaKey _rsaKey;

		public string KeyName
		{
			// RsaWithAesCryptoTask writes this name as the first field of its cipher text.
			get { return _rsaKey.KeyContainerName; }
		}

		/// <summary>
		/// Initializes an instance of RsaCryptoTask
		/// </summary>
		/// <param name="keyContainerName">The name of the key container</param>
		public RsaCryptoTask(string keyContainerName)
		{
			if (string.IsNullOrEmpty(keyContainerName))
			{
				throw new ArgumentException(EmptyArgumentExceptionMessage, "keyContainerName");
			}

			_rsaKey = new RsaKey(keyContainerName);
		}

		/// <summary>
		/// Initializes an instance of RsaCryptoTask
		/// </summary>
		/// <param name="rsaKey">An instance of IRsaKey</param>
		public RsaCryptoTask(IRsaKey rsaKey)
		{
			if (rsaKey == null)
			{
				throw new ArgumentException(NullArgumentExceptionMessage, "rsaKey");
			}

			_rsaKey = rsaKey;
		}

		/// <summary>
		/// Encrypts the string using RSA algorithm
		/// <remarks>
		/// The result will be a Base 64 encoded string
		/// </remarks>
		/// </summary>
		/// <param name="plainText">The text to encrypt</param>
		/// <returns>The encryption cipher text</returns>
		/// <exception cref="ArgumentException">Thrown when parameter is null or empty</exception>
		public string Encrypt(string plainText)
		{
			// Empty plain text is accepted here, while Decrypt rejects empty input.
			if (plainText == null)
			{
				throw new ArgumentException(NullArgumentExceptionMessage, "plainText");
			}

			byte[] dataToEncrypt = Encoding.UTF8.GetBytes(plainText);
			// true selects OAEP padding with SHA-1, which limits input size. A 2048-bit key takes
			// at most 214 UTF-8 bytes and yields 256 bytes, or 344 Base64 chars.
			byte[] encryptedData = _rsaKey.RsaProvider.Encrypt(dataToEncrypt, true);

			return Convert.ToBase64String(encryptedData);
		}

		/// <summary>
		/// Decrypts the string which is encrypted using RSA algorithm
		/// </summary>
		/// <param name="cipherText">The cipher text to decrypt</param>
		/// <returns>The decrypted (plain) text</returns>
		/// <exception cref="ArgumentException">Thrown when parameter is null or empty</exception>
		public string Decrypt(string cipherText)
		{
			if (string.IsNullOrEmpty(cipherText))
			{
				throw new ArgumentException(EmptyArgumentExceptionMessage, "cipherText");
			}

			byte[] cipherData = Convert.FromBase64String(cipherText);
			// Decryption must also use OAEP; data padded another way fails here.
			byte[] decryptedData = _rsaKey.RsaProvider.Decrypt(cipherData, true);
			return Encoding.UTF8.GetString(decryptedData);
		}
	}
}
