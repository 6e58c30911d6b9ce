using System;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ElraTro.Desktop.App.Controls.ISpotAlterHost
{
    [ObservableProperty] private VoucherTypeDto? _selectedVoucherType;

    // React to voucher-type changes (new-entry switching only; edit load is suspended).
    partial void OnSelectedVoucherTypeChanged(VoucherTypeDto? value)
    {
        // Re-slab the party last-sale strip for the (possibly new) voucher type.
        _ = RefreshPartySlabAsync();
        OnPropertyChanged(nameof(AfterSaveChoice));      // the per-voucher-type save repeat reads its own last choice
        OnPropertyChanged(nameof(ShowReturnFromBill));   // return-from-bill toggle only shows on Sales Return
        RaiseTenderMode();   // transactional mode + the Accounting Data hide both read the type
        OnPropertyChanged(nameof(IsStockJournal));
        OnPropertyChanged(nameof(IsNotStockJournal));
        OnPropertyChanged(nameof(IsPurchaseInvoice));
        OnPropertyChanged(nameof(IsSalesInvoice));
        OnPropertyChanged(nameof(ReferenceCaption));     // party-aware Ref No label ("Party Bill No." on purchases)
        LoadHeldBills();                                 // sales quick-save held tickets only apply to a sales voucher
        OnPropertyChanged(nameof(ReferenceWatermark));
        _ = RefreshLastBillSummaryAsync();   // last-voucher summary is per voucher type
        _ = LoadComplianceSettingsAsync(true);    // e-Invoice / e-Way toggles are per voucher type
        if (value is null) return;

        // The grid columns policy depends on the voucher type's category, so (re)load the
        // column settings the moment a type is known — idempotent, it reads the category.
        LoadItemColumnSettings();

        // Reversing-journal mode and the Credit Date default are set before the mode flags, so a
        // type switch only fills ApplicableDate when it is still empty; a date the operator
        // already typed survives.
        var cat = value.Category;
        IsReversingJournal = cat == VoucherCategory.ReversingJournal;
        if (IsReversingJournal && ApplicableDate is null)
            ApplicableDate = VoucherDate.AddDays(1);   // default the Credit Date to the following day
        // Relies on the enum order: every category from Sales through POSInvoice counts as an item
        // invoice, so inserting a new category inside that range silently changes this check.
        IsItemInvoiceMode = cat is >= VoucherCategory.Sales and <= VoucherCategory.PosInvoice
            or VoucherCategory.StockJournal or VoucherCategory.PhysicalStock;
        // The upper bound is exclusive, so POSInvoice is an item invoice but not inventory-only;
        // moving CreditNote or POSInvoice in the enum shifts which types skip ledger posting.
        IsInventoryOnlyMode = cat is >= VoucherCategory.CreditNote and < VoucherCategory.PosInvoice
            or VoucherCategory.StockJournal or VoucherCategory.PhysicalStock;
        IsManufacturingMode = cat == VoucherCategory.ManufacturingJournal;

        // New only: Dr/Cr & receipt-payment start on a single ledger, no opposing party.
        IsSingleAccountMode = !IsEditMode && cat is VoucherCategory.Payment or VoucherCategory.Receipt or VoucherCategory.Contra;
        // Only Receipt puts the single account on the debit side; Payment, Contra and every other
        // category default to credit.
        _accountSide = cat == VoucherCategory.Receipt ? BalanceType.Debit : BalanceType.Credit;

        (AccountLabel, ParticularsLabel) = cat switch
        {
            VoucherCategory.Payment => ("Account (paid from — Cash/Bank)", "Particulars (paid to)"),
            VoucherCategory.Receipt => ("Account (received into — Cash/Bank)", "Particulars (received from)"),
            VoucherCategory.Contra => ("From Account (Cash/Bank)", "To Account(s) (Cash/Bank)"),
            _ => ("Account (Cash/Bank)", "Particulars"),
        };
        // Item ledger = the sales/purchase-side account; the party = customer/supplier.
        (ItemLedgerLabel, PartyLabel) = cat switch
        {
            VoucherCategory.Sales or VoucherCategory.PosInvoice => ("Sales Account", "Party (Customer) *"),
            VoucherCategory.Purchase => ("Purchase Account", "Party (Supplier) *"),
            VoucherCategory.CreditNote => ("Sales Return Account", "Party (Customer) *"),
            VoucherCategory.DebitNote => ("Purchase Return Account", "Party (Supplier) *"),
            VoucherCategory.DeliveryNote => ("Sales Account", "Customer (Party) *"),
            VoucherCategory.ReceiptNote => ("Purchase Account", "Supplier (Party) *"),
            VoucherCategory.PurchaseOrder => ("Quotation Account", "Customer (Party) *"),
            _ => ("Account", "Party Ledger"),
        };

        IsManualNumbering = value.NumberingMethod == VoucherNumberingMethod.Manual;
        ApprovalRequired = value.IsApprovalRequired;
        NarrationCaption = value.IsNarrationMandatory ? "Voucher Narration *" : "Voucher Narration";
        NumberingHint = IsManualNumbering
            ? "Manual numbering: type the voucher number (required)."
            : "Numbered automatically when you save"
                + (value.IsApprovalRequired ? "; goes to a manager for approval before it posts." : ".");
        // New invoices preview the next voucher number; editing keeps the number loaded by Open.
        // Manual types start blank (you type the number).
        if (!IsEditMode) VoucherNumber = IsManualNumbering ? string.Empty : NumberPreview(value);

        // Switching to a DIFFERENT voucher type starts a fresh surface and clears the
        // previous type's account choices, so one type's pick never leaks into another
        // type's dropdown.
        bool categoryChanged = _shownCategory != cat;
        // Edit mode never clears these, so opening a saved voucher keeps its loaded ledgers even
        // when the category differs from the previous screen.
        if (!IsEditMode && categoryChanged)
        {
            // Backing fields are written directly to skip the property setters; the explicit
            // notifications below keep the bound dropdowns in step.
            _accountLedger = null; _itemLedger = null; _taxLedger = null;
            _taxAuto = false; _splitTax.Clear(); _carryLines.Clear();
            OnPropertyChanged(nameof(AccountLedger));
            OnPropertyChanged(nameof(ItemLedger));
            OnPropertyChanged(nameof(TaxLedger));
        }

        // Dropdown choices follow the voucher type. Recomputed only when the voucher TYPE
        // actually changes.
        if (_choicesFor != cat)
        {
            var itemGroups = ItemLedgerGroups();
            Refill(ItemLedgerChoices, Ledgers.Where(l => InGroup(l, itemGroups)));

            // The Party line picks the CUSTOMER/SUPPLIER. Supplier-side types list Sundry
            // Creditors, all others Sundry Debtors; Cash-in-Hand comes first and Bank
            // Accounts last, each of those sorted by name.
            bool supplierSide =
                cat is VoucherCategory.Purchase or VoucherCategory.DebitNote
                    or VoucherCategory.DebitNote or VoucherCategory.ReceiptNote or VoucherCategory.DebitNote;
            // A party that sits in both Cash-in-Hand and a debtor group appears once, at its
            // Cash-in-Hand position, because the GroupBy keeps the first occurrence.
            string[] partyGroups = supplierSide ? ["Sundry Creditors"]
                : ["Sundry Debtors"];
            var parties = Ledgers.Where(l => InGroup(l, "Cash-in-Hand"))
                          .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                          .Concat(Ledgers.Where(l => InGroup(l, partyGroups)))
                          .Concat(Ledgers.Where(l => InGroup(l, "Bank Accounts"))
                                  .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
                          .GroupBy(l => l.Id).Select(g => g.First())
                          .ToList();
            // Keep the current carried-over party in the choice list (it must not blank out
            // when the type switches).
            var keepParty = SelectedPartyLedger;
            // The carried-over party is put first when the new type's groups do not contain it,
            // e.g. a supplier kept while switching to Sales.
            if (keepParty != null && !parties.Any(p => p.Id == keepParty.Id))
                parties.Insert(0, keepParty);
            // If no ledger falls in the three groups, every ledger is offered rather than an empty
            // list.
            Refill(PartyChoices, parties.Count > 0 ? parties : Ledgers.ToList());
            // Refill may clear the selection; it is restored from the new list by Id so the bound
            // item is the instance that list holds.
            if (keepParty != null && SelectedPartyLedger?.Id != keepParty.Id)
                SelectedPartyLedger = PartyChoices.FirstOrDefault(p => p.Id == keepParty.Id);
            _choicesFor = cat;
        }

        // Sales/POS: default the Party to the Cash-in-Hand group (or "Cash").
        if (SelectedPartyLedger is null && !IsEditMode && PartyChoices.Count > 0
            && cat is VoucherCategory.Sales or VoucherCategory.PosInvoice)
        {
            // Fallback order: first Cash-in-Hand ledger, then any name containing "Cash", then the
            // first choice; this only runs when no party is set, so a carried-over party is never
            // replaced.
            SelectedPartyLedger = PartyChoices.FirstOrDefault(p => InGroup(p, "Cash-in-Hand"))
                ?? PartyChoices.FirstOrDefault(p => p.Name.Contains("Cash", StringComparison.OrdinalIgnoreCase))
                ?? PartyChoices.FirstOrDefault();
        }

        // Runs after the choice lists are refilled so the default ledger can be matched against
        // the new choices.
        ApplyDefaultLedger(value);
        RefreshSetupWarning();   // which pickable ledgers are still unset for this type
        OnPropertyChanged(nameof(IsPosInvoice));
        UpdateLedgerGridVisibility();
        // Only reset on a genuine category change (see categoryChanged above).
        if (!IsEditMode && !_suspendSync && _shownCategory is not null && categoryChanged)
        {
            // The first type shown (_shownCategory null) does not reset rows, so lines prepared
            // before the type is known survive; later category changes on a new entry start with
            // empty rows.
            ResetEntryRows();
            RecalculateTotals();
        }
        // Recorded last, so every categoryChanged test above compares against the previous type.
        _shownCategory = cat;
    }

    partial void OnVoucherDateChanged(DateTimeOffset value)
    {
        _ = RefreshPartySlabAsync();
        // Against-reference lines reload their pending bills for the new date.
        foreach (var line in Lines.Where(l => l.IsAgainstRef))
            _ = line.ReloadPendingBillsAsync();
    }

    partial void OnSelectedPartyLedgerChanged(LedgerDto? value)
    {
        _ = RefreshPartySlabAsync();
        RaiseTenderMode();   // Accept Payment/Receipt gate on the Tendered Via kind
        if (value is null) return;

        // The operator just picked a party — clear any stale "Select Party" warning so
        // it doesn't linger across the rest of the entry.
        HighlightMissingParty = false;
        // Any warning that mentions Supplier, Customer or Party is cleared, including ones not
        // raised by a missing party.
        if (ValidationWarning?.Contains("Supplier", StringComparison.OrdinalIgnoreCase) == true
            || ValidationWarning?.Contains("Customer", StringComparison.OrdinalIgnoreCase) == true
            || ValidationWarning?.Contains("Party", StringComparison.OrdinalIgnoreCase) == true)
            ValidationWarning = null;

        // Mirror the pick into the bill-to fields the single-entry print renders, so an
        // operator who sets the party directly prints the same slip as one who F11-picks.
        BuyerName = value.Name;
        // Address, GSTIN and State are copied as they are, so a party without them blanks earlier
        // bill-to values.
        BuyerAddress = value.Address;
        BuyerGstin = value.Gstin;
        BuyerState = value.State;

        // During a load, only the display fields above are updated; item lines, interstate
        // switching and tax pairing are left as loaded.
        if (_suspendSync) return;
        // Carry the picked party into the item line and refresh its rate/alias/default
        // account from the stock item — new invoices only, never overwriting a loaded voucher.
        if (!IsEditMode && IsItemInvoiceMode) OnPartyPickedForInvoice(value);
        // Inventory-only types post no ledgers, so they are never moved to an interstate voucher
        // type.
        if (!IsEditMode && IsItemInvoiceMode && !IsInventoryOnlyMode) AutoSwitchInterstateVoucherType(value);
        AutoPickTaxLedger();
        // A manually chosen tax ledger is paired with its split GST ledgers.
        if (!_taxAuto && !IsEditMode) PairSplitGst(_taxLedger);
        // Runs last so the ledger lines reflect the party, voucher type and tax ledger settled
        // above.
        SyncItemLinesToLedgerLines();
    }

    partial void OnDifferenceChanged(decimal value) => HasDifference = value != 0;

    partial void OnIsItemInvoiceModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAccountedInvoice));
        OnPropertyChanged(nameof(ShowGenericItemGrid));
    }

    partial void OnIsInventoryOnlyModeChanged(bool value) => OnPropertyChanged(nameof(IsAccountedInvoice));

    // Manufacturing: toggle the ledger-row prompt + the one prefilled expense row.
    partial void OnIsManufacturingModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowGenericItemGrid));
        if (!value) return;
        HookManufacturing();
        // A single blank expense row is added on a new entry only; an edited voucher keeps exactly
        // the expenses it loaded.
        if (!IsEditMode && MfgExpenses.Count == 0) MfgExpenses.Add(new MfgExpenseModel());
    }

    partial void OnSelectedManufacturedItemChanged(StockItemDto? value)
    {
        RefreshMfgTotals();
        // The production area's item name and unit follow the finished good.
        OnPropertyChanged(nameof(ProdSelectedItemName));
        OnPropertyChanged(nameof(ProdSelectedItemUnit));
        // _mfgSuspend keeps a load from fetching recipes and overwriting the loaded components;
        // totals still refresh.
        if (!_mfgSuspend) _ = LoadMfgBomsAsync();
    }

    partial void OnManufacturingOutputQuantityChanged(decimal value)
    {
        RefreshMfgTotals();
        // Changing the output qty re-applies the recipe.
        if (!_mfgSuspend) ApplyMfgBom();
    }

    partial void OnIsManualNumberingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditVoucherNumber));
        OnPropertyChanged(nameof(NumberCaption));
    }

    partial void OnGrandTotalChanged(decimal value) => UpdateCreditLimitWarning();

    // Item grid: changing the visible-column options refreshes the quick entry and
    // persists the column settings.
    partial void OnShowColUomChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColAltQtyChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColFreeQtyChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColBaseRateChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowInclusiveRateChanged(bool value)
    {
        // Mutual exclusion: unchecking one rate mode while the other is off turns the other on.
        if (!value && !ShowColRate && !_loadingColumnSettings) ShowColRate = true;
        OnPropertyChanged(nameof(RateHeader)); NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColRateChanged(bool value)
    {
        if (!value && !ShowInclusiveRate && !_loadingColumnSettings) ShowInclusiveRate = true;
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColDpPriceChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColDiscountChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColDiscountValueChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColNetAmountChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColTaxChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    /// <summary>
    /// Amount is not part of the quick entry, so only the settings are saved.
    /// </summary>
    partial void OnShowColAmountChanged(bool value) => SaveItemColumnSettings();

    partial void OnShowColStockChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColHsnChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnShowColNarrationChanged(bool value)
    {
        NotifyQuickEntry(); SaveItemColumnSettings();
    }

    partial void OnSelectedQuickItemGroupChanged(string? value) => RefreshQuickItems();

    // Quick item search: matches name, barcode, part number or any alias.
    partial void OnQuickItemSearchTextChanged(string? value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        // With no stock items loaded the suggestions are cleared instead of matching against an
        // empty list.
        if (string.IsNullOrWhiteSpace(trimmed) || StockItems.Count == 0)
        {
            ClearQuickSuggestions();
            return;
        }

        var matches = StockItems
            .Where(i => i.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                || (i.Barcode != null && i.Barcode.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                || (i.PartNumber != null && i.PartNumber.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                || (i.Aliases != null && i.Aliases.Any(a => a.Contains(trimmed, StringComparison.OrdinalIgnoreCase))))
            .Take(MaxHeldBills)
            .ToList();
        QuickSuggestions.Clear();
        foreach (var item in matches)
            QuickSuggestions.Add(item);
        HasQuickSuggestions = QuickSuggestions.Count > 0;
        // The first match is preselected so Enter takes it without moving the selection.
        SelectedQuickSuggestion = QuickSuggestions.FirstOrDefault();
    }

    partial void OnAccountingExpandedChanged(bool value) => UpdateLedgerGridVisibility();

    partial void OnBillReferenceChanged(string? value)
    {
        // Reference and due date feed the party ledger line only on accounted item invoices;
        // inventory-only types have no ledger lines to sync.
        if (!_suspendSync && IsItemInvoiceMode && !IsInventoryOnlyMode) SyncItemLinesToLedgerLines();
    }

    partial void OnDueDateChanged(DateTimeOffset? value)
    {
        if (!_suspendSync && IsItemInvoiceMode && !IsInventoryOnlyMode) SyncItemLinesToLedgerLines();
    }

    partial void OnChargesTotalChanged(decimal value) => OnPropertyChanged(nameof(HasCharges));

    partial void OnNetPartyAmountChanged(decimal value)
    {
        // The received-in-edit prompts only exist for saved vouchers, so new entries skip the
        // notifications.
        if (!IsEditMode) return;
        OnPropertyChanged(nameof(CanReceiveInEdit));
        OnPropertyChanged(nameof(EditReceivedNote));
    }

    partial void OnLastSavedIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(HasLastSaved));
        OnPropertyChanged(nameof(CanPrintBarcodes));
    }
}
