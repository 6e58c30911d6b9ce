/*
 * Verifies licence files offline by running checks in a fixed order and returning the first one
 * that fails. The checks are presence, a non-blank signature, an ECDSA SHA-256 signature over
 * GetDataToSign, the machine fingerprint, and expiry with a grace period. GenerateSignedLicence
 * signs that same GetDataToSign text with a private key. Signing and verification therefore agree
 * only while GetDataToSign yields identical text for identical fields. JSON export and import
 * round-trip a LicenceFile.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Licensing;

/// <summary>
/// Default implementation of <see cref="ILicenceService"/>.
/// Verifies licence signatures offline with an ECDSA P-256 public key.
/// </summary>
public class LicenceService : ILicenceService
{
    /// <summary>
    /// Used only to verify signatures. It must be the public half of the key that signed the
    /// licences.
    /// </summary>
    private readonly ECDsa _publicKey;

    public LicenceService(ECDsa? publicKey = null)
    {
        // When no key is passed, a newly generated P-256 key is used.
        _publicKey = publicKey ?? ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }

    public string GetMachineFingerprint()
    {
        try
        {
            var machineName = Environment.MachineName;
            var os = Environment.OSVersion.ToString();
            var processors = Environment.ProcessorCount.ToString();
            var user = Environment.UserName;

            // A change to any part (machine name, OS version, processor count or user name)
            // changes the fingerprint. Licences bound to the old fingerprint then fail with
            // MachineMismatch.
            var raw = $"{machineName}|{os}|{processors}|{user}";
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            // Takes the first 16 hex characters, which are the first 8 bytes of the SHA-256
            // digest.
            return Convert.ToHexString(hash).Substring(0, 16);
        }
        catch
        {
            // Returned if any of the environment lookups throws.
            return "DEFAULT-WORKSTATION-01";
        }
    }

    public LicenceValidationResult ValidateLicence(LicenceFile? licence, TimeSpan? gracePeriod = null)
    {
        if (licence == null)
        {
            return new LicenceValidationResult(
                LicenceStatus.Missing,
                "No licence file installed",
                null);
        }

        if (string.IsNullOrWhiteSpace(licence.Signature))
        {
            return new LicenceValidationResult(
                LicenceStatus.InvalidSignature,
                "Licence signature is missing",
                licence);
        }

        try
        {
            var dataBytes = Encoding.UTF8.GetBytes(licence.GetDataToSign());
            // Invalid base64 throws FormatException. It is caught below and reported as
            // InvalidSignature, the same as a failed verification.
            var sigBytes = Convert.FromBase64String(licence.Signature);

            // The signature is checked before fingerprint and expiry, so a licence that fails
            // verification never reaches those checks.
            if (!_publicKey.VerifyData(dataBytes, sigBytes, HashAlgorithmName.SHA256))
            {
                return new LicenceValidationResult(
                    LicenceStatus.InvalidSignature,
                    "Licence digital signature is invalid or altered",
                    licence);
            }
        }
        catch (Exception ex)
        {
            return new LicenceValidationResult(
                LicenceStatus.InvalidSignature,
                "Cryptographic verification failed: " + ex.Message,
                licence);
        }

        var currentFingerprint = GetMachineFingerprint();
        // The fingerprint check is skipped when the licence's fingerprint is blank or "*".
        // Otherwise the comparison ignores case, because hex text may differ in case.
        if (!string.IsNullOrWhiteSpace(licence.MachineFingerprint) &&
            !string.Equals(licence.MachineFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase) &&
            licence.MachineFingerprint != "*")
        {
            return new LicenceValidationResult(
                LicenceStatus.MachineMismatch,
                $"Licence machine fingerprint ({licence.MachineFingerprint}) does not match current PC ({currentFingerprint})",
                licence);
        }

        var now = DateTimeOffset.UtcNow;
        if (now > licence.ExpiresAtUtc)
        {
            // With no grace period given, an expired licence stays usable for 14 more days.
            var effectiveGrace = gracePeriod ?? TimeSpan.FromDays(14);
            var graceEnd = licence.ExpiresAtUtc.Add(effectiveGrace);

            // The comparison is inclusive, so the exact moment graceEnd is reached still counts as
            // grace.
            if (now <= graceEnd)
            {
                // The cast truncates: 3.9 days left shows as 3, and under one day shows 0 while
                // still in grace.
                var daysLeft = (int)(graceEnd - now).TotalDays;
                return new LicenceValidationResult(
                    LicenceStatus.GracePeriod,
                    $"Licence expired. Running in grace period ({daysLeft} days remaining).",
                    licence);
            }

            return new LicenceValidationResult(
                LicenceStatus.Expired,
                "Licence has expired. Read-only and export mode only.",
                licence);
        }

        // The expiry test is a strict greater-than, so the exact instant ExpiresAtUtc still counts
        // as Valid.
        return new LicenceValidationResult(
            LicenceStatus.Valid,
            "Licence is active and valid",
            licence);
    }

    public LicenceFile GenerateSignedLicence(
        string gstin,
        string companyName,
        string machineFingerprint,
        string edition,
        int seats,
        DateTimeOffset expiresAt,
        ECDsa privateKey)
    {
        var licence = new LicenceFile
        {
            CompanyGstin = gstin,
            CompanyName = companyName,
            MachineFingerprint = machineFingerprint,
            Edition = edition,
            SeatCount = seats,
            IssuedAtUtc = DateTimeOffset.UtcNow,
            ExpiresAtUtc = expiresAt
        };

        // Every field is set before signing, because changing any signed field afterwards would
        // make ValidateLicence report InvalidSignature.
        var dataBytes = Encoding.UTF8.GetBytes(licence.GetDataToSign());
        var sigBytes = privateKey.SignData(dataBytes, HashAlgorithmName.SHA256);
        
        // Stored as base64, the form ValidateLicence decodes.
        licence.Signature = Convert.ToBase64String(sigBytes);
        return licence;
    }

    public string ExportLicenceJson(LicenceFile licence)
    {
        return JsonSerializer.Serialize(licence, new JsonSerializerOptions { WriteIndented = true });
    }

    public LicenceFile? ImportLicenceJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            // Malformed JSON returns null instead of throwing. A JSON literal null also gives
            // null, which ValidateLicence reports as Missing.
            return JsonSerializer.Deserialize<LicenceFile>(json);
        }
        catch
        {
            return null;
        }
    }
}
