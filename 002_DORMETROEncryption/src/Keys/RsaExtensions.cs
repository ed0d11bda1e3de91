/*
 * Serialises an RSA key into the RSAKeyValue XML layout, with each element holding a
 * Base64-encoded number. This lets a key be stored as text and loaded back, as RsaKey's XML
 * constructor does through FromXmlString.
 */
using System;
using System.Security.Cryptography;

namespace DORMETRO.Encryption.Keys
{
    public static class RsaExtensions
    {
        /// <summary>
        /// Helper function to convert RSA key to a strings
        /// needed for Microsoft SQL implemented
        /// </summary>
        /// <param name="rsa"></param>
        /// <param name="includePrivateParameters"></param>
        /// <returns></returns>
        public static string ToXml(this RSA rsa, bool includePrivateParameters)
        {
            // ExportParameters throws a CryptographicException when private parameters are
            // requested but the key lacks them or cannot export them.
            var data = rsa.ExportParameters(includePrivateParameters);
            // The public form carries only Modulus and Exponent, which is enough to encrypt but
            // not to decrypt.
            if (includePrivateParameters == false)
            {
                return "<RSAKeyValue>" +
                               $"<Modulus>{Convert.ToBase64String(data.Modulus)}</Modulus>" +
                               $"<Exponent>{Convert.ToBase64String(data.Exponent)}</Exponent>" +
                           "</RSAKeyValue>";
            }
            else
            {
                // The private form adds P, Q, DP, DQ, InverseQ and the private exponent D.
                // Convert.ToBase64String throws if any of them is null.
                return "<RSAKeyValue>" +
                           $"<Modulus>{Convert.ToBase64String(data.Modulus)}</Modulus>" +
                           $"<Exponent>{Convert.ToBase64String(data.Exponent)}</Exponent>" +
                           $"<P>{Convert.ToBase64String(data.P)}</P>" +
                           $"<Q>{Convert.ToBase64String(data.Q)}</Q>" +
                           $"<DP>{Convert.ToBase64String(data.DP)}</DP>" +
                           $"<DQ>{Convert.ToBase64String(data.DQ)}</DQ>" +
                           $"<InverseQ>{Convert.ToBase64String(data.InverseQ)}</InverseQ>" +
                           $"<D>{Convert.ToBase64String(data.D)}</D>" +
                       "</RSAKeyValue>";
            }
        }
    }
}
