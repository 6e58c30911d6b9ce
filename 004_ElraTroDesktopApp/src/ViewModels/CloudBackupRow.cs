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

public sealed partial class CloudBackupRow : ObservableObject
{
    /// <summary>
    /// The row keeps the backup info it was built from; every display property reads from it.
    /// </summary>
    public CloudBackupRow(DataSecureBackupInfo info) => Info = info;

    public DataSecureBackupInfo Info { get; }
    public string Company => Info.CompanyName ?? "(company)";
    /// <summary>
    /// TakenAtUtc is converted to local time without a Kind being set here, unlike
    /// DataSecureText.When, which forces Utc first.
    /// </summary>
    public string Taken => Info.TakenAtUtc.ToLocalTime().ToString("dd-MMM-yyyy  hh:mm tt");

    /// <summary>
    /// Date of the company's most recent entry/voucher as recorded in this backup.
    /// </summary>
    public string LastTransaction => DataSecureText.When(Info.LastTransactionAtUtc)
        ?? (Info.VoucherCount is 0 ? "No vouchers" : "—");

    /// <summary>Vouchers in the backed-up datasource.</summary>
    public string Vouchers => Info.VoucherCount is { } n ? n.ToString("N0") : "—";

    /// <summary>
    /// Below 1 MiB the size shows in whole KB, from there in MB with one decimal; 1,572,864 bytes
    /// shows as "1.5 MB" and 512,000 bytes as "500 KB".
    /// </summary>
    public string Size => Info.SizeBytes < 1024 * 1024
        ? $"{Info.SizeBytes / 1024.0:N0} KB"
        : $"{Info.SizeBytes / 1024.0 / 1024.0:N1} MB";

    /// <summary>
    /// An unknown source machine shows as blank rather than a placeholder.
    /// </summary>
    public string From => Info.MachineName ?? string.Empty;

    /// <summary>Inline result of the last check of this backup.</summary>
    [ObservableProperty]
    private string _checkResult = string.Empty;

}
