/*
 * Extends the string contract with a read-only KeyName property.
 */
namespace DORMETRO.Encryption
{
    public interface IRsaCryptoTask : ICryptoTask
    {
        string KeyName { get; }
    }
}
