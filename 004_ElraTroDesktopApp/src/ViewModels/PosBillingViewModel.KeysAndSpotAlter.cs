using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// POS billing - the speed-billing counter: scan items into the cart, step
/// quantities, tender and complete the sale, hold and recall bills, and look
/// up products, all from the keyboard.
/// </summary>
public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ElraTro.Desktop.App.Controls.ISpotAlterHost
{
    /// <summary>
    /// The POS shortcuts:
    ///   Esc          close a panel / clear suggestions / clear the scan box / close the screen
    ///   Enter        complete in the tender dialog, pick in the lookup, recall the first held bill
    ///   F1 help      F2 quantity up   F3 quantity down   F4 tender (complete when open)
    ///   F5 hold      F6 held bills    F7 sales return    F8 reprint last
    ///   F9 clear     F10 lookup       F11 settings       F12 express cash
    ///   Up/Down, PgUp/PgDn   move through the lookup list while it is open
    ///   +/-          quantity up/down, Delete removes the line (outside text fields)
    ///   Alt+I new item   Alt+Z item history   Alt+W share last bill
    ///   Ctrl+R bill list Ctrl+L last bill
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Modal layers are checked top-down in order, exit confirm, compliance, bill list, then
        // bill view. The topmost open layer owns the keyboard, so billing shortcuts never act
        // behind it.
        if (IsExitConfirmOpen)
        {
            if (key == Key.Escape) { DismissExitConfirm(); return true; }
            if (key == Key.Return) { ConfirmExit(); return true; }
            // Returning true here means no key reaches the screen or the shell while the exit card
            // is up.
            return true;   // swallow other keys while the card is up
        }
        if (IsComplianceOpen)
        {
            if (Compliance.HandleKey(key))
                return true;
            // Function keys the compliance panel does not use are still reported as handled, so
            // F-key billing actions cannot fire behind it. Other keys fall through as unhandled.
            return key is >= Key.F1 and <= Key.F24;
        }
        if (IsBillListOpen)
        {
            if (BillList.HandleKey(key, inTextInput))
                return true;
            return key is >= Key.F1 and <= Key.F24;
        }
        if (IsBillViewOpen)
            return HandleBillViewKey(key, modifiers);

        if (modifiers == KeyModifiers.Alt && key == Key.I) { OpenNewItem(); return true; }
        if (modifiers == KeyModifiers.Alt && key == Key.Z) { OpenItemHistory(); return true; }
        if (modifiers == KeyModifiers.Control && key == Key.R) { OpenBillList(); return true; }
        if (modifiers == KeyModifiers.Control && key == Key.L) { ShowLastBill(); return true; }
        if (modifiers == KeyModifiers.Alt && key == Key.W) { ShareLastBill(); return true; }
        // Any other Ctrl or Alt chord is left unhandled here, so the bare-key switches below never
        // treat a chord as a plain key.
        if (modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Alt)) return false;

        switch (key)
        {
            case Key.Escape:
                // Escape peels back one layer per press: panels, then suggestions, then the scan
                // text. It closes the screen only when nothing else is left to clear.
                if (AnyPanelOpen) { ClosePanels(); return true; }
                if (HasScanSuggestions) { ClearSuggestions(); return true; }
                // The scan box is cleared only while it has focus and holds text. An empty box
                // lets Escape fall through to closing the screen.
                if (inTextInput && !string.IsNullOrEmpty(BarcodeInput))
                {
                    BarcodeInput = string.Empty;
                    return true;
                }

                Close();
                return true;
            case Key.F1: ToggleHelp(); return true;
            case Key.F2: IncrementQuantity(null); return true;     // Quantity up
            case Key.F3: DecrementQuantity(null); return true;     // Quantity down
            case Key.F4:
                // F4 is a two-step key. The first press opens the tender dialog and the second
                // completes the sale, so a double press tenders and completes.
                if (IsTenderDialogOpen) CompleteBillAsync();
                else OpenTender();
                return true;
            case Key.F5:
                HoldCurrentBill();
                return true;
            case Key.F6:
                ShowHeldBills();
                return true;
            case Key.F7:
                SalesReturn();
                return true;
            case Key.F8:
                ReprintLast();
                return true;
            case Key.F9:
                ClearCart();
                return true;
            case Key.F10:
                OpenLookup();
                return true;
            case Key.F11:
                ToggleSettings();
                return true;
            case Key.F12:
                ExpressCashAsync();
                return true;
            case Key.Enter:
                // Enter is claimed only by an open tender dialog, lookup or non-empty held list.
                // Otherwise it falls through to the later checks, and the bare-key switch does not
                // handle it.
                if (IsTenderDialogOpen) { CompleteBillAsync(); return true; }
                if (IsLookupOpen) { PickLookupItem(null); return true; }
                // Only the first held bill is recalled from the keyboard. An empty held list
                // leaves Enter unhandled.
                if (IsHeldOpen && HeldList.Count > 0) { RecallBill(HeldList[0]); return true; }
                break;
            case Key.Down:
                // The arrow and page keys are claimed only while the lookup is open. Otherwise
                // they stay with the focused control for caret or grid movement.
                if (!IsLookupOpen) break;
                MoveLookup(1);
                return true;
            case Key.Up:
                if (!IsLookupOpen) break;
                MoveLookup(-1);
                return true;
            case Key.PageDown:
                if (!IsLookupOpen) break;
                // Page keys move ten rows at a time, for example -10 from row 3 with a PgUp press.
                MoveLookup(10);
                return true;
            case Key.PageUp:
                if (!IsLookupOpen) break;
                MoveLookup(-10);
                return true;
        }

        // Bare keys stay typing inside any text box.
        if (inTextInput || AnyPanelOpen)
            return false;

        // These keys edit the selected cart line and would swallow '+', '-' and Delete typed into
        // a field. That is why they are reached only outside text input with no panel open.
        switch (key)
        {
            case Key.Add: case Key.OemPlus:
                IncrementQuantity(null); return true;
            case Key.Subtract: case Key.OemMinus:
                DecrementQuantity(null); return true;
            case Key.Delete:
                RemoveLine(null); return true;
            default:
                return false;
        }
    }

    System.Windows.Input.ICommand ElraTro.Desktop.App.Controls.ISpotAlterHost.SpotAlterCommand => SpotAlterCommand;

    public bool CanAlter(object? item) => item is LedgerChoice lc && _ledgerById.ContainsKey(lc.Id);

    [RelayCommand]
    public async Task SpotAlter(object? request)
    {
        // A request may arrive either wrapped in a SearchAlterRequest from a search box or as the
        // bare item. Both forms are unwrapped to a LedgerChoice.
        LedgerChoice? target = (request is ElraTro.Desktop.App.Controls.SearchAlterRequest shot ? shot.Item : request) as LedgerChoice;
        // Only ledgers present in the by-id cache can be altered, which matches CanAlter.
        if (target is null || !_ledgerById.ContainsKey(target.Id))
        {
            SetStatus("Choose a ledger first, then press Ctrl+Enter to alter it.", true);
            return;
        }

        try
        {
            var saved = await QuickMasterWindow.AlterLedgerAsync(target.Id, target.Name);
            // A null result from the form means nothing was saved, so no cached copy is touched.
            if (saved is null) return; // cancelled

            ApplyAlteredLedger(saved);
        }
        catch (Exception ex)
        {
            SetStatus("Could not open the ledger form: " + ErpApi.Friendly(ex), true);
        }
    }

    /// <summary>
    /// Patch a ledger the cashier JUST altered everywhere this
    /// screen keeps a copy: the by-id cache, the choice lists and the
    /// selected ledgers - so carrying on with the bill uses the corrected master.
    /// </summary>
    private void ApplyAlteredLedger(LedgerDto saved)
    {
        // The by-id cache is written first so CanAlter and later lookups already see the altered
        // master when the pickers and selections below rebind.
        _ledgerById[saved.Id] = saved;
        var fresh = new LedgerChoice(saved.Id, saved.Name, saved.AccountGroupName);
        // Each list holds its own LedgerChoice instance. Every list is patched so no dropdown
        // keeps showing the old name.
        foreach (var list in new[] { PartyChoices, AnyLedgerChoices, LedgerChoices, TaxLedgerChoices, PaymentLedgerChoices })
            Replace(list, fresh);
        // Each selected ledger is reassigned to the fresh instance so its bound picker shows the
        // new name rather than the stale copy.
        if (SalesLedger?.Id == saved.Id) SalesLedger = fresh;
        if (TaxLedger?.Id == saved.Id) TaxLedger = fresh;
        if (CashLedger?.Id == saved.Id) CashLedger = fresh;
        if (CardLedger?.Id == saved.Id) CardLedger = fresh;
        if (UpiLedger?.Id == saved.Id) UpiLedger = fresh;
        if (ChequeLedger?.Id == saved.Id) ChequeLedger = fresh;
        if (ExchangeLedger?.Id == saved.Id) ExchangeLedger = fresh;
        if (CouponLedger?.Id == saved.Id) CouponLedger = fresh;
        // PartyLedger gets special handling because other code depends on its change hook firing,
        // and the generated setter skips the hook when the new value equals the old one.
        if (PartyLedger?.Id == saved.Id)
        {
            // an equal value would not raise the setter's change hook,
            // so run OnPartyLedgerChanged directly in that case
            if (Equals(PartyLedger, fresh)) OnPartyLedgerChanged(fresh);
            else PartyLedger = fresh;
        }
        SetStatus($"Ledger \"{saved.Name}\" altered - carry on with the bill.", false);
    }

    /// <summary>
    /// Swap a ledger in an observable list for its re-rendered copy, in place,
    /// so the dropdown rebinds to the altered name. No-op when the list does
    /// not hold the ledger; stops at the first match.
    /// </summary>
    internal static void Replace(System.Collections.ObjectModel.ObservableCollection<LedgerChoice> list, LedgerChoice fresh)
    {
        for (int i = 0; i < list.Count; i++)
        {
            // Matching is by Id, not by reference or equality, because the cached choice is a
            // different instance from the fresh one.
            if (list[i].Id != fresh.Id) continue;
            list[i] = fresh;
            break;
        }
    }

    [ObservableProperty] private bool _isBillViewOpen;
    [ObservableProperty] private bool _isBillViewLoading;
    [ObservableProperty] private string _billViewCashier = "";
    [ObservableProperty] private string _billViewNarration = "";
    [ObservableProperty] private decimal _billViewTaxable;
    [ObservableProperty] private decimal _billViewTax;
    [ObservableProperty] private decimal _billViewRoundOff;
    [ObservableProperty] private decimal _billViewTotal;
    [ObservableProperty] private string _billViewMessage = "";
    [ObservableProperty] private bool _billViewMessageIsError;
    [ObservableProperty] private bool _hasScanSuggestions;
    [ObservableProperty] private BranoRel.Application.Features.Inventory.Dtos.StockItemDto? _selectedScanSuggestion;
    [ObservableProperty] private decimal _billDiscountPercent;
    [ObservableProperty] private PosCartLineItem? _selectedLine;
    [ObservableProperty] private decimal _grossAmount;
    [ObservableProperty] private decimal _subtotal;
    [ObservableProperty] private decimal _totalTax;
    [ObservableProperty] private decimal _totalDiscount;
    [ObservableProperty] private decimal _grandTotal;
}
