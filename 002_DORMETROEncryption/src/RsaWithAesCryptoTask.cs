using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DORMETRO.Validation;
using DORMETRO.Encryption.Keys;

namespace DORMETRO.Encryption
{
    /// <summary>
    /// This class implements the features of RSA and AES to provide an extra layer of security so to 
    /// further protect encrypted data. Data is encrypted using AES with a random passphrase and salt. 
    /// The passphrase is encrypted using RSA and is stored together with the key container name, 
    /// the salt and the AES encrypted data, so that only the holder of the private key can 
    /// decrypt the data.
    /// </summary>
    public class RsaWithAesCryptoTask : ICryptoTask, IFileCryptoTask
    {
        /// <summary>
        /// '$' is not in the Base64 alphabet, so it cannot occur in the passphrase, salt or AES
        /// text. The key name must not contain it, or Decrypt reads the wrong fields.
        /// </summary>
        private const char CipherTextDelimiter = '$';
        private readonly IRsaCryptoTask _rsaEncryptTask;

        /// <summary>
        /// This leaves _rsaEncryptTask null. Encrypt and EncryptFile then fail their checks, while
        /// Decrypt(string) still works because it opens the key named in the cipher text.
        /// </summary>
        public RsaWithAesCryptoTask()
        {
        }

        /// <summary>
        /// Initializes an instance of RsaWithAesCryptoTask
        /// </summary>
        /// <param name="rsaKeyContainerNameForEncryption">The virtual key container name that where RSA encryption keys are stored</param>
        public RsaWithAesCryptoTask(string rsaKeyContainerNameForEncryption)
        {
            Requires.NotNullOrEmptyOrWhiteSpace(rsaKeyContainerNameForEncryption, nameof(rsaKeyContainerNameForEncryption));
            _rsaEncryptTask = new RsaCryptoTask(rsaKeyContainerNameForEncryption);
        }

        /// <summary>
        /// Initializes an instance of RsaWithAesCryptoTask
        /// </summary>
        /// <param name="rsaTaskForEncrypt">An instance of RSA Cryptotask instantiated with a key generator instance</param>
        public RsaWithAesCryptoTask(IRsaCryptoTask rsaTaskForEncrypt)
        {
            Requires.NotNull(rsaTaskForEncrypt, nameof(rsaTaskForEncrypt));
            _rsaEncryptTask = rsaTaskForEncrypt;
        }

        /// <summary>
        /// Encrypts the data using AES algorithm. 
        /// The passphrase for decrypting the AES cipher text is encrypted using RSA algorithm.
        /// Then the key name, the encrypted passphrase, the salt and the AES cipher text are concatenated 
        /// together with a dollar sign separator to form a cipher text that can only be decrypted 
        /// using an RSA private key.
        /// </summary>
        /// <param name="plainText">The text to encrypt</param>
        /// <returns>The cipher text</returns>
        /// <exception cref="ArgumentException">Thrown when parameter is null or empty</exception>
        /// <exception cref="InvalidOperationException">Thrown when instance is uninitialized</exception>
        public string Encrypt(string plainText)
        {
            Requires.NotNull(plainText, nameof(plainText));
            Requires.NotNull(_rsaEncryptTask, "_rsaEncryptTask");
            
            // generate CSPRNG strings
            string saltPassphrase = GetRandomString(32);
            // 32 random bytes give a 44-char Base64 passphrase. 16 bytes give a 24-char salt that
            // decodes back to 16 bytes, which fits the AES IV and exceeds the 8-byte salt minimum.
            string salt = GetRandomString(16);

            // The passphrase stays in Base64 form, both when RSA-encrypted and when used as the
            // AES password; Decrypt relies on this.
            string encryptedpassphrase = _rsaEncryptTask.Encrypt(saltPassphrase);
            string encryptedText = new AesCryptoTask(saltPassphrase, salt).Encrypt(plainText);
            
            // The format is keyName$rsaPassphrase$salt$aesText.
            return $"{_rsaEncryptTask.KeyName}{CipherTextDelimiter}{encryptedpassphrase}{CipherTextDelimiter}{salt}{CipherTextDelimiter}{encryptedText}";
        }

        /// <summary>
        /// Decrypts the cipher text using the RSA private key container
        /// </summary>
        /// <param name="cipherText">The text to decrypt</param>
        /// <returns>The plain text</returns>
        /// <exception cref="ArgumentException">Thrown when parameter is null or empty</exception>
        public string Decrypt(string cipherText)
        {
            return Decrypt(cipherText, null);
        }

