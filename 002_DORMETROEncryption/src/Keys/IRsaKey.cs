/*
 * Describes an RSA key by its container name, its public and private key strings, and the provider
 * that performs the operations.
 */
using System.Security.Cryptography;

namespace DORMETRO.Encryption.Keys
{
    public interface IRsaKey
    {
        string KeyContainerName { get; }

        string PrivateKey { get; }

        string PublicKey { get; }

        RSACryptoServiceProvider RsaProvider { get; }
    }
}
