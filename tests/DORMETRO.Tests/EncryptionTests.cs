/*
 * Checks every cipher task in DORMETRO.Encryption by round-tripping text and by pinning the exact
 * exceptions for bad input. The ciphers covered are AES from a password and salt or a key and IV,
 * the legacy ASCII, QML and QSB text ciphers, RSA keys from XML or a named container, the
 * RSA-plus-AES hybrid for strings and files, and per-user Windows data protection. EncryptionTests
 * uses only keys held in memory. NamedRsaKeyTests creates a fresh machine-store key container for
 * each test instance and deletes it in Dispose. It also joins the shared flag-state collection, so
 * it never runs in parallel with the feature flag tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DORMETRO.Encryption;
using DORMETRO.Encryption.Keys;
using Xunit;

#pragma warning disable CS0618 // the legacy ciphers are obsolete but still offered

namespace DORMETRO.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// Mixes two-byte, three-byte and CJK characters with ASCII, so a cipher that only handles
        /// one byte per character fails the round trip.
        /// </summary>
        private const string Text = "Ünïcode café € 漢字 and plain ASCII 123";
        /// <summary>
        /// The salt is the 16 bytes 1 to 16, which is above the 8-byte minimum checked below.
        /// </summary>
        private static readonly string Salt = Convert.ToBase64String(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray());

        [Fact]
        public void AesRoundTripsWithAPasswordAndSaltOrAKeyAndIv()
        {
            var task = new AesCryptoTask("password", Salt);
            var cipher = task.Encrypt(Text);
            Assert.NotEqual(Text, cipher);
            // A new instance built from the same password and salt decrypts the text, so the key
            // is derived deterministically from those two values.
            Assert.Equal(Text, new AesCryptoTask("password", Salt).Decrypt(cipher));
            Assert.NotEqual(cipher, new AesCryptoTask("other", Salt).Encrypt(Text));

            var key = Enumerable.Range(0, 16).Select(i => (byte)(i * 3)).ToArray();
            var iv = Enumerable.Range(0, 16).Select(i => (byte)(i * 5)).ToArray();
            // The key-and-IV constructor skips password derivation, and a 16-byte key selects
            // AES-128.
            Assert.Equal(Text, new AesCryptoTask(key, iv).Decrypt(new AesCryptoTask(key, iv).Encrypt(Text)));
        }

        [Fact]
        public void AesRejectsAShortSaltAndEmptyCipher()
        {
            var shortSalt = Convert.ToBase64String(new byte[7]);
            // Seven bytes is one short of the 8-byte minimum, and the message text is part of what
            // is checked.
            Assert.Equal("The specified salt size is smaller than 8 bytes", Assert.Throws<ArgumentException>(() => new AesCryptoTask("password", shortSalt)).Message);
            var task = new AesCryptoTask("password", Salt);
            // Assert.Throws matches the exact type, so null must give ArgumentNullException and
            // empty text must give the base ArgumentException.
            Assert.Throws<ArgumentNullException>(() => task.Decrypt(null));
            Assert.Throws<ArgumentException>(() => task.Decrypt(string.Empty));
            Assert.Throws<ArgumentNullException>(() => task.Encrypt(null));
        }

        [Fact]
        public void AsciiAndQmlCiphersRoundTripAnyTextInUrlSafeCharacters()
        {
            foreach (var task in new ICryptoTask[] { new AsciiCryptoTask(), new QmlCryptoTask(), new QmlCryptoTask("my own key") })
            {
                var cipher = task.Encrypt(Text);
                // The output uses only ASCII letters, digits and '%', whatever characters the
                // input contains.
                Assert.Matches("^[0-9A-Za-z%]+$", cipher);
                Assert.Equal(Text, task.Decrypt(cipher));
                // These ciphers reject null with a plain ArgumentException, not
                // ArgumentNullException.
                Assert.Throws<ArgumentException>(() => task.Encrypt(null));
                Assert.Throws<ArgumentException>(() => task.Decrypt(null));
            }

            var ownKey = new QmlCryptoTask("my own key").Encrypt(Text);
            // Text encrypted with a custom key does not come back under the default key, so the
            // key takes part in the cipher.
            Assert.NotEqual(Text, new QmlCryptoTask().Decrypt(ownKey));
        }

        [Fact]
        public void QmlUnicodeRoundTripsAQuestionDocumentAndCutsWhatFollowsIt()
        {
            const string question = "<QUESTION id=\"1\"><TEXT>Wat is één € waard? 漢字</TEXT></QUESTION>";
            // Anything after the closing QUESTION tag is dropped, so only the question document
            // survives the round trip.
            var cipher = new QmlCryptoTask().EncryptUnicode(question + " trailing text");
            Assert.DoesNotContain("<QUESTION", cipher);
            Assert.Equal(question, new QmlCryptoTask().DecryptUnicode(cipher));
            var usedForBoth = new QmlCryptoTask();
            usedForBoth.Encrypt(Text);
            // An earlier Encrypt call on the same instance does not change what EncryptUnicode
            // produces, so a fresh instance can still decode it.
            Assert.Equal(question, new QmlCryptoTask().DecryptUnicode(usedForBoth.EncryptUnicode(question)));

            // A question that is already plain text passes through DecryptUnicode unchanged.
            Assert.Equal(question, new QmlCryptoTask().DecryptUnicode(question));
            Assert.Throws<ArgumentException>(() => new QmlCryptoTask().EncryptUnicode(null));
            Assert.Throws<ArgumentException>(() => new QmlCryptoTask().DecryptUnicode(string.Empty));
        }

        [Fact]
        public void QsbRoundTripsAsUpperCaseHex()
        {
            const string plain = "Plain text, 123!";
            // A null key makes QsbCryptoTask fall back to its default key.
            foreach (var key in new[] { "my key", null })
            {
                var cipher = new QsbCryptoTask(key).Encrypt(plain);
                Assert.Matches("^[0-9A-F]+$", cipher);
                // Each character becomes two upper-case hex digits, so the 16-character text gives
                // 32 characters.
                Assert.Equal(plain.Length * 2, cipher.Length);
                Assert.Equal(plain, new QsbCryptoTask(key).Decrypt(cipher));
            }

            Assert.NotEqual(new QsbCryptoTask("my key").Encrypt(plain), new QsbCryptoTask(null).Encrypt(plain));
            // "G0" is not valid hex, and Decrypt returns an empty string instead of throwing.
            Assert.Equal(string.Empty, new QsbCryptoTask(null).Decrypt("G0" + new QsbCryptoTask(null).Encrypt(plain)));
            Assert.Throws<ArgumentNullException>(() => new QsbCryptoTask(null).Encrypt(null));
            Assert.Throws<ArgumentNullException>(() => new QsbCryptoTask(null).Decrypt(null));
        }

        [Fact]
        public void RsaKeysFromXmlDecryptWhatTheirPublicPartEncrypted()
        {
            // A throwaway 2048-bit key that is never persisted. Only its XML exports are handed to
            // RsaKey.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                var publicXml = rsa.ToXml(false);
                // The public-only export leaves out the private exponent element.
                Assert.DoesNotContain("<D>", publicXml);
                var publicOnly = new RsaCryptoTask(new RsaKey("public", publicXml));
                var full = new RsaCryptoTask(new RsaKey("full", rsa.ToXml(true)));

                var cipher = publicOnly.Encrypt(Text);
                Assert.Equal(Text, full.Decrypt(cipher));
                Assert.Equal("full", full.KeyName);
                // Without the private part, decryption fails with CryptographicException and not
                // an argument error.
                Assert.Throws<CryptographicException>(() => publicOnly.Decrypt(cipher));
                Assert.Throws<ArgumentException>(() => full.Encrypt(null));
                Assert.Throws<ArgumentException>(() => full.Decrypt(string.Empty));
            }
        }

        [Fact]
        public void StandardCryptoTaskProtectsForTheCurrentUser()
        {
            // Per-user Windows data protection, so only the same user on the same machine can
            // decrypt.
            var task = new StandardCryptoTask();
            var cipher = task.Encrypt(Text);
            Assert.Equal(Text, task.Decrypt(cipher));

            Assert.Throws<ArgumentException>(() => task.Encrypt(string.Empty));
            Assert.Throws<ArgumentException>(() => task.Decrypt(null));

            // The text is protected with an entropy the task does not use, so unprotecting it
            // inside the task fails.
            var otherEntropy = Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(Text), new byte[] { 1, 2, 3 }, DataProtectionScope.CurrentUser));
            Assert.ThrowsAny<CryptographicException>(() => task.Decrypt(otherEntropy));
            var broken = Convert.FromBase64String(cipher);
            // Flipping one byte in the middle breaks the protected blob's integrity check.
            broken[broken.Length / 2] ^= 0xFF;
            Assert.ThrowsAny<CryptographicException>(() => task.Decrypt(Convert.ToBase64String(broken)));
        }
    }

    /// <summary>
    /// Keys loaded by container name read ShareFFM.PaasEnabled, so these tests share the flag state's collection.
    /// </summary>
    [Collection(SharedFlagState.Name)]
    public class NamedRsaKeyTests : IDisposable
    {
        /// <summary>
        /// A unique container name per instance, and xUnit creates a new instance for each test, so
        /// tests never share or inherit a key.
        /// </summary>
        private readonly string _container = "dormetro.tests." + Guid.NewGuid().ToString("N");
        private readonly RSACryptoServiceProvider _machineKey;

        public NamedRsaKeyTests()
        {
            // Resets the shared flags, so PaasEnabled is false when keys are loaded by name.
            SharedFlagState.Reset();
            // The key lives in the machine key store, which is the store that
            // RsaCryptoTask(string) is expected to read.
            _machineKey = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = _container, Flags = CspProviderFlags.UseMachineKeyStore });
            // Mono makes and stores the key when it is first used.
            _machineKey.ExportParameters(false);
        }

        public void Dispose()
        {
            // With PersistKeyInCsp false, Clear deletes the container rather than only releasing
            // the handle. Reversing the two lines would leave the key stored.
            _machineKey.PersistKeyInCsp = false;
            _machineKey.Clear();
        }

        [Fact]
        public void RsaCryptoTaskLoadsAMachineStoreKeyByName()
        {
            var task = new RsaCryptoTask(_container);
            Assert.Equal(_container, task.KeyName);
            var cipher = task.Encrypt(Text);
            // The test key decrypts the result with OAEP padding and reads the bytes as UTF-8,
            // which fixes the padding and encoding that RsaCryptoTask uses.
            Assert.Equal(Text, Encoding.UTF8.GetString(_machineKey.Decrypt(Convert.FromBase64String(cipher), true)));
            Assert.Equal(Text, new RsaCryptoTask(_container).Decrypt(cipher));

            // An unknown container name throws instead of silently creating a new key.
            Assert.ThrowsAny<CryptographicException>(() => new RsaCryptoTask("dormetro.tests.unknown." + Guid.NewGuid().ToString("N")));
            Assert.Throws<ArgumentException>(() => new RsaCryptoTask(string.Empty));
        }

        /// <summary>
        /// This class's own shorter sample text, separate from the constant in EncryptionTests.
        /// </summary>
        private const string Text = "Hybrid café € text";

        [Fact]
        public void RsaWithAesJoinsKeyNamePassphraseSaltAndTextAndDecryptsByName()
        {
            var cipher = new RsaWithAesCryptoTask(_container).Encrypt(Text);
            // The format is key name, RSA-encrypted passphrase, Base64 salt and AES cipher text,
            // joined by '$'.
            var parts = cipher.Split('$');
            Assert.Equal(4, parts.Length);
            Assert.Equal(_container, parts[0]);
            Assert.Equal(16, Convert.FromBase64String(parts[2]).Length);
            var passphrase = new RsaCryptoTask(_container).Decrypt(parts[1]);
            // Decrypting by hand with the RSA-recovered passphrase and the 16-byte salt repeats
            // the hybrid scheme step by step.
            Assert.Equal(Text, new AesCryptoTask(passphrase, parts[2]).Decrypt(parts[3]));

            // A task with no key finds the RSA key from the container name in the first field.
            Assert.Equal(Text, new RsaWithAesCryptoTask().Decrypt(cipher));

            using (var other = new RSACryptoServiceProvider(2048))
            {
                var otherTask = new RsaCryptoTask(new RsaKey("other", other.ToXml(true)));
                var otherCipher = new RsaWithAesCryptoTask(otherTask).Encrypt(Text);
                Assert.StartsWith("other$", otherCipher);
                // A key loaded from XML cannot be found by its name, so its RSA task must be
                // passed to Decrypt.
                Assert.Equal(Text, new RsaWithAesCryptoTask().Decrypt(otherCipher, otherTask));
            }

            // A task created without a key cannot encrypt and throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new RsaWithAesCryptoTask().Encrypt(Text));
        }

        [Fact]
        public void RsaWithAesEncryptsAndDecryptsAFileInPlace()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            // 5000 bytes is not a multiple of the 16-byte AES block, so padding of the last block
            // is exercised as well.
            var content = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(path, content);
            try
            {
                var task = new RsaWithAesCryptoTask(_container);
                // The file is rewritten in place, and the IV and key needed to decrypt it are
                // returned through out parameters.
                task.EncryptFile(path, out var iv, out var key);
                Assert.NotEqual(content, File.ReadAllBytes(path));
                // The temporary ".tmp" file used while rewriting is removed afterwards.
                Assert.False(File.Exists(path + ".tmp"));

                using (var other = new RSACryptoServiceProvider(2048))
                {
                    var wrongKey = new RsaWithAesCryptoTask(new RsaCryptoTask(new RsaKey("other", other.ToXml(true))));
                    // A different RSA key fails with a cryptographic error and leaves the
                    // encrypted file in place.
                    Assert.ThrowsAny<CryptographicException>(() => wrongKey.DecryptFile(path, iv, key));
                    Assert.True(File.Exists(path));
                }

                task.DecryptFile(path, iv, key);
                Assert.Equal(content, File.ReadAllBytes(path));
                Assert.False(File.Exists(path + ".tmp"));

                var missing = path + ".missing";
                // A missing file raises FileNotFoundException for both directions.
                Assert.Throws<FileNotFoundException>(() => task.EncryptFile(missing, out _, out _));
                Assert.Throws<FileNotFoundException>(() => task.DecryptFile(missing, iv, key));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
