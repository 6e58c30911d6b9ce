/*
 * Shows one saved bill in a popup by loading its voucher from the server, turning its item lines
 * into numbered display rows, and sorting its ledger lines into tax, round-off and payment
 * figures. ShowBillAsync stores the requested voucher id before the fetch and compares it
 * afterwards, so a late response for an earlier bill, or for a popup that was closed, is dropped
 * rather than shown. FillBillView writes the bound properties and raises change notices for the
 * computed ones. The print and preview commands reuse the stored id, and they do nothing while a
 * load is running or when no bill is open.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Pos;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The POS cashier dashboard — the keyboard-first point-of-sale screen.
///
/// The cashier scans a barcode and tender settles the bill. The sale itself is saved on the
/// server; this screen keeps a transient cart, resolves barcodes, and prints the bill. Held
/// bills are kept in the machine's own local store.
/// </summary>
public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    // ---------------------------------------------------------------------
    // Bill details in the popup — one saved bill. Reuses the bill reprint
    // path, not the cart.
    // ---------------------------------------------------------------------

    private Guid? _billViewId;

    /// <summary>
    /// A zero round-off reports false, so the view can hide that row.
    /// </summary>
    public bool BillViewHasRoundOff => BillViewRoundOff != 0;
    public bool BillViewHasCashier => !string.IsNullOrWhiteSpace(BillViewCashier);
    public bool BillViewHasNarration => !string.IsNullOrWhiteSpace(BillViewNarration);
    public bool BillViewHasMessage => !string.IsNullOrWhiteSpace(BillViewMessage);
    public bool BillViewHasPayments => BillViewPayments.Count > 0;
    /// <summary>
    /// This value is computed from the collection, so FillBillView raises its change notice by hand
    /// after refilling the rows.
    /// </summary>
    public string BillViewItemCount =>
        BillViewLines.Count == 1 ? "1 item" : $"{BillViewLines.Count} items";

    /// <summary>
    /// Open a saved bill reprint-style. A failure closes the popup and shows on the status line.
    /// </summary>
    public async Task ShowBillAsync(Guid voucherId)
    {
        // With no company selected, no request is made and the popup state is left unchanged.
        if (_companyId == Guid.Empty)
        {
            return;
        }

        // The id is set before the await because the checks after it use the id to tell whether
        // this request is still the current one.
        _billViewId = voucherId;
        BillViewMessage = null;
        IsBillViewLoading = true;
        IsBillViewOpen = true;

        try
        {
            var v = await _client.Vouchers.GetByIdAsync(_companyId, voucherId);
            // A different id means another bill was opened, or the popup was closed, while this
            // fetch was running, so the result is thrown away.
            if (_billViewId != voucherId)
            {
                return;
            }
            FillBillView(v);
        }
        catch (Exception ex)
        {
            if (_billViewId != voucherId)
            {
                return;
            }
            IsBillViewOpen = false;
            SetStatus($"Could not open the bill: {ErpApi.Friendly(ex)}", true);
        }
        finally
        {
            // Only the current request clears the loading flag, so a stale request that finishes
            // late cannot end a newer load early.
            if (_billViewId == voucherId)
            {
                IsBillViewLoading = false;
            }
        }
    }

    private void FillBillView(VoucherDto v)
    {
        BillViewNumber = v.VoucherNumber;
        BillViewDate = v.VoucherDate.ToString("dd-MMM-yyyy");
        BillViewType = v.VoucherTypeName;
        // FirstText returns the first non-blank value, trimmed. For example, a blank buyer and the
        // party "Sales A/c" give "Sales A/c", and if both are blank the text falls back to "Cash
        // Customer".
        BillViewCustomer = FirstText(v.BuyerName, v.PartyLedgerName) ?? "Cash Customer";
        if (!string.IsNullOrWhiteSpace(v.BuyerPhoneNumber))
        {
            BillViewCustomer += " · " + v.BuyerPhoneNumber.Trim();
        }
        BillViewCashier = v.CashierName;
        // Bills put a "Customer: name" line in the narration; the card shows it as its own line.
        BillViewNarration = v.Narration is { } n
            && !n.TrimStart().StartsWith("Customer:", System.StringComparison.OrdinalIgnoreCase)
            ? n.Trim()
            : null;

        BillViewLines.Clear();
        var lineNo = 0;
        foreach (var line in v.ItemLines)
        {
            // The "0.###" format drops trailing zeros, so 2.500 with unit " kg " becomes "2.5 kg".
            var qty = line.Quantity.ToString("0.###");
            if (!string.IsNullOrWhiteSpace(line.UnitSymbol))
            {
                qty += " " + line.UnitSymbol.Trim();
            }
            var gst = line.GstRatePercent is { } r ? r.ToString("0.##") + "%" : string.Empty;
            // The pre-increment numbers the rows from 1.
            BillViewLines.Add(new(++lineNo, line.StockItemName ?? "(item)",
                line.Narration?.Trim(), qty, line.Rate, gst, line.Amount));
        }

        decimal tax = 0, roundOff = 0;
        BillViewPayments.Clear();
        foreach (var l in v.Lines)
        {
            var ledger = _ledgerById.TryGetValue(l.LedgerId, out var found) ? found : null;
            var name = l.LedgerName ?? ledger?.Name ?? string.Empty;

            // Any ledger whose name contains "round" is treated as round-off, whatever its side.
            // Credits add and debits subtract, so a credit of 0.40 and a debit of 0.10 net to
            // 0.30.
            if (name.Contains("round", System.StringComparison.OrdinalIgnoreCase))
            {
                roundOff += l.Side == BalanceType.Credit ? l.Amount : -l.Amount;
            }
            else if (l.Side == BalanceType.Credit)
            {
                // Other credit lines count as tax only when the cached ledger's group mentions
                // duties or tax. A ledger missing from _ledgerById adds nothing here.
                if (IsTaxGroup(ledger?.AccountGroupName))
                {
                    tax += l.Amount;
                }
            }
            else
            {
                // Every remaining debit line is listed as a payment.
                BillViewPayments.Add(new(PaymentLabel(l, name), l.Amount));
            }
        }

        BillViewTaxable = v.ItemLines.Sum(i => i.Amount);
        BillViewTax = tax;
        BillViewRoundOff = roundOff;
        // The bill total is taken as the larger of the voucher's debit and credit totals.
        BillViewTotal = System.Math.Max(v.DebitTotal, v.CreditTotal);

        OnPropertyChanged(nameof(BillViewItemCount));
        OnPropertyChanged(nameof(BillViewHasPayments));
    }

    private static string? FirstText(params string?[] values) =>
        values.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim();

    private static bool IsTaxGroup(string? group) =>
        group is not null && (group.Contains("Duties", System.StringComparison.OrdinalIgnoreCase)
            || group.Contains("Tax", System.StringComparison.OrdinalIgnoreCase));

    private static string PaymentLabel(VoucherLineDto l, string ledgerName)
    {
        var note = l.Narration?.Trim();
        if (string.IsNullOrWhiteSpace(note))
        {
            return ledgerName;
        }
        if (note.StartsWith("On credit", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Credit · " + ledgerName;
        }
        // A note longer than 40 characters is cut to its first 40 characters followed by an
        // ellipsis.
        return note.Length > 40 ? note[..40] + "…" : note;
    }

    [RelayCommand]
    public void CloseBillView()
    {
        IsBillViewOpen = false;
        // Clearing the id makes any fetch still in flight discard its result when it arrives.
        _billViewId = null;
        BillViewMessage = null;
    }

    private void SetBillViewMessage(string text, bool error)
    {
        BillViewMessage = text;
        BillViewMessageIsError = error;
    }

    [RelayCommand]
    public async Task PrintViewedBill()
    {
        // Capture the bill once — the copy keeps the open popup's own number.
        if (_billViewId is not { } id || IsBillViewLoading)
        {
            return;
        }
        try
        {
            // The text returned by the printer is shown as the popup's message.
            SetBillViewMessage(await _voucherPrinter.PrintAsync(id, false, true, null), error: false);
        }
        catch (Exception ex)
        {
            SetBillViewMessage($"Not printed: {ErpApi.Friendly(ex)}", error: true);
        }
    }

    [RelayCommand]
    public async Task PreviewViewedBill()
    {
        // This uses the same guard as printing, so no preview starts before the bill has finished
        // loading.
        if (_billViewId is not { } id || IsBillViewLoading)
        {
            return;
        }
        try
        {
            SetBillViewMessage(await _voucherPrinter.PrintAsync(id, true, true, null), error: false);
        }
        catch (Exception ex)
        {
            SetBillViewMessage($"No preview: {ErpApi.Friendly(ex)}", error: true);
        }
    }
}