        /// <summary>
        /// Decrypts the cipher text using an RSA private key container or an RSA instance
        /// </summary>
        /// <param name="cipherText">The cipher text</param>
        /// <param name="decryptTask">An rsa key instance to use for decryption. This argument overrides the private container name.</param>
        /// <returns>The plain text</returns>
        /// <exception cref="ArgumentException">Thrown when parameter is null</exception>
        public string Decrypt(string cipherText, IRsaCryptoTask decryptTask)
        {
            Requires.NotNullOrEmpty(cipherText, "cipherText");

            // Fewer than four fields throw IndexOutOfRangeException; extra fields are ignored.
            string[] cipher = cipherText.Split(CipherTextDelimiter);
            string keyContainerName = cipher[0];
            string encryptedpassphrase = cipher[1];
            string salt = cipher[2];
            string encryptedText = cipher[3];
            if (decryptTask == null)
            {
                // Without an explicit task, the key container named in the cipher text is used.
                decryptTask = new RsaCryptoTask(keyContainerName);
            }

            return new AesCryptoTask(decryptTask.Decrypt(encryptedpassphrase), salt).Decrypt(encryptedText);
        }

        /// <summary>
        /// Encrypts the specified file using AES algorithm. This method is used to encrypt an entire file on disk.  
        /// </summary>
        /// <param name="path">The target file path</param>
        /// <param name="encryptedAesIV">The encrypted AES IV</param>
        /// <param name="encryptedAesKey">The encrypted AES KEY</param>
        /// <exception cref="FileNotFoundException">Thrown when the file does not exist</exception>
        public void EncryptFile(string path, out string encryptedAesIV, out string encryptedAesKey)
        {
            Requires.NotNullOrEmpty(path, nameof(path));
            Requires.NotNull(_rsaEncryptTask, "_rsaEncryptTask");

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The specified file does not exist");
            }

            // Default AES settings apply: a 256-bit key, CBC mode and PKCS7 padding.
            using var aesProvider = new AesCryptoServiceProvider();
            aesProvider.GenerateIV();
            aesProvider.GenerateKey();

            // IV and key are Base64-encoded before RSA so they travel as text; DecryptFile
            // reverses both steps.
            encryptedAesIV = _rsaEncryptTask.Encrypt(Convert.ToBase64String(aesProvider.IV));
            encryptedAesKey = _rsaEncryptTask.Encrypt(Convert.ToBase64String(aesProvider.Key));

            string tmpPath = path + ".tmp";
            // The original is moved aside so a new file can take its path. File.Move throws if
            // path.tmp already exists, and if encryption fails after this, the plain file remains
            // at path.tmp.
            File.Move(path, tmpPath);

            using (ICryptoTransform encryptor = aesProvider.CreateEncryptor())
            using (var fsEncrypted = new FileStream(path, FileMode.Create))
            using (var csEncrypted = new CryptoStream(fsEncrypted, encryptor, CryptoStreamMode.Write))
            {
                byte[] data = File.ReadAllBytes(tmpPath);
                csEncrypted.Write(data, 0, data.Length);
            }

            // The using block has already closed the CryptoStream, writing the final padded block,
            // before the temporary copy is deleted.
            File.Delete(tmpPath);
        }


        /// <summary>
        /// Decrypts the specified file using AES algorithm. 
        /// </summary>
        /// <param name="path">The target file path</param>
        /// <param name="encryptedAesIV">The encrypted AES IV</param>
        /// <param name="encryptedAesKey">The encrypted AES KEY</param>
        /// <exception cref="FileNotFoundException">Thrown when the file does not exist</exception>
        public void DecryptFile(string path, string encryptedAesIV, string encryptedAesKey)
        {
            Requires.NotNullOrEmpty(path, nameof(path));
            Requires.NotNullOrEmpty(encryptedAesIV, nameof(encryptedAesIV));
            Requires.NotNullOrEmpty(encryptedAesKey, nameof(encryptedAesKey));

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The specified file does not exist");
            }

            using var aesProvider = new AesCryptoServiceProvider();
            // Decryption goes through the same RSA task used for encryption, so this instance must
            // hold a key able to decrypt.
            aesProvider.IV = Convert.FromBase64String(_rsaEncryptTask.Decrypt(encryptedAesIV));
            aesProvider.Key = Convert.FromBase64String(_rsaEncryptTask.Decrypt(encryptedAesKey));

            string tmpPath = path + ".tmp";
            // This follows the same move-aside pattern as EncryptFile. A wrong key usually fails
            // when the CryptoStream closes, which leaves the encrypted data at path.tmp.
            File.Move(path, tmpPath);

            using (ICryptoTransform decryptor = aesProvider.CreateDecryptor())
            using (var fsDecrypted = new FileStream(path, FileMode.Create))
            using (var csDecrypted = new CryptoStream(fsDecrypted, decryptor, CryptoStreamMode.Write))
            {
                byte[] data = File.ReadAllBytes(tmpPath);
                csDecrypted.Write(data, 0, data.Length);
            }

            File.Delete(tmpPath);
        }

        private static string GetRandomString(int lengthInBytes)
        {
            using var rngService = new RNGCryptoServiceProvider();
            byte[] bytes = new byte[lengthInBytes];
            rngService.GetBytes(bytes);

            // Base64 of n bytes has 4 * ceil(n / 3) chars: 16 bytes give 24 and 32 bytes give 44.
            return Convert.ToBase64String(bytes);
        }
    }
}
