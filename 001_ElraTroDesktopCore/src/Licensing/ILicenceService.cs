/*
 * Declares the offline licence operations: fingerprinting this machine, checking a licence against
 * an optional grace period, signing a new one with an ECDsa private key, and converting licences
 * to and from JSON.
 */
using System;
using System.Security.Cryptography;

namespace ElraTro.Desktop.Core.Licensing;

/// <summary>
/// Offline licence checks (see <see cref="LicenceService"/>).
/// </summary>
public interface ILicenceService
{
    string GetMachineFingerprint();
    LicenceValidationResult ValidateLicence(LicenceFile? licence, TimeSpan? gracePeriod = null);
    LicenceFile GenerateSignedLicence(string gstin, string companyName, string machineFingerprint,
        string edition, int seats, DateTimeOffset expiresAt, ECDsa privateKey);
    string ExportLicenceJson(LicenceFile licence);
    LicenceFile? ImportLicenceJson(string json);
}
