using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// Dear Reader — share the voucher the operator just saved off
    /// the screen (WhatsApp / Telegram / Email etc, all in one).
    [RelayCommand]
    private void ShareCurrentVoucher()
    {
        // Prefers the voucher saved in this session over the one selected in the list.
        var vid = LastSavedVoucherId ?? SelectedVoucher?.Id;
        if (vid is null)
        {
            StatusMessage = "Save the voucher first, then share.";
            return;
        }
        // Delegate to PrintQr — the share dropdown picks party /
        // your-company contact and opens WhatsApp.
        PrintQrCommand.Execute(vid);
    }

    /// Dear Reader — Escape on the screen-local success-state popup
    /// only dims the strip.
    [RelayCommand]
    private void DismissLastSaved()
    {
        // Only flags the strip as dismissed; LastSavedVoucherId stays set, so share and print
        // still target that voucher.
        IsLastSavedStripDismissed = true;
    }

    /// Toggle voucher-details / alter panel.
    [RelayCommand]
    private void ToggleVoucherDetails()
    {
        IsVoucherDetailsVisible = !IsVoucherDetailsVisible;
    }

    /// Toggle the party (ledger) section visibility — hides the
    /// ledger picker row in the Voucher Details card so the operator
    /// can see the item grid full-width.
    [RelayCommand]
    private void TogglePartySection()
    {
        IsPartySectionVisible = !IsPartySectionVisible;
    }

    [RelayCommand]
    private void ToggleQuickAdd()
    {
        IsQuickAddVisible = !IsQuickAddVisible;
    }

    /// Dear Reader — quick-pick items as a persistent right-rail panel,
    /// visible across the whole voucher entry session.
    [RelayCommand]
    private void ToggleQuickPickPanel()
    {
        IsQuickPickPanelVisible = !IsQuickPickPanelVisible;
        if (IsQuickPickPanelVisible)
        {
            // First open seeds the recent-50 list so the operator doesn't
            // see an empty list while they decide what to type.
            _ = ReloadQuickPickAsync(false);
        }
    }

    /// Dear Reader — voucher print, dispatched by target:
    ///
    ///   "" or null  → browser dialog (PrintQr)
    ///   "browser"   → same as default
    ///   "thermal"   → thermal printer
    ///   "laser"     → laser printer
    ///
    /// XAML wires to a CommandParameter so each MenuItem can declare
    /// its target without code-behind glue.
    [RelayCommand]
    private void PromptPrint(string? target = null)
    {
        // Trimmed and lower-cased, so " Thermal " and "THERMAL" both match; a null target stays
        // null and takes the browser path.
        var key = target?.Trim().ToLowerInvariant();
        // LastSavedVoucherId wins over the grid selection; with neither present this is
        // Guid.Empty, which only the default branch checks.
        var voucherId = LastSavedVoucherId ?? SelectedVoucher?.Id ?? Guid.Empty;

        switch (key)
        {
            case null:
            case "":
            case "browser":
                // Fire-and-forget: the task is discarded, so a failed print is not observed by
                // this command.
                _ = PrintQr();
                return;

            // The `.print` vs `.pdf` split is explicit per channel.
            case "thermal":
                _ = PrintThermalAsync();
                return;
            case "thermal.pdf":
                _ = DispatchReceiptAsync("thermal.pdf", "Thermal 80mm PDF");
                return;
            case "laser":
                _ = PrintLaserAsync();
                return;
            case "laser.pdf":
                _ = DispatchReceiptAsync("laser.pdf", "Laser A4 PDF");
                return;
            case "tally.pdf":
                // Legacy verb — kept for back-compat, same behaviour as browser.
                _ = PrintQr();
                return;

            // Known targets return before this point, so the save-first check below only applies
            // to unrecognised keys.
            default:
                if (voucherId == Guid.Empty)
                {
                    StatusMessage = "Save first before printing a voucher.";
                    return;
                }
                StatusMessage = $"'{key}' lands in the next release — Reporting Module " +
                                "render bridge wires the seam tomorrow.";
                return;
        }
    }

    /// <summary>
    /// Holds one load of master data together, so types, ledgers, groups, state and cost centres
    /// come from the same read.
    /// </summary>
    private sealed record MasterSnapshot(
        IReadOnlyCollection<VoucherTypeDto> Types,
        List<LedgerDto> Ledgers,
        IReadOnlyCollection<AccountGroupDto> Groups,
        string CompanyState,
        IReadOnlyCollection<CostCentreDto> Centres);
}
