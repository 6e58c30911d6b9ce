namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Answers whether the environment's licence permits the current request.
/// </summary>
public interface ILicenseGuard
{
    /// <summary>
    /// Default members below let implementers skip them; 0 and null keep behaviour without limits.
    /// </summary>
    LicenseLevel Level { get; }

    string Code { get; }

    string Message { get; }

    /// <summary>
    /// Maximum active branches for this licence. <c>0</c> means unlimited;
    /// non-zero values are enforced at the branch-creation write path.
    /// </summary>
    int MaxBranches => 0;

    /// <summary>
    /// True while the licence is a trial - drives the "trial mode, date-locked
    /// to the 1st/2nd of each month" banner.
    /// </summary>
    bool IsTrial => false;

    /// <summary>
    /// The licensed edition/capacity entitlement. Null = edition unknown, so
    /// callers keep their pre-edition behaviour rather than being locked out.
    /// </summary>
    LicenseEdition? Edition => null;

    /// <summary>
    /// Mobile-device capacity from the licence edition (null when no edition
    /// is known; see <see cref="LicenseEdition.MobileDeviceLimit"/>).
    /// </summary>
    int? MobileDeviceLimit => LicenseEdition.MobileDeviceLimit(Edition, null);
}
