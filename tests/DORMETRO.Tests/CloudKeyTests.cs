/*
 * Tests RsaCryptoTask against a local key vault server started for each test. The tests check that
 * the right JWK is taken from a vault secret, that a secret holding only expired keys is refused,
 * and that a fetched key is kept for sixty minutes. The constructor clears and sets the sign-in
 * and vault variables, starts the server script, waits for its ready line and resets the shared
 * flag state. Dispose restores the clock and flags, stops the server and deletes its secrets
 * folder. Each test makes its keys here, writes them as secret files the server serves, and proves
 * which key was used by decrypting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DORMETRO.Encryption;
using DORMETRO.FeatureFlag;
using DORMETRO.Utilities;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace DORMETRO.Tests
{
    /// <summary>
    /// RsaKey with QM_ODCloudEnabled on, against the key vault stand-in in stubs/keyvault
    /// (run stubs/keyvault/setup.sh first). The sign-in variables point at the stand-in before
    /// any credential is made, so nothing leaves 127.0.0.1.
    /// </summary>
    [Collection(SharedFlagState.Name)]
    public class CloudKeyTests : IDisposable
    {
        private readonly string _secrets = Path.Combine(Path.GetTempPath(), "dormetro-vault-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;
        /// <summary>
        /// Key expiry times are measured from this real clock reading, not from SystemTime, so
        /// moving SystemTime later does not expire any test key.
        /// </summary>
        private readonly long _now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public CloudKeyTests()
        {
            // Clearing these leaves the identity endpoint variables set below as the only sign-in
            // settings present.
            foreach (var name in new[] { "AZURE_CLIENT_ID", "AZURE_TENANT_ID", "AZURE_CLIENT_SECRET", "MSI_ENDPOINT" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
            int identityPort = UtilitiesTests.FreePort(), vaultPort = UtilitiesTests.FreePort();
            Environment.SetEnvironmentVariable("IDENTITY_ENDPOINT", $"http://127.0.0.1:{identityPort}/msi/token");
            Environment.SetEnvironmentVariable("IDENTITY_HEADER", "tests");
            // The host name kv.localhost matches the certificate handed to the server below.
            Environment.SetEnvironmentVariable("QM_KeyVaultUrl", $"https://kv.localhost:{vaultPort}/");

            var keyvault = FindStubFolder();
            Directory.CreateDirectory(_secrets);
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{keyvault}/server.py\" {identityPort} {vaultPort} \"{_secrets}\" \"{keyvault}/cert/kv.localhost.pem\" \"{keyvault}/cert/kv.localhost.key\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Waiting for the server's first line means no test reaches the ports before the
            // server is listening.
            Assert.Equal("ready", _server.StandardOutput.ReadLine());

            SharedFlagState.Reset();
            ShareFFM.SetPaasEnabled(true);
        }

        public void Dispose()
        {
            SharedFlagState.Reset();
            SystemTime.UtcNow = () => DateTime.UtcNow;
            // The server is killed and waited for before its folder is deleted, so no open files
            // block Directory.Delete.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_secrets, true);
        }

        private static string FindStubFolder()
        {
            // Walks up from the test binaries' folder toward the root, so the test runs from any
            // build output depth.
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            {
                var keyvault = Path.Combine(folder.FullName, "stubs", "keyvault");
                if (Directory.Exists(keyvault))
                {
                    return keyvault;
                }
            }
            throw new DirectoryNotFoundException("stubs/keyvault");
        }

        private static string Jwk(RSAParameters key, string exp)
        {
            string Part(byte[] bytes) => Base64UrlEncoder.Encode(bytes);
            // exp is inserted as given, so a caller can pass a bare number or a quoted string;
            // every RSA part is base64url encoded.
            return $"{{\"kty\":\"RSA\",\"n\":\"{Part(key.Modulus)}\",\"e\":\"{Part(key.Exponent)}\",\"d\":\"{Part(key.D)}\",\"p\":\"{Part(key.P)}\",\"q\":\"{Part(key.Q)}\",\"dp\":\"{Part(key.DP)}\",\"dq\":\"{Part(key.DQ)}\",\"qi\":\"{Part(key.InverseQ)}\",\"exp\":{exp}}}";
        }

        private static RSAParameters NewKey()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Exporting with true includes the private parts that Jwk writes.
                return rsa.ExportParameters(true);
            }
        }

        private void WriteSecret(string name, string value) => File.WriteAllText(Path.Combine(_secrets, name), value);

        private static bool Decrypts(string keyContainerName, RSAParameters key)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus, Exponent = key.Exponent });
                // Only the public half is imported, and true selects OAEP padding. Decrypting with
                // any other key fails, which is caught below and counts as false.
                var cipher = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("secret text"), true));
                try
                {
                    return new RsaCryptoTask(keyContainerName).Decrypt(cipher) == "secret text";
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }
        }

        [Fact]
        public void TheKeyWithTheSoonestFutureExpiryIsTakenFromTheVault()
        {
            RSAParameters expired = NewKey(), soonest = NewKey(), later = NewKey();
            // The secret written as a-b is the one the test expects the container name a.b to
            // read. The key expiring in 3600 seconds, given as a quoted string, must win over the
            // one expiring in 7200 seconds and over the one that expired 60 seconds ago.
            WriteSecret("a-b", $"{{\"keys\":[{Jwk(expired, (_now - 60).ToString())},{Jwk(later, (_now + 7200).ToString())},{Jwk(soonest, $"\"{_now + 3600}\"")}]}}");
            Assert.True(Decrypts("a.b", soonest));
            Assert.False(Decrypts("a.b", later));

            var single = NewKey();
            WriteSecret("single-key", Jwk(single, (_now + 3600).ToString()));
            Assert.True(Decrypts("single.key", single));

            WriteSecret("all-expired", $"{{\"keys\":[{Jwk(expired, (_now - 60).ToString())}]}}");
            // With only an expired key in the secret, creating the task itself is expected to
            // fail.
            var ex = Assert.Throws<InvalidOperationException>(() => new RsaCryptoTask("all.expired"));
            Assert.StartsWith("No valid JWK found", ex.Message);
        }

        [Fact]
        public void AKeyIsCachedForSixtyMinutes()
        {
            var start = DateTime.UtcNow;
            SystemTime.UtcNow = () => start;
            RSAParameters first = NewKey(), second = NewKey();
            WriteSecret("cached-key", Jwk(first, (_now + 7200).ToString()));
            Assert.True(Decrypts("cached.key", first));

            WriteSecret("cached-key", Jwk(second, (_now + 7200).ToString()));
            // The secret now holds a new key, but 59 minutes after the first fetch the first key
            // must still be used.
            SystemTime.UtcNow = () => start.AddMinutes(59);
            Assert.True(Decrypts("cached.key", first));

            // At 61 minutes the cached key has aged out, so the new key is read from the vault.
            SystemTime.UtcNow = () => start.AddMinutes(61);
            Assert.True(Decrypts("cached.key", second));
        }
    }
}
