/*
 * Formats backup check results and UTC timestamps as local-time display text. CheckedText builds
 * its sentence from the preview counts and reuses When for the last-entry time.
 */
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

public static class DataSecureText
{
    /// <summary>
    /// Null input gives null. The value is marked as UTC before conversion, so a value with
    /// Unspecified kind is not taken as local time.
    /// </summary>
    public static string? When(System.DateTime? utc) =>
        utc is not { } u ? null : System.DateTime.SpecifyKind(u, System.DateTimeKind.Utc).ToLocalTime()
            .ToString("dd-MMM-yyyy  hh:mm tt");

    /// <summary>Text shown for a completed check of a backup: counts, latest voucher date and last entry.</summary>
    public static string CheckedText(PreviewCompanyBackupResultDto p, System.DateTime checkedAt)
    {
        var result = $"Ready to restore (checked {checkedAt:dd-MMM hh:mm tt}): " +
                     $"{p.LedgersCount:N0} ledgers, {p.StockItemsCount:N0} items, {p.VouchersCount:N0} vouchers";
        if (p.LastVoucherDate is { } last)
            result += $", latest voucher dated {last:dd-MMM-yyyy}";
        var entry = When(p.LastTransactionAtUtc);
        // The last-entry clause is added only when When returned text, and the sentence always
        // ends with a period.
        return result + (entry != null ? $", last entry {entry}" : "") + ".";
    }
}
