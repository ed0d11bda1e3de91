/*
 * Extends the string contract with Unicode-named encrypt and decrypt variants.
 */
namespace DORMETRO.Encryption
{
    public interface IQmlCryptoTask : ICryptoTask
    {
        string EncryptUnicode(string plainText);

        string DecryptUnicode(string cipherText);
    }
}
