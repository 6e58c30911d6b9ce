using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// One encrypted backup uploaded by a branch's Data Safe and stored on HQ: metadata from
/// the backup header (device, snapshot time, key version) plus sizes/hash. Status walks
/// Uploading -> Ready/Failed, then Removed once a Ready copy is retired.
/// </summary>
public class BranchDataSafeBackup : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }
  public Guid BranchId { get; private set; }
  public Guid CredentialId { get; private set; }
  public string DeviceName { get; private set; } = null!;

  /// <summary>Snapshot time, per the backup header.</summary>
  public DateTimeOffset TakenAtUtc { get; private set; }

  public string Status { get; private set; } = "Uploading";
  public long SizeBytes { get; private set; }

  /// <summary>Lowercase hex SHA-256 of the whole uploaded blob.</summary>
  public string Sha256 { get; private set; } = null!;

  public long ReceivedBytes { get; private set; }
  public DateTimeOffset? CompletedAtUtc { get; private set; }
  public string? FailureReason { get; private set; }

  /// <summary>Database size, per the backup header.</summary>
  public long DatabaseBytes { get; private set; }

  /// <summary>Key generation the blob is sealed under - which retained key recovers it.</summary>
  public int KeyVersion { get; private set; }

  public string DatabaseName { get; private set; } = null!;
  public string? AppVersion { get; private set; }
  public int Vouchers { get; private set; }
  public DateOnly? LastVoucherDate { get; private set; }

  private BranchDataSafeBackup()
  {
  }

  public static BranchDataSafeBackup Start(
    Guid companyId,
    Guid branchId,
    Guid credentialId,
    string deviceName,
    DateTimeOffset takenAtUtc,
    long sizeBytes,
    string sha256,
    long databaseBytes,
    int keyVersion,
    string databaseName,
    string? appVersion,
    int vouchers,
    DateOnly? lastVoucherDate) =>
    new()
    {
      CompanyId = companyId,
      BranchId = branchId,
      CredentialId = credentialId,
      DeviceName = Clip(deviceName, 200) ?? "branch PC",
      TakenAtUtc = takenAtUtc,
      SizeBytes = sizeBytes,
      Sha256 = sha256.ToLowerInvariant(),
      DatabaseBytes = databaseBytes,
      KeyVersion = keyVersion,
      DatabaseName = Clip(databaseName, 200) ?? "ElraTro",
      AppVersion = Clip(appVersion, 50),
      Vouchers = vouchers,
      LastVoucherDate = lastVoucherDate,
    };

  /// <summary>
  /// Math.Max keeps progress from going backwards when an upload reports out of order.
  /// </summary>
  public void NoteReceived(long receivedBytes) => ReceivedBytes = Math.Max(ReceivedBytes, receivedBytes);

  public void MarkReady(DateTimeOffset nowUtc)
  {
    Status = "Ready";
    CompletedAtUtc = nowUtc;
    // A ready blob counts as fully received, whatever progress was reported before.
    ReceivedBytes = SizeBytes;
    FailureReason = null;
  }

  public void MarkFailed(string? reason)
  {
    Status = "Failed";
    FailureReason = Clip(reason, 1000);
  }

  public void MarkRemoved()
  {
    // Only a Ready backup becomes Removed; any other status is left unchanged.
    if (Status == "Ready") Status = "Removed";
  }

  private static string? Clip(string? s, int max) =>
    string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= max ? s.Trim() : s.Trim()[..max];
}

/// <summary>
/// A branch's 32-byte Data Safe key for one generation. A newer generation is a new row
/// under a higher version, so backups sealed under older versions stay recoverable.
/// </summary>
public class BranchDataSafeKey : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }
  public Guid BranchId { get; private set; }
  public int Version { get; private set; }
  public string KeyBase64 { get; private set; } = null!;

  private BranchDataSafeKey()
  {
  }

  public static BranchDataSafeKey Create(Guid companyId, Guid branchId, int version, byte[] key)
  {
    // Only 32-byte keys are accepted; the key is stored as base64 text.
    if (key.Length != 32) throw new ArgumentException("A Data Safe key is 32 bytes.", nameof(key));
    return new BranchDataSafeKey
           {
             CompanyId = companyId,
             BranchId = branchId,
             Version = version,
             KeyBase64 = Convert.ToBase64String(key),
           };
  }
}
