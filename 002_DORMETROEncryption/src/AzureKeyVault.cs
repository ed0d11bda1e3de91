/*
 * Builds an RSA provider for a key container name from a Key Vault secret holding one JSON Web Key
 * or a "keys" set, and caches the exported key as XML for 60 minutes per name. On a miss, an
 * expired entry or a blank cached value, it reads the vault URL from an environment variable
 * (machine scope first, then process), fetches the secret, picks a key, imports it and caches it.
 * Otherwise it loads the cached XML. Either way, each call returns a new provider.
 */
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.IdentityModel.Tokens;
using DORMETRO.Utilities;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace DORMETRO.Encryption
{
	public static class AzureKeyVault
	{
		/// <summary>
		/// Maps each container name to its key XML and an expiry time taken from SystemTime.
		/// </summary>
		private static ConcurrentDictionary<string, (string, DateTime)> _cache = new ConcurrentDictionary<string, (string, DateTime)>();

		public static RSACryptoServiceProvider GetRsaCryptoServiceProviderUsingKeyContainerName(string keyContainerName)
		{
			if (!_cache.ContainsKey(keyContainerName) || 
				_cache[keyContainerName].Item2 < SystemTime.UtcNow() || 
				string.IsNullOrWhiteSpace(_cache[keyContainerName].Item1))
			{
				var keyVaultUrl = Environment.GetEnvironmentVariable("QM_KeyVaultUrl", EnvironmentVariableTarget.Machine) ?? Environment.GetEnvironmentVariable("QM_KeyVaultUrl");
				// Secret names use dashes where container names have dots, so "a.b" is looked up
				// as "a-b".
				var secretName = keyContainerName.Replace('.', '-');
				var credential = new DefaultAzureCredential();
				var secretClient = new SecretClient(new Uri(keyVaultUrl), credential);

				var secretValue = secretClient.GetSecret(secretName).Value.Value;

				using var document = JsonDocument.Parse(secretValue);
				var root = document.RootElement;

				var nowEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				JsonElement? selected = null;
				long minFutureExp = long.MaxValue;

				// From a "keys" array, the key with the earliest future exp wins, and entries
				// whose exp is missing or unparseable are skipped. With now 1000 and exps 900,
				// 1500 and 1200, the key with 1200 is chosen.
				if (root.TryGetProperty("keys", out var keysElement) && keysElement.ValueKind == JsonValueKind.Array)
				{
					foreach (var key in keysElement.EnumerateArray())
					{
						if (!key.TryGetProperty("exp", out var expElement))
							continue;

						long expValue;

						// Handle both numeric and string expirations
						if (expElement.ValueKind == JsonValueKind.Number && expElement.TryGetInt64(out expValue) ||
							expElement.ValueKind == JsonValueKind.String && long.TryParse(expElement.GetString(), out expValue))
						{
							if (expValue > nowEpoch && expValue < minFutureExp)
							{
								selected = key;
								minFutureExp = expValue;
							}
						}
					}
				}
				else if (root.TryGetProperty("exp", out var expProp) && expProp.ValueKind == JsonValueKind.Number &&
						 expProp.TryGetInt64(out var expValue) && expValue > nowEpoch)
				{
					// A root-level key is used only when its exp is a number, not a string, and
					// lies in the future.
					selected = root;
				}

				if (selected is null)
					throw new InvalidOperationException("No valid JWK found, keys might be expired.");

				var jwk = selected.Value;

				var securityKey = JsonWebKey.Create(jwk.GetRawText());
				var provider = new RSACryptoServiceProvider();
				provider.ImportParameters(new RSAParameters
				{
					D = Base64UrlEncoder.DecodeBytes(securityKey.D),
					DP = Base64UrlEncoder.DecodeBytes(securityKey.DP),
					DQ = Base64UrlEncoder.DecodeBytes(securityKey.DQ),
					Exponent = Base64UrlEncoder.DecodeBytes(securityKey.E),
					InverseQ = Base64UrlEncoder.DecodeBytes(securityKey.QI),
					Modulus = Base64UrlEncoder.DecodeBytes(securityKey.N),
					P = Base64UrlEncoder.DecodeBytes(securityKey.P),
					Q = Base64UrlEncoder.DecodeBytes(securityKey.Q)
				});

				// Passing true includes the private parameters, so providers rebuilt from the
				// cache can still decrypt.
				_cache[keyContainerName] = (provider.ToXmlString(true), SystemTime.UtcNow().AddMinutes(60));
				return provider;
			}

			var cachedKey = _cache[keyContainerName].Item1;
			var cachedProvider = new RSACryptoServiceProvider();
			cachedProvider.FromXmlString(cachedKey);

			return cachedProvider;
		}

	}
}
