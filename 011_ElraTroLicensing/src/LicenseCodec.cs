using System;
using System.Security.Cryptography;

namespace ElraTro.Licensing
{
    /// <summary>Reads and writes the licence file and checks a licence's signature.</summary>
    public static class LicenseCodec
    {
        /// <summary>
        /// The format of an ordinary licence. A recovery grant is 101, so neither can pass as the
        /// other.
        /// </summary>
        public const int LicenseFormat = 1;

        /// <summary>The licence file's text: the signed blob as indented JSON.</summary>
        public static string Serialize(SignedLicense signed) => LicenseJson.Serialize(signed);

        /// <summary>
        /// Null when the text is not a signed blob: unreadable JSON or no payload. The signature is
        /// not checked here; that is Verify's job.
        /// </summary>
        public static SignedLicense Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                var signed = LicenseJson.Deserialize<SignedLicense>(text.Trim());
                return signed != null && !string.IsNullOrEmpty(signed.Payload) ? signed : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The licence, when its signature over the exact payload bytes holds for
        /// <paramref name="publicKey"/>; null on any failure: wrong format, missing fields, bad
        /// base64, bad signature, unreadable JSON or an empty LicenseId. A result only proves the
        /// licence is genuine; LicenseValidator decides whether it is usable here and now.
        /// </summary>
        public static LicenseInfo Verify(SignedLicense signed, RSAParameters publicKey)
        {
            if (signed == null || signed.Format != LicenseFormat || string.IsNullOrEmpty(signed.Payload) || string.IsNullOrEmpty(signed.Signature)) return null;
            try
            {
                var payload = Convert.FromBase64String(signed.Payload);
                using var rsa = RSA.Create();
                rsa.ImportParameters(publicKey);
                if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
                var info = LicenseJson.Deserialize<LicenseInfo>(payload);
                return info != null && !string.IsNullOrEmpty(info.LicenseId) ? info : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
