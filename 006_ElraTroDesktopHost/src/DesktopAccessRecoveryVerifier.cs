using System.IO;
using ElraTro.Licensing;
using BranoRel.Application.Common.Interfaces;

namespace ElraTro.Desktop.Host;

/// <summary>
/// Answers "is this asked-for reset a genuine one?" on the desktop: the signed recovery grant is
/// verified and checked against the installed licence, this machine, the purpose and the current date.
/// </summary>
public sealed class DesktopAccessRecoveryVerifier : IAccessRecoveryVerifier
{
    /// <summary>
    /// The machine fingerprint is collected once, on first use, even when several threads ask at
    /// the same time.
    /// </summary>
    private readonly Lazy<MachineIdentity> _machine = new(MachineFingerprint.Collect, LazyThreadSafetyMode.ExecutionAndPublication);

    public AccessRecoveryCheck Check(string signedGrant, string purpose)
    {
        try
        {
            // A grant that fails deserialization or verification throws, and the catch below turns
            // that into a refusal.
            var grant = RecoveryCodec.Verify(
                LicenseCodec.Deserialize(signedGrant)!,
                LicensePublicKey.Parameters);

            // The licence at the program's path is used before the user's licence, in the same
            // order as DesktopLicenseGuard.
            var existing = new[] { LicenseEndpoints.LicenseFilePath, LicenseMonitor.UserLicenseFilePath }
                .FirstOrDefault(File.Exists);
            // With no licence file the anchor is null, and RecoveryCodec.Problem decides whether
            // that is acceptable.
            var anchor = existing is null ? null : LicenseCodec.Verify(
                LicenseCodec.Deserialize(File.ReadAllText(existing))!, LicensePublicKey.Parameters);

            var problem = RecoveryCodec.Problem(grant, anchor, _machine.Value, purpose, DateTime.UtcNow);
            return problem is null
                ? new AccessRecoveryCheck(true, grant.GrantId, grant.Method)
                : AccessRecoveryCheck.Refused(problem);
        }
        catch (Exception ex)
        {
            return AccessRecoveryCheck.Refused("The recovery answer could not be checked: " + ex.Message);
        }
    }
}
