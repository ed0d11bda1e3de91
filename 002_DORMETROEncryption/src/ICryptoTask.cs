/*
 * Declares a pair of string operations: encrypting text and reversing that encryption.
 */
namespace DORMETRO.Encryption
{
    public interface ICryptoTask
    {
        string Encrypt(string plainText);

        string Decrypt(string cipherText);
    }
}
