using System.Security.Cryptography;
using DORMETRO.FeatureFlag;

namespace DORMETRO.Encryption.Keys
{
    /// <summary>
    /// Holds one RSA key, loaded by container name or rebuilt from XML, with its public XML cached
    /// at construction.
    /// </summary>
    public class RsaKey : IRsaKey
    {
        private string _privateKey;

        public string KeyContainerName { get; private set; }

        public string PrivateKey
        {
            get
            {
                // Exported lazily on first read, then cached; throws if the provider's key is not
                // exportable.
                if (string.IsNullOrEmpty(_privateKey))
                {
                    _privateKey = RsaProvider.ToXmlString(true);
                }

                return _privateKey;
            }
        }

        public string PublicKey { get; private set; }

        public RSACryptoServiceProvider RsaProvider { get; private set; }

        public RsaKey(string keyContainerName)
        {
            KeyContainerName = keyContainerName;

            // When the flag is on, the key comes from the cloud vault instead of the local machine
            // store.
            if (ShareFFM.PaasEnabled)
            {
                RsaProvider = AzureKeyVault.GetRsaCryptoServiceProviderUsingKeyContainerName(KeyContainerName);
                PublicKey = RsaProvider.ToXmlString(false);
            }
            else
            {
                // load the parameters associated with the unique keycontainer name
                var parameters = new CspParameters
                {
                    KeyContainerName = KeyContainerName
                };

                // this means that the computer that has this key installed that
                // this code is called from can encrypt/decrypt with the key
                // required for sql server to use encrypted strings
                parameters.Flags |= CspProviderFlags.UseMachineKeyStore;

                // get the existing key to use based on the name only - silent stop
                parameters.Flags |= CspProviderFlags.UseExistingKey;

                // use the parameters that load the key from existing installed key
                RsaProvider = new RSACryptoServiceProvider(parameters);

                // get public key string for use encryption only; this is
                // useful for storing just as the public key in cases where
                // all that we need is encryption
                PublicKey = RsaProvider.ToXmlString(false);
            }
        }

        public RsaKey(string keyName, string xml)
        {
            // store the key name value
            KeyContainerName = keyName;

            // The container name is only recorded here; the ephemeral flag keeps the key out of
            // any persisted container.
            var parameters = new CspParameters
            {
                KeyContainerName = KeyContainerName
            };

            // set the RSA key from xml string (see ToXml method)
            parameters.Flags |= CspProviderFlags.CreateEphemeralKey;
            RsaProvider = new RSACryptoServiceProvider(parameters);
            // Replaces the generated key with the one in the XML; malformed XML throws here.
            RsaProvider.FromXmlString(xml);

            // get public key string for use encryption only; this is
            // useful for storing just as the public key in cases where
            // all that we need is encryption
            PublicKey = RsaProvider.ToXmlString(false);
        }
    }
}
