using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DORMETRO.Validation;

namespace DORMETRO.Encryption
{
	/// <summary>
	/// Provides encryption and decryption methods using the Advanced Encryption Standard algorithm.
	/// <remarks>http://www.itl.nist.gov/fipspubs/fip197.htm</remarks>
	/// </summary>
	public class AesCryptoTask : ICryptoTask
	{
		private const int KeySize = 128;
		private const int BlockSize = 128;
		private const int Iterations = 2;
		private const int PseudoRandomKeyBytes = 32;
		private readonly byte[] _key;
		private readonly byte[] _initializationVector;

		/// <summary>
		/// Initializes an instance of AesCryptoTask
		/// </summary>
		/// <param name="password">The password</param>
		/// <param name="saltWithInitializationVector">The salt with initialization vector</param>
		public AesCryptoTask(string password, string saltWithInitializationVector)
		{
			// The same Base64 value is both the PBKDF2 salt and the IV, so its decoded length must
			// suit an AES IV: 16 random bytes encode to 24 characters and decode back to 16.
			_key = GetKey(password, saltWithInitializationVector);
			_initializationVector = GetInitializationVector(saltWithInitializationVector);
		}

		/// <summary>
		/// Initializes an instance of AesCryptoTask
		/// </summary>
		/// <param name="key">Key vector used for encryption piping operations</param>
		/// <param name="initializationVector">The initialization vector</param>
		public AesCryptoTask(byte[] key, byte[] initializationVector)
		{
			Requires.NotNull(key, "key");
			Requires.NotNull(initializationVector, "initializationVector");

			// The arrays are kept by reference, so changing them after construction changes what
			// this instance encrypts with.
			_key = key;
			_initializationVector = initializationVector;
		}

		/// <summary>
		/// Encrypts a block of text data using the AES algorithm.
		/// </summary>
		/// <param name="plainText">The plain text</param>
		/// <returns>The encrypted block of <see cref="String"/></returns>
		/// <exception cref="ArgumentNullException">Thrown when parameters are invalid</exception>
		public string Encrypt(string plainText)
		{
			Requires.NotNull(plainText, nameof(plainText));

			// CBC uses the provider's default PKCS7 padding, so output is always whole 16-byte
			// blocks. For example, 5 input bytes give 16 bytes, or 24 Base64 characters, and an
			// empty string gives one full padding block.
			using (var crypto = new AesCryptoServiceProvider() { Mode = CipherMode.CBC, KeySize = KeySize, BlockSize = BlockSize })
			using (var encryptor = crypto.CreateEncryptor(_key, _initializationVector))
			using (var memoryStream = new MemoryStream())
			using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
			{
				byte[] data = Encoding.UTF8.GetBytes(plainText);
				cryptoStream.Write(data, 0, data.Length);
				// The last padded block is written only by FlushFinalBlock, so it must run before
				// ToArray or that block is missing.
				cryptoStream.FlushFinalBlock();

				return Convert.ToBase64String(memoryStream.ToArray());
			}
		}

		/// <summary>
		/// Decrypts a block of data using the AES algorithm.
		/// </summary>
		/// <param name="cipherText">The cipher text</param>
		/// <returns>A plain block if text</returns>
		/// <exception cref="ArgumentException">Thrown when parameter is null</exception>
		public string Decrypt(string cipherText)
		{
			// Empty cipher text is rejected. Encrypt of an empty string still returns a non-empty
			// value, so every Encrypt output can be passed back here.
			Requires.NotNullOrEmpty(cipherText, "cipherText");

			using (var crypto = new AesCryptoServiceProvider() { Mode = CipherMode.CBC, KeySize = KeySize, BlockSize = BlockSize })
			using (var decryptor = crypto.CreateDecryptor(_key, _initializationVector))
			{
				byte[] data = Convert.FromBase64String(cipherText);
				using (var memoryStream = new MemoryStream())
				using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
				{
					cryptoStream.Write(data, 0, data.Length);
					// A wrong key, a wrong IV or damaged input usually surfaces here as a
					// CryptographicException during padding removal.
					cryptoStream.FlushFinalBlock();

					return Encoding.UTF8.GetString(memoryStream.ToArray());
				}
			}
		}

		/// <summary>
		/// Gets the initialization vector from the Base 64 encoded salt
		/// </summary>
		/// <param name="saltWithInitializationVector">The salt with initialization vector</param>
		/// <returns>The initialization vector bytes</returns>
		public static byte[] GetInitializationVector(string saltWithInitializationVector)
		{
			Requires.NotNullOrEmpty(saltWithInitializationVector, nameof(saltWithInitializationVector));

			return Convert.FromBase64String(saltWithInitializationVector);
		}

		/// <summary>
		/// Derives the encryption key from the password and the salt
		/// </summary>
		/// <param name="password">The password</param>
		/// <param name="saltWithInitializationVector">The salt with initialization vector</param>
		/// <returns>The derived key</returns>
		public static byte[] GetKey(string password, string saltWithInitializationVector)
		{
			Requires.NotNullOrEmpty(password, nameof(password));
			Requires.NotNullOrEmpty(saltWithInitializationVector, nameof(saltWithInitializationVector));

			byte[] initializationVector = GetInitializationVector(saltWithInitializationVector);

			// Rfc2898DeriveBytes needs a salt of at least 8 bytes; checking here first gives a
			// clearer message.
			if (initializationVector.Length < 8)
			{
				throw new ArgumentException("The specified salt size is smaller than 8 bytes");
			}

			using (var deriveBytes = new Rfc2898DeriveBytes(password, initializationVector, Iterations))
			{
				// 32 bytes give a 256-bit AES key. Changing this, Iterations or the salt changes
				// the derived key, and existing cipher text can then no longer be decrypted.
				return deriveBytes.GetBytes(PseudoRandomKeyBytes);
			}
		}

	}
}
