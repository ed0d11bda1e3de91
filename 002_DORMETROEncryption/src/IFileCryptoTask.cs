/*
 * Declares file encryption by path, where the two strings EncryptFile returns must be passed back
 * to DecryptFile.
 */
namespace DORMETRO.Encryption
{
    public interface IFileCryptoTask
    {
        void EncryptFile(string path, out string encryptedAesIV, out string encryptedAesKey);

        void DecryptFile(string path, string encryptedAesIV, string encryptedAesKey);
    }
}
