/*
 * Creates a missing master record from inside voucher entry and hands it back to the row or picker
 * that asked for it. The target decides the path. Item rows and item pickers open the quick item
 * form. Every other target maps to a window title and a default account group, then opens the
 * quick ledger form. The new record goes to ApplyCreatedItem or ApplyCreatedLedger while
 * _spotTarget holds the target. SpotBusy blocks a second request until the finally block clears
 * both.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    [RelayCommand]
    private async Task SpotCreate(object? request)
    {
        // SpotBusy stays true until the finally block, so a request that arrives while a form is
        // open is ignored.
        if (SpotBusy) return;
        var hint = string.Empty;
        var target = request;
        // A SearchCreateRequest carries the typed search text and the real target; any other
        // request is the target itself.
        if (request is SearchCreateRequest scr) { hint = scr.Text; target = scr.Target; }
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) { StatusMessage = "No company is open."; return; }
        // Blank text becomes null so the form opens without a prefilled name; "  Rice " becomes
        // "Rice".
        var text = string.IsNullOrWhiteSpace(hint) ? null : hint.Trim();

        SpotBusy = true;
        try
        {
            // Item rows and item pickers open the quick item-master window.
            if (target is VoucherItemLineModel || (target is string ts && (ts == "item" || ts == "mfgItem")))
            {
                var created = await QuickMasterWindow.CreateItemAsync(_client, companyId, text, StockItems);
                // A null result means the form was closed without saving, so nothing is applied.
                if (created is null) return;
                // _spotTarget is set only after creation succeeds and is cleared in finally, so it
                // holds the target only while the new record is applied.
                _spotTarget = target;
                ApplyCreatedItem(created);
                return;
            }

            var vc = SelectedVoucherType?.Category;
            // String keys are checked first, then runtime types. A VoucherLineModel gets its group
            // from the voucher category, so a Receipt line defaults to Bank Accounts. Anything
            // unmatched falls back to Indirect Expenses.
            var (title, group) = target switch
            {
                "party"        => (IsPurchaseSide ? "New supplier" : "New customer",
                                   IsPurchaseSide ? "Sundry Creditors" : "Sundry Debtors"),
                "itemLedger"   => (IsPurchaseSide ? "New purchase account" : "New sales account",
                                   ItemLedgerGroups()[0]),
                "tax"          => ("New tax ledger", "Duties & Taxes"),
                "account"      => ("New cash / bank account", "Bank Accounts"),
                ChargeLineModel        _ => ("New charge ledger", IsPurchaseSide ? "Indirect Expenses" : "Indirect Incomes"),
                MfgExpenseModel        _ => ("New manufacturing expense ledger", "Direct Expenses"),
                VoucherLineModel       _ when vc == VoucherCategory.Sales    => ("New ledger", "Sundry Debtors"),
                VoucherLineModel       _ when vc == VoucherCategory.Purchase => ("New ledger", "Sundry Creditors"),
                VoucherLineModel       _ when vc == VoucherCategory.Receipt  => ("New ledger", "Bank Accounts"),
                _ => ("New ledger", "Indirect Expenses"),
            };
            var ledger = await QuickMasterWindow.CreateLedgerAsync(_client, companyId, text, group, Ledgers, title);
            if (ledger is null) return;
            // a ledger created under a group not yet known here needs that group in the picker list.
            if (_groups.All(g => g.Id != ledger.AccountGroupId))
                try { _groups = (await _client.AccountGroups.GetAllAsync(companyId)).ToList(); } catch { }
            _spotTarget = target;
            ApplyCreatedLedger(ledger);
        }
        catch (Exception ex)
        {
            // A failure while opening the form or saving becomes a status message, and finally
            // still resets the busy flag.
            StatusMessage = "Could not open the master form: " + ErpApi.Friendly(ex);
        }
        finally { _spotTarget = null; SpotBusy = false; }
    }
}
