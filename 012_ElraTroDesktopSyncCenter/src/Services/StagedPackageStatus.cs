namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// Where a master package from HQ stands; stored as an int in dbo.StagedPackages.Status (a new row
/// is 0, an imported one 1).
/// </summary>
public enum StagedPackageStatus
{
    /// <summary>Received from HQ and waiting to be verified and imported.</summary>
    Received = 0,

    /// <summary>Imported into the ERP.</summary>
    Imported = 1,

    /// <summary>Verification or import failed; it can be tried again.</summary>
    Failed = 2
}
