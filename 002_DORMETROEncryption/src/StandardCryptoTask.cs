using System;
using System.Text;
using System.Security.Cryptography;

namespace DORMETRO.Encryption
{
    /// <summary>
    /// Wraps text with the current user's protected data store, so only the same Windows user can
    /// decrypt what this class encrypts.
    /// </summary>
    public class StandardCryptoTask : ICryptoTask
    {
        #region Parameters

        private const string EmptyArgumentExceptionMessage =
            "Parameter cannot be null or empty";

        /// <summary>
        /// Extra entropy passed to every Protect and Unprotect call; changing it makes all earlier
        /// ciphertext undecryptable.
        /// </summary>
        private readonly byte[] _serverKeyArray;

        #endregion Parameters

        #region Constructor

        /// <summary>
        /// Constructor to initialize the crypto server-based key
        /// </summary>
        public StandardCryptoTask()
        {
            // decode chosen key to use with the local key
            // this can be changed to any string without concern
            // unless something else is using this method
            // it is a secret key basically
            _serverKeyArray = Encoding.Unicode.GetBytes(
                "<server-crypto-key>");
        }

        #endregion Constructor

        /// <summary>
        /// Main method to convert to encrypted string 
        /// </summary>
        /// <param name="plainText"></param>
        /// <returns></returns>
        public string Encrypt(string plainText)
        {
            // Null and empty input are rejected rather than encrypted, so an empty string never
            // round-trips.
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentException(EmptyArgumentExceptionMessage, nameof(plainText));
            }
            // Text is encoded as UTF-16 before protecting; Decrypt must decode with the same
            // encoding.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(plainText),
                _serverKeyArray, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Main method to convert a string to decrypted string 
        /// </summary>
        /// <param name="cipherText"></param>
        /// <returns></returns>
        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                throw new ArgumentException(EmptyArgumentExceptionMessage, nameof(cipherText));
            }
            // Throws if the input is not valid Base64, or if the data was protected by another
            // user or with different entropy.
            byte[] byteText = ProtectedData.Unprotect(Convert.FromBase64String(cipherText),
                _serverKeyArray, DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(byteText);
        }
    }
}
