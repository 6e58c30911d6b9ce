namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Checks a support-signed access-recovery grant for one purpose on this installation. Not
/// registered means access recovery is switched off.
/// </summary>
public interface IAccessRecoveryVerifier
{
    AccessRecoveryCheck Check(string signedGrant, string purpose);
}
