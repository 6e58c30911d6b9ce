namespace ElraTro.Desktop.SyncCenter.Services;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using ElraTro.Desktop.Core.Sync;

/// <summary>
/// The machine's HQ enrollment. The agent key is DPAPI-protected
/// (LocalMachine scope).
/// </summary>
public sealed class SyncCenterSettings
{
    public string? HqUrl { get; set; }
    public Guid HqCompanyId { get; set; }
    public string? HqCompanyName { get; set; }

    public Guid BranchId { get; set; }
    public string? BranchCode { get; set; }
    public string? BranchName { get; set; }

    public Guid CredentialId { get; set; }

    /// <summary>
    /// The agent key, protected with LocalMachine DPAPI.
    /// </summary>
    public string? ProtectedSecret { get; set; }

    /// <summary>
    /// Name of the machine the key was enrolled on. Used only to explain
    /// why a protected key cannot be read; empty for older settings.
    /// </summary>
    public string? EnrolledOnMachine { get; set; }

    public Guid LocalCompanyId { get; set; }
    public string? LocalCompanyName { get; set; }

    public int IntervalSeconds { get; set; } = 60;

    public DateTimeOffset? LastSyncUtc { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// All four parts are needed to call head office; the local company pairing is checked
    /// separately by IsEnrolled.
    /// </summary>
    public bool HasCredential =>
        BranchId != Guid.Empty
        && CredentialId != Guid.Empty
        && !string.IsNullOrWhiteSpace(ProtectedSecret)
        && !string.IsNullOrWhiteSpace(HqUrl);

    /// <summary>True once the credential is also paired with a local
    /// company.</summary>
    public bool IsEnrolled => HasCredential && LocalCompanyId != Guid.Empty;

    /// <summary>
    /// Must stay byte-for-byte identical, or every key protected earlier can no longer be
    /// unprotected.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElraTro Sync Center v1");

    public static SyncCenterSettings From(IReadOnlyDictionary<string, string?> v)
    {
        return new SyncCenterSettings
        {
            HqUrl = Get("HqUrl"),
            HqCompanyId = GetGuid("HqCompanyId"),
            HqCompanyName = Get("HqCompanyName"),
            BranchId = GetGuid("BranchId"),
            BranchCode = Get("BranchCode"),
            BranchName = Get("BranchName"),
            CredentialId = GetGuid("CredentialId"),
            ProtectedSecret = Get("ProtectedSecret"),
            EnrolledOnMachine = Get("EnrolledOnMachine"),
            LocalCompanyId = GetGuid("LocalCompanyId"),
            LocalCompanyName = Get("LocalCompanyName"),
            IntervalSeconds = int.TryParse(Get("IntervalSeconds"), out var i) && i >= 15 ? i : 60,
            LastSyncUtc = DateTimeOffset.TryParse(Get("LastSyncUtc"), out var t) ? t : null,
            LastError = Get("LastError"),
        };

        string? Get(string k) => v.TryGetValue(k, out var s) ? s : null;

        Guid GetGuid(string k) =>
            v.TryGetValue(k, out var s) && Guid.TryParse(s, out var g) ? g : Guid.Empty;
    }

    public Dictionary<string, string?> ToDictionary() => new()
    {
        ["HqUrl"] = HqUrl,
        ["HqCompanyId"] = HqCompanyId.ToString(),
        ["HqCompanyName"] = HqCompanyName,
        ["BranchId"] = BranchId.ToString(),
        ["BranchCode"] = BranchCode,
        ["BranchName"] = BranchName,
        ["CredentialId"] = CredentialId.ToString(),
        ["ProtectedSecret"] = ProtectedSecret,
        ["EnrolledOnMachine"] = EnrolledOnMachine,
        ["LocalCompanyId"] = LocalCompanyId.ToString(),
        ["LocalCompanyName"] = LocalCompanyName,
        ["IntervalSeconds"] = IntervalSeconds.ToString(),
        ["LastSyncUtc"] = LastSyncUtc?.ToString("o"),
        ["LastError"] = LastError,
    };

    /// <summary>
    /// LocalMachine scope lets any account on this machine unprotect the key, but no other machine
    /// can.
    /// </summary>
    public static string Protect(string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        // DPAPI exists only on Windows; elsewhere the key is kept as it is.
        if (!OperatingSystem.IsWindows()) return Convert.ToBase64String(bytes);
        return Convert.ToBase64String(
            ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine));
    }

    /// <summary>
    /// Throws <see cref="HqAccessDeniedException"/> when the protected key
    /// cannot be opened.
    /// </summary>
    public string UnprotectSecret()
    {
        try
        {
            // A null key becomes an empty string, so missing and damaged keys both end in the same
            // exception rather than a null reference.
            var bytes = Convert.FromBase64String(ProtectedSecret ?? string.Empty);
            return Encoding.UTF8.GetString(!OperatingSystem.IsWindows() ? bytes :
                ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine));
        }
        // A damaged value surfaces as a Base64 FormatException; both mean
        // the same thing to the user.
        catch (Exception ex) when (ex is CryptographicException or FormatException
            or PlatformNotSupportedException)
        {
            // Both machine names are passed so the message can tell a key copied from another
            // machine apart from a damaged one.
            throw new HqAccessDeniedException(HqAuthDiagnosis.SecretUnreadable(
                EnrolledOnMachine, Environment.MachineName));
        }
    }
}
