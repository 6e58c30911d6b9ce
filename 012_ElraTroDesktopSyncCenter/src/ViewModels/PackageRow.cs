/*
 * Wraps a StagedPackage for display, turning its number, receipt time and status into text.
 */
using ElraTro.Desktop.SyncCenter.Services;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

public sealed class PackageRow
{
    public required StagedPackage Package { get; init; }
    public string Number => $"#{Package.PackageNumber}";
    public string Title => Package.Title;
    public string Received => Package.ReceivedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm");
    public string Status => Package.Status switch
    {
        StagedPackageStatus.Received => "New - verify & import",
        StagedPackageStatus.Imported => "Imported",
        _ => "Failed"
    };
    public string Message => Package.StatusMessage ?? string.Empty;
    /// <summary>
    /// True for every status other than Imported, so failed packages also count as new.
    /// </summary>
    public bool IsNew => Package.Status != StagedPackageStatus.Imported;
}
