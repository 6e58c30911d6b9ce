using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core.Backup;
using ElraTro.Licensing;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BranoRel.Application.Features.Companies.Dtos;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public sealed class CloudCompanyRow
{
    public required string Company { get; init; }
    /// <summary>
    /// The company summary reads all of its figures from this single backup, so it has to be the
    /// newest one for the labels to hold.
    /// </summary>
    public required CloudBackupRow Newest { get; init; }
    /// <summary>
    /// RestorePoints is set by the caller and is not checked against the backups; 1 gives "1
    /// restore point", anything else the plural.
    /// </summary>
    public int RestorePoints { get; init; }
    public string NewestTaken => Newest.Taken;
    public string LastTransaction => Newest.LastTransaction;
    public string Size => Newest.Size;
    public string Vouchers => Newest.Vouchers;
    /// <summary>
    /// The restore estimate is worked out from the newest backup's size and voucher count only.
    /// </summary>
    public string EstimatedRestore => RestoreEstimate.Text(Newest.Info.SizeBytes, Newest.Info.VoucherCount);

    // A backup only counts as a whole company when both its size and SHA-256 were recorded.
    public static bool IsWhole(ElraTro.Licensing.DataSecureBackupInfo b) =>
        b.SizeBytes > 0 && !string.IsNullOrWhiteSpace(b.Sha256);

    /// <summary>One-line summary of the restore points under this company.</summary>
    public string Summary =>
        $"{RestorePoints} restore point{(RestorePoints == 1 ? "" : "s")} · newest {Newest.Taken}";
}
