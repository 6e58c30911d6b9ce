using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// A sales branch / outlet belonging to a Company. Each company has one Headquarters branch
/// and zero or more sales branches. Branches share the same database as their parent company
/// and are isolated by company only; this class distinguishes branches within the same company.
/// </summary>
public class Branch : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }

  public string BranchCode { get; private set; } = null!;

  public string BranchName { get; private set; } = null!;

  public string? Address { get; private set; }

  public string? City { get; private set; }

  public string? State { get; private set; }

  public string? Pincode { get; private set; }

  public string? PhoneNumber { get; private set; }

  public string? Email { get; private set; }

  public string? Gstin { get; private set; }

  public bool IsHeadquarters { get; private set; }

  /// <summary>
  /// IsActive mirrors ActivationStatus and is written only together with it, in Create and
  /// SetActivationStatus.
  /// </summary>
  public bool IsActive { get; private set; } = true;

  /// <summary>HQ approval state (Pending / Active / Suspended); IsActive = (this == Active).</summary>
  public BranchActivationStatus ActivationStatus { get; private set; } = BranchActivationStatus.Active;

  /// <summary>Last successful sync - updated by the branch inbox/heartbeat.</summary>
  public DateTimeOffset? LastSyncAtUtc { get; private set; }

  /// <summary>Sync schema version the branch last synced with.</summary>
  public int SyncSchemaVersion { get; private set; } = 1;

  /// <summary>Branch policy JSON. Null = defaults.</summary>
  public string? PolicyJson { get; private set; }

  /// <summary>Optional voucher-number prefix - HQ vouchers are unprefixed; a branch's
  /// default to BranchNumberSeries.DefaultPrefix of its BranchCode.</summary>
  public string? NumberPrefix { get; private set; }

  public string? NumberSuffix { get; private set; }

  /// <summary>Effective (prefix, suffix) - stored value if any, else the derived series.</summary>
  public (string? Prefix, string? Suffix) EffectiveNumberSeries =>
    NumberPrefix is null && NumberSuffix is null
      ? (IsHeadquarters ? (null, null) : (BranchNumberSeries.DefaultPrefix(BranchCode), null))
      : (NumberPrefix, NumberSuffix);

  /// <summary>The Licensing branch device this operational branch is bound to.
  /// Null until HQ links them.</summary>
  public Guid? InstallationId { get; private set; }

  /// <summary>Sites this branch operates from. Read-only from outside.</summary>
  public IReadOnlyCollection<BranchSite> Sites => _sites.AsReadOnly();

  private readonly List<BranchSite> _sites = [];

  private Branch()
  {
  }

  public static Branch Create(
    Guid companyId,
    string branchCode,
    string branchName,
    string? address = null,
    string? city = null,
    string? state = null,
    string? pincode = null,
    string? phoneNumber = null,
    string? email = null,
    string? gstin = null,
    bool isHeadquarters = false,
    Guid? installationId = null)
  {
    Guard.AgainstNullOrWhiteSpace(branchCode);
    Guard.AgainstNullOrWhiteSpace(branchName);
    return new Branch
           {
             Id = Guid.NewGuid(),
             CompanyId = companyId,
             BranchCode = branchCode.Trim().ToUpperInvariant(),
             BranchName = branchName.Trim(),
             Address = address?.Trim(),
             City = city?.Trim(),
             State = state?.Trim(),
             Pincode = pincode?.Trim(),
             PhoneNumber = phoneNumber?.Trim(),
             Email = email?.Trim(),
             Gstin = gstin?.Trim().ToUpperInvariant(),
             IsHeadquarters = isHeadquarters,
             IsActive = true,
             ActivationStatus = BranchActivationStatus.Active,
             InstallationId = installationId,
             SyncSchemaVersion = 1,
             NumberPrefix = isHeadquarters ? null : BranchNumberSeries.DefaultPrefix(branchCode),
           };
  }

  public void SetPolicy(string? policyJson)
  {
    // Blank JSON is stored as null, which means defaults.
    PolicyJson = string.IsNullOrWhiteSpace(policyJson) ? null : policyJson;
  }

  public void SetNumberSeries(string? prefix, string? suffix)
  {
    // Validation runs first, so a rejected series leaves the existing prefix and suffix unchanged.
    var error = BranchNumberSeries.Validate(prefix, suffix, IsHeadquarters);
    if (error is not null)
      throw new ArgumentException(error);

    NumberPrefix = BranchNumberSeries.Normalize(prefix);
    NumberSuffix = BranchNumberSeries.Normalize(suffix);
  }

  /// <summary>Branch name/address/contact updates. BranchCode and HQ flag are set at
  /// creation only, and IsActive is controlled only via ActivationStatus.</summary>
  public void UpdateDetails(string branchName, string? address, string? city, string? state,
                            string? pincode, string? phoneNumber, string? email, string? gstin)
  {
    Guard.AgainstNullOrWhiteSpace(branchName);
    BranchName = branchName.Trim();
    Address = address?.Trim();
    City = city?.Trim();
    State = state?.Trim();
    Pincode = pincode?.Trim();
    PhoneNumber = phoneNumber?.Trim();
    Email = email?.Trim();
    Gstin = gstin?.Trim().ToUpperInvariant();
  }

  public void SetActivationStatus(BranchActivationStatus status)
  {
    ActivationStatus = status;
    IsActive = status == BranchActivationStatus.Active;
  }

  public void RecordSync(DateTimeOffset syncTimeUtc, int schemaVersion)
  {
    // A sync time is accepted as given, even if it is earlier than the stored one.
    LastSyncAtUtc = syncTimeUtc;
    SyncSchemaVersion = schemaVersion;
  }

  /// <summary>Bumps LastSyncAt for polls (heartbeat) that prove the Branch App is alive even
  /// with nothing to send. Throttled to once per 5 min.</summary>
  public void Heartbeat(DateTimeOffset nowUtc)
  {
    // Example: with the last sync at 10:00, a poll at 10:04 changes nothing and one at 10:05 sets
    // it to 10:05.
    if (LastSyncAtUtc is null || nowUtc - LastSyncAtUtc.Value >= TimeSpan.FromMinutes(5))
      LastSyncAtUtc = nowUtc;
  }

  /// <summary>Links this operational branch to one Licensing branch-type device.</summary>
  public void BindInstallation(Guid installationId) => InstallationId = installationId;
}
