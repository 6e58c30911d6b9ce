namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// Where a branch recovery stands, stored by name under Recovery.Stage (Rebuilt, Switched) and
/// Recovery.Summary (Validated when the rebuilt database passed its checks).
/// </summary>
public enum RecoveryStageKind
{
    Rebuilt,
    Validated,
    Switched
}
