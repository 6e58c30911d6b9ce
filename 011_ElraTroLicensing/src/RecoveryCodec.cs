/*
 * Supports recovering owner access on a licensed PC through a server-signed recovery grant. A
 * caller makes a nonce with NewNonce and puts it in a RecoveryRequest with the signed licence,
 * machine identity, purpose and PIN or OTP details, then sends it with RecoveryApi.RequestAsync. A
 * reply may ask for an OTP first, or return the grant wrapped in a SignedLicense.
 * RecoveryCodec.Verify checks the RSA signature and returns the RecoveryGrant, and Problem then
 * tests it against the local licence, machine hashes, purpose, nonce and clock, where null means
 * every check passed. Sign produces the same envelope from the issuing side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace ElraTro.Licensing
{
    public static class RecoveryPurposes
    {
        public const string ResetOwnerPassword = "ResetOwnerPassword";
        public const string OpenSupportAccess = "OpenSupportAccess";

        /// <summary>
        /// The comparison is exact and case-sensitive, so a purpose in any other casing, or null,
        /// is unknown and Verify rejects the grant.
        /// </summary>
        public static bool IsKnown(string p) => p == ResetOwnerPassword || p == OpenSupportAccess;
    }

    [DataContract]
    public sealed class RecoveryRequest
    {
        /// <summary>
        /// As in the other contracts, this callback supplies the non-null defaults that the skipped
        /// initializers would have set. A partial request therefore still has License, Machine and
        /// empty strings.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext c)
        {
            License = new SignedLicense();
            Machine = new MachineIdentity();
            Purpose = Nonce = AppVersion = string.Empty;
        }

        /// <summary>How the owner proves who they are: "otp" or blank for the recovery PIN.</summary>
        [DataMember(Name = "method", EmitDefaultValue = false)] public string Method { get; set; }
        [DataMember(Name = "challengeId", EmitDefaultValue = false)] public string ChallengeId { get; set; }
        [DataMember(Name = "otp", EmitDefaultValue = false)] public string Otp { get; set; }
        /// <summary>
        /// License, Machine, Purpose and Nonce have no EmitDefaultValue setting and are always
        /// serialized. The optional proof fields are dropped while they are null.
        /// </summary>
        [DataMember(Name = "license")] public SignedLicense License { get; set; } = new SignedLicense();
        [DataMember(Name = "machine")] public MachineIdentity Machine { get; set; } = new MachineIdentity();
        [DataMember(Name = "purpose")] public string Purpose { get; set; } = string.Empty;
        [DataMember(Name = "nonce")] public string Nonce { get; set; } = string.Empty;
        [DataMember(Name = "pin", EmitDefaultValue = false)] public string Pin { get; set; }
        [DataMember(Name = "appVersion", EmitDefaultValue = false)] public string AppVersion { get; set; } = string.Empty;
    }

    [DataContract]
    public sealed class RecoveryGrant
    {
        /// <summary>
        /// These defaults also give MachineHashes an empty list. Problem can then count and
        /// intersect the hashes even when the JSON has no machineHashes key.
        /// </summary>
        [OnDeserializing]
        private void SetDefaults(StreamingContext c)
        {
            GrantId = LicenseId = ActivationId = Nonce = Purpose = Method = string.Empty;
            MachineHashes = new List<string>();
        }

        [DataMember(Name = "grantId")] public string GrantId { get; set; } = string.Empty;
        [DataMember(Name = "licenseId")] public string LicenseId { get; set; } = string.Empty;
        [DataMember(Name = "activationId")] public string ActivationId { get; set; } = string.Empty;
        [DataMember(Name = "issuedAtUtc")] public DateTime IssuedAtUtc { get; set; }
        [DataMember(Name = "expiresAtUtc")] public DateTime ExpiresAtUtc { get; set; }
        [DataMember(Name = "machineHashes")] public List<string> MachineHashes { get; set; } = new List<string>();
        [DataMember(Name = "nonce")] public string Nonce { get; set; } = string.Empty;
        [DataMember(Name = "purpose")] public string Purpose { get; set; } = string.Empty;
        /// <summary>How the owner proved it was them.</summary>
        [DataMember(Name = "method")] public string Method { get; set; } = string.Empty;
    }

    [DataContract]
    public sealed class RecoveryResponse
    {
        /// <summary>
        /// Grant arrives still wrapped and signed, and must pass RecoveryCodec.Verify before its
        /// content is used.
        /// </summary>
        [DataMember(Name = "grant", EmitDefaultValue = false)] public SignedLicense Grant { get; set; }
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error { get; set; }
        /// <summary>
        /// OtpRequired alone is enough for RequestAsync to accept the reply, with ChallengeId,
        /// MaskedMobile and OtpExpiresInSeconds sent alongside it.
        /// </summary>
        [DataMember(Name = "otpRequired", EmitDefaultValue = false)] public bool OtpRequired { get; set; }
        [DataMember(Name = "challengeId", EmitDefaultValue = false)] public string ChallengeId { get; set; }
        [DataMember(Name = "maskedMobile", EmitDefaultValue = false)] public string MaskedMobile { get; set; }
        [DataMember(Name = "otpExpiresInSeconds", EmitDefaultValue = false)] public int OtpExpiresInSeconds { get; set; }
        [DataMember(Name = "verified", EmitDefaultValue = false)] public bool Verified { get; set; }
        [DataMember(Name = "method", EmitDefaultValue = false)] public string Method { get; set; }
    }

    /// <summary>Signs and verifies <see cref="RecoveryGrant"/>s with an RSA key; a grant travels
    /// inside a <see cref="SignedLicense"/>.</summary>
    public static class RecoveryCodec
    {
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

        /// <summary>
        /// The grant is serialized to UTF-8 JSON once, and those exact bytes are signed with
        /// SHA-256 and PKCS#1 v1.5 padding and sent base64-encoded. The verifier therefore checks
        /// the same bytes rather than a re-serialized copy. Format 101 marks the envelope as a
        /// recovery grant.
        /// </summary>
        public static SignedLicense Sign(RecoveryGrant grant, RSA privateKey)
        {
            var payload = LicenseJson.SerializeToUtf8(grant);
            var sig = privateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new SignedLicense { Format = 101, Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(sig) };
        }

        public static RecoveryGrant Verify(SignedLicense signed, RSAParameters publicKey)
        {
            // Cheap rejections come first: a missing envelope, any format other than 101, or an
            // empty payload or signature returns null without touching RSA.
            if (signed == null || signed.Format != 101 || string.IsNullOrEmpty(signed.Payload) || string.IsNullOrEmpty(signed.Signature)) return null;
            try
            {
                var payload = Convert.FromBase64String(signed.Payload);
                // A fresh RSA object is loaded with the public parameters on each call and
                // disposed afterwards.
                using var rsa = RSA.Create();
                rsa.ImportParameters(publicKey);
                if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
                var g = LicenseJson.Deserialize<RecoveryGrant>(payload);
                // A correctly signed grant is still refused when its GrantId is empty or its
                // purpose is not a known value. Bad base64, bad key parameters or unreadable JSON
                // throw into the catch, so every failure comes back as null.
                return g != null && !string.IsNullOrEmpty(g.GrantId) && RecoveryPurposes.IsKnown(g.Purpose) ? g : null;
            }
            catch { return null; }
        }

        /// <summary>Applies all the checks a recovery answer has to clear; null when it is fine.</summary>
        public static string Problem(RecoveryGrant grant, LicenseInfo license, MachineIdentity machine, string purpose, DateTime nowUtc, string expectedNonce = null)
        {
            // Checks run in a fixed order and the first failure's message is returned, so a null
            // grant or licence is reported before any field is compared.
            if (grant == null) return "The recovery answer is not genuine. Ask for a new OTP or PIN.";
            if (license == null) return "This PC has no valid ElraTro licence, so access cannot be recovered here.";
            // Purpose must match exactly, using an ordinal, case-sensitive comparison.
            if (grant.Purpose != purpose)
                return "The recovery answer was made for something else. Start again.";
            // Nonce binding stops a relayed answer from being replayed against a different request.
            if (expectedNonce != null && !string.Equals(grant.Nonce, expectedNonce, StringComparison.Ordinal))
                return "The recovery answer does not belong to this request. Start again.";
            // Licence and activation IDs are compared ignoring case, and both must match.
            if (!string.Equals(grant.LicenseId, license.LicenseId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(grant.ActivationId, license.ActivationId, StringComparison.OrdinalIgnoreCase))
                return "The recovery answer is for another licence or computer.";

            // At least 2 of the hardware hashes must still match. Fewer than that = a different computer.
            var required = Math.Min(2, Math.Max(1, grant.MachineHashes.Count));
            // required is 1 when the grant lists zero or one hash, and 2 otherwise. Intersect
            // yields distinct values, so a hash repeated in either list counts once. Example:
            // grant hashes A, B, C against machine hashes B, C, D give 2 in common and pass;
            // against C, D only, they give 1 and fail. A grant with no hashes needs 1 in common
            // and so never passes.
            var common = grant.MachineHashes.Intersect(machine.Hashes, StringComparer.OrdinalIgnoreCase).Count();
            if (common < required)
                return "The recovery answer is for another computer.";

            // nowUtc comes from the caller, so these comparisons assume it is in UTC like the
            // grant times.
            if (nowUtc > grant.ExpiresAtUtc)
                return "The recovery answer has expired. Start again.";
            // Up to ten minutes of clock skew before issue are tolerated. With IssuedAtUtc at
            // 12:00, a local time of 11:55 passes and 11:45 is reported as a wrong clock.
            if (nowUtc < grant.IssuedAtUtc.AddMinutes(-10))
                return "This PC's clock is wrong. Correct the date and time and start again.";
            return null;
        }

        public static string NewNonce()
        {
            // Eighteen random bytes encode to exactly 24 base64 characters with no padding.
            // Swapping + and / for - and _ makes the nonce safe in URLs, and the TrimEnd has no
            // effect at this length.
            var bytes = new byte[18];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }

    /// <summary>Asks the licence server for a recovery grant.</summary>
    public static class RecoveryApi
    {
        /// <summary>
        /// Each call creates and disposes its own HttpClient, with the same slash handling and
        /// 30-second timeout as LicenseApiClient. A reply is kept when it has a Grant, an Error or
        /// OtpRequired; otherwise the HTTP status code is reported. A timeout and a cancelled ct
        /// both end in the TaskCanceledException branch.
        /// </summary>
        public static async System.Threading.Tasks.Task<RecoveryResponse> RequestAsync(string serverUrl, RecoveryRequest request, System.Threading.CancellationToken ct = default)
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
                using var content = new System.Net.Http.StringContent(LicenseJson.Serialize(request, indented: false), Encoding.UTF8, "application/json");
                using var response = await http.PostAsync("api/recovery", content, ct).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                RecoveryResponse parsed = null; try { parsed = LicenseJson.Deserialize<RecoveryResponse>(text); } catch { }
                if (parsed != null && (parsed.Grant != null || parsed.Error != null || parsed.OtpRequired)) return parsed;
                return new RecoveryResponse { Error = string.Format("The license server sent an unexpected reply ({0}). Update ElraTro or try again later.", (int)response.StatusCode) };
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                return new RecoveryResponse { Error = "The licence server (" + serverUrl.TrimEnd('/') + ") did not answer in time. Check the internet connection and try again." + LicenseEndpoints.UnreachableHint(serverUrl) };
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Trailing periods on the inner message are trimmed before one is added, so the
                // sentence ends with exactly one. The test-server hint replaces the support advice
                // only when UsesTestServer returns true.
                return new RecoveryResponse { Error = "Could not reach the licence server (" + serverUrl.TrimEnd('/') + "): " + ex.GetBaseException().Message.TrimEnd('.') + "."
                    + (LicenseEndpoints.UsesTestServer(serverUrl) ? LicenseEndpoints.UnreachableHint(serverUrl) : " Recovering access needs the internet - check the connection, or call ElraTro support.") };
            }
        }
    }
}
