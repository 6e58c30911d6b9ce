using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.App.Controls;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using CommunityToolkit.Mvvm.Input;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    [RelayCommand]
    public Task SaveAsync()
    {
        // Run validation + save even when IsBalanced is false — match the Save button
        // behaviour so the keyboard chord and click do the same thing (and the validator
        // gets to fire its toast / highlight visuals).
        return SaveNowAsync();

        // Validation runs in a fixed order: company, voucher type, mandatory fields, balance,
        // alerts, then tender. The first check that fails sets the message, notifies and returns
        // before IsLoading or the server is touched.
        async Task SaveNowAsync()
        {
            var companyId = GetCompanyId();
            if (companyId == Guid.Empty) { ErrorMessage = ValidationWarning = "No active company selected."; RequestNotification?.Invoke("Company Required", ErrorMessage, true); return; }
            if (SelectedVoucherType == null) { ErrorMessage = ValidationWarning = "Please select a voucher type."; RequestNotification?.Invoke("Voucher Type Required", ErrorMessage, true); return; }
            // Item rows are copied into the ledger lines and the totals are recomputed before
            // validation, so the mandatory check and IsBalanced judge the same figures the payload
            // is built from.
            SyncItemLinesToLedgerLines();
            RecalculateTotals();
            // Reload the company settings (not forced) so the validator and the payload use current values.
            await LoadComplianceSettingsAsync(force: false);
            var missing = ValidateMandatoryFields();
            if (missing.Count > 0) { ShowMandatoryProblems(missing); return; }
            // Unbalanced accounting voucher → warn before hitting the server (Manufacturing exempt: Raw Material vs Product).
            if (!IsBalanced && !IsManufacturingMode) { ErrorMessage = ValidationWarning = FlashMessage = $"Voucher is not balanced! Debit: ₹{TotalDebit:N2}, Credit: ₹{TotalCredit:N2}, Difference: ₹{Difference:N2}"; RequestNotification?.Invoke("Voucher Not Balanced", ErrorMessage, true); return; }
            // Show optional voucher alerts before saving, unless a tender is already ready.
            if (!_tenderReady && !await PassEntryAlertsAsync()) return;
            // Sales/purchase saves may be routed through the tender flow instead.
            if (InterceptSaveForTender()) return;
            ValidationWarning = null;
            FlashMessage = null;
            HighlightMissingParty = HighlightMissingItemLedger = HighlightMissingAccount = false;
            IsLoading = true;
            ErrorMessage = StatusMessage = null;
            try
            {
                var voucherDate = DateOnly.FromDateTime(VoucherDate.DateTime);
                List<VoucherLineInput> rb;
                if (IsSingleAccountMode)
                {
                    // Simple account mode: the rounded total posts to the picked ledger on its own side;
                    // each row posts to its own ledger on the particulars side.
                    var total = Math.Round(Lines.Sum(l => l.Amount), 2, MidpointRounding.AwayFromZero);
                    var simpleLines = new List<VoucherLineInput> { new(_accountLedger!.Id, _accountSide, total, null) };
                    foreach (var line in Lines)
                        simpleLines.Add(new VoucherLineInput(line.LedgerId, ParticularsSide, Math.Round(line.Amount, 2, MidpointRounding.AwayFromZero), line.Narration, line.CostCentreId, line.ToBillAllocations()));
                    rb = simpleLines;
                }
                else
                    rb = Lines.Select(l => new VoucherLineInput(l.LedgerId, l.Side, l.Amount, l.Narration, l.CostCentreId, l.BillAllocations.Select(ba => new BillAllocationInput(ba.RefType, ba.BillReference, ba.Amount, ba.DueDate)).ToList())).ToList();
                // Rebuilt item invoices add the round-off, TDS and TCS legs.
                if (!IsSingleAccountMode && _invoiceRebuilt && IsItemInvoiceMode && !IsInventoryOnlyMode)
                {
                    // The 0.005 threshold skips a round-off that would show as 0.00 at two
                    // decimals. For example, 0.004 adds no leg, while 0.005 or -0.01 does.
                    if (Math.Abs(RoundOffAmount) >= 0.005m)
                    {
                        // The round-off amount posts as its own leg: opposite the party's side when
                        // positive, on the party's side when negative.
                        var roundOff = await _client.Ledgers.EnsureRoundOffAsync(companyId);
                        // EnsureRoundOffAsync may return a ledger that is not in the cached list.
                        // The master caches are then invalidated so pickers and lookups see the
                        // new ledger.
                        if (Ledgers.All(l => l.Id != roundOff.Id)) InvalidateMasterCaches();
                        rb.Add(new VoucherLineInput(roundOff.Id,
                            RoundOffAmount > 0 ? Opposite(PartySide) : PartySide,
                            Math.Abs(RoundOffAmount), "Round Off"));
                    }
                    // A TDS or TCS leg is added only for a strictly positive amount. Zero or
                    // negative amounts add no line.
                    if (TdsAmount > 0m)
                    {
                        // TDS is withheld from the party: the TDS ledger posts on the party's side.
                        var tdsLedger = await _client.Ledgers.EnsureTdsPayableAsync(companyId);
                        if (Ledgers.All(l => l.Id != tdsLedger.Id)) InvalidateMasterCaches();
                        rb.Add(new VoucherLineInput(tdsLedger.Id, PartySide, TdsAmount,
                            string.IsNullOrWhiteSpace(SelectedPartyLedger?.TdsSection) ? "TDS"
                                : "TDS " + SelectedPartyLedger!.TdsSection));
                    }
                    if (TcsAmount > 0m)
                    {
                        // TCS is collected from the buyer: the TCS ledger posts opposite the party's side.
                        var tcsLedger = await _client.Ledgers.EnsureTcsPayableAsync(companyId);
                        if (Ledgers.All(l => l.Id != tcsLedger.Id)) InvalidateMasterCaches();
                        rb.Add(new VoucherLineInput(tcsLedger.Id, Opposite(PartySide), TcsAmount,
                            string.IsNullOrWhiteSpace(SelectedPartyLedger?.TcsSection) ? "TCS"
                                : "TCS " + SelectedPartyLedger!.TcsSection));
                    }
                }
                // Tender legs are applied to the ledger lines (not in single-account mode).
                if (!IsSingleAccountMode) ApplyTender(rb);
                // When there are no item rows, itemLines is null rather than an empty list.
                List<VoucherItemLineInput>? itemLines = ItemLines.Count > 0
                    ? ItemLines.SelectMany(il =>
                    {
                        // In alternate-unit mode the entered quantity and unit go into the narration,
                        // and the free quantity is converted to the alternate unit and sent as a
                        // separate zero-value row.
                        var narration = il.UseAlternateUnit
                            ? (string.IsNullOrWhiteSpace(il.Narration)
                                ? $"{il.Quantity} {il.ActiveUnitSymbol}"
                                : $"{il.Narration} ({il.Quantity} {il.ActiveUnitSymbol})")
                            : il.Narration;
                        var baseRow = new VoucherItemLineInput(il.StockItemId, il.BaseUnitQuantity, il.BaseRate,
                            il.Amount, narration, il.IsInward);
                        // The free quantity is divided by the conversion factor and rounded to 4
                        // places. For example, 10 free with factor 12 gives 0.8333. A null or
                        // non-positive factor sends the free quantity unchanged.
                        decimal altFree = il.UseAlternateUnit && il.AlternateUnitConversionFactor is > 0m
                            ? Math.Round(il.FreeQuantity / il.AlternateUnitConversionFactor.Value, 4, MidpointRounding.AwayFromZero)
                            : il.FreeQuantity;
                        // A free row is emitted only when the converted quantity is positive. It
                        // carries zero rate and zero amount, so it moves stock without changing
                        // the voucher's value.
                        if (altFree <= 0m) return new[] { baseRow };
                        return new[]
                        {
                            baseRow,
                            new VoucherItemLineInput(il.StockItemId, altFree, 0m, 0m, "Free Qty", il.IsInward),
                        };
                    }).ToList()
                    : null;
                // Manufacturing builds its own ledger and item payload.
                if (IsManufacturingMode)
                {
                    // Manufacturing replaces both the ledger and the item payload built above,
                    // including any round-off, TDS, TCS and tender legs.
                    var mfg = BuildManufacturingPayload();
                    rb = mfg.Lines; itemLines = mfg.Items;
                }
                // Block edit when the voucher was synced from a branch: the owning branch must change it.
                if (IsEditMode && EditingVoucherId is { } ownedId && BranchOwner is not null)
                {
                    // This return happens inside the try, so the finally still clears IsLoading.
                    // No server call is made.
                    StatusMessage = $"Not saved - this voucher came from branch {BranchOwner}. " +
                                    "Change it at the branch; HQ receives the change within a minute.";
                    return;
                }
                VoucherDto saved;
                // UpdateVoucherCommand gets Narration and ReferenceNumber as they are.
                // CreateVoucherCommand turns blank values into null.
                if (IsEditMode && EditingVoucherId is { } editId)
                {
                    // Edit path.
                    var upd = new UpdateVoucherCommand(companyId, editId,
                        voucherDate,
                        Narration,
                        ReferenceNumber,
                        rb, itemLines,
                        BuyerName, BuyerAddress, BuyerState, BuyerGstin, ShipToSameAsBuyer,
                        ShipToSameAsBuyer ? null : Clean(ConsigneeName), ShipToSameAsBuyer ? null : Clean(ConsigneeAddress),
                        ShipToSameAsBuyer ? null : Clean(ConsigneeState), ShipToSameAsBuyer ? null : Clean(ConsigneeGstin),
                        Clean(BuyerPincode), Clean(BuyerPhone),
                        ShipToSameAsBuyer ? null : Clean(ConsigneePincode), ShipToSameAsBuyer ? null : Clean(ConsigneePhone),
                        Clean(DispatchFromAddress), Clean(DispatchFromPincode), Clean(DispatchFromState),
                        Clean(TransportMode), Clean(VehicleNumber), Clean(VehicleType),
                        Clean(TransporterId), Clean(TransporterName), Clean(TransportDocNo),
                        TransportDocDate is { } tdDate ? DateOnly.FromDateTime(tdDate.Date) : null,
                        DistanceKm,
                        ApplicableDateForSave,
                        SelectedPartyLedger?.Id,
                        true);
                    // When the server demands a manager approval, collect it inline (or cancel),
                    // then retry this same update.
                    try
                    {
                        saved = await _client.Vouchers.UpdateAsync(companyId, editId, upd);
                    }
                    catch (Exception vex) when (ErpApi.ErrorCode(vex) == "InvoiceEditApprovalRequired")
                    {
                        // IsLoading is cleared while the approval prompt is open so the busy state
                        // does not cover the dialog. It is set again before the retry.
                        IsLoading = false;
                        if (!await EditApproval.RequestAsync(companyId, editId)) { StatusMessage = "Not saved - the change needs a manager's approval."; return; }
                        IsLoading = true;
                        // The retry sends the same command object. If it fails again, including
                        // another approval demand, the outer catch handles it.
                        saved = await _client.Vouchers.UpdateAsync(companyId, editId, upd);
                    }
                    EditNeedsApproval = false;
                    SavedAny = true;
                    _updatesSaved += 1;
                    _lastSavedVoucher = saved;
                    InvalidateStockCache();   // a sale/purchase edit moves stock
                    StatusMessage = $"Voucher {saved.VoucherNumber} updated successfully!";
                    // A saved edit closes the form.
                    IsClosing = true;
                    RequestClose?.Invoke();
                }
                else
                {
                    // A new Guid is generated on each save attempt, so a retried save gets a
                    // different value.
                    var cmd = new CreateVoucherCommand(companyId, SelectedVoucherType.Id, voucherDate,
                        string.IsNullOrWhiteSpace(Narration) ? null : Narration,
                        string.IsNullOrWhiteSpace(ReferenceNumber) ? null : ReferenceNumber,
                        // Manual bill number, only sent when manual numbering is on.
                        IsManualNumbering ? VoucherNumber?.Trim() : null,
                        Guid.NewGuid(),
                        rb, itemLines,
                        BuyerName, BuyerAddress, BuyerState, BuyerGstin, ShipToSameAsBuyer,
                        ShipToSameAsBuyer ? null : Clean(ConsigneeName), ShipToSameAsBuyer ? null : Clean(ConsigneeAddress),
                        ShipToSameAsBuyer ? null : Clean(ConsigneeState), ShipToSameAsBuyer ? null : Clean(ConsigneeGstin),
                        Clean(BuyerPincode), Clean(BuyerPhone),
                        ShipToSameAsBuyer ? null : Clean(ConsigneePincode), ShipToSameAsBuyer ? null : Clean(ConsigneePhone),
                        Clean(DispatchFromAddress), Clean(DispatchFromPincode), Clean(DispatchFromState),
                        Clean(TransportMode), Clean(VehicleNumber), Clean(VehicleType),
                        Clean(TransporterId), Clean(TransporterName), Clean(TransportDocNo),
                        TransportDocDate is { } doc ? DateOnly.FromDateTime(doc.Date) : null,
                        DistanceKm,
                        ApplicableDateForSave,
                        SelectedPartyLedger?.Id,
                        null, null, null, true, null);
                    saved = await _client.Vouchers.CreateAsync(companyId, cmd);
                    SavedAny = true;
                    // This call runs after the server has saved the voucher. It catches its own
                    // failure and says the voucher was saved, so the outer catch never reports it.
                    await CompleteSyncInboxAsync(saved.Id);   // retire the Branch voucher we entered from (if any)
                    InvalidateStockCache();   // a sale/purchase create moves stock
                    // When the save leaves the voucher pending approval, say so instead of claiming it's saved.
                    var savedMsg = saved.Status == VoucherStatus.PendingApproval
                        ? $"Voucher {saved.VoucherNumber} saved and sent for manager approval."
                        : $"Voucher {saved.VoucherNumber} saved.";
                    // After saving, DON'T close — stay on a fresh voucher of the SAME type, keeping the
                    // date and the picked account, item and tax ledgers.
                    var typeToKeep = SelectedVoucherType;
                    // Type, date and picked ledgers are captured before InitializeNewVoucherAsync,
                    // because that call resets them.
                    var dateToKeep = VoucherDate;
                    var partyPrefill = _accountLedger;
                    var itemToKeep = _itemLedger;
                    var taxToKeep = _taxAuto ? null : _taxLedger;   // an automatic pick is made again for the new bill's party
                    await InitializeNewVoucherAsync(typeToKeep.Category);
                    // InitializeNewVoucherAsync reset the type to the category's preferred — put the
                    // one the operator was just working (and the date they'd set) back in place.
                    SelectedVoucherType = typeToKeep;
                    VoucherDate = dateToKeep;
                    // Kept ledgers are restored only in the modes where they apply. The private
                    // fields are set directly, so change notification is raised by hand.
                    if (partyPrefill != null && IsSingleAccountMode) { _accountLedger = partyPrefill; OnPropertyChanged(nameof(AccountLedger)); }
                    if (itemToKeep != null && IsAccountedInvoice) { _itemLedger = itemToKeep; OnPropertyChanged(nameof(ItemLedger)); }
                    if (taxToKeep != null && IsAccountedInvoice) { _taxLedger = taxToKeep; _taxAuto = false; PairSplitGst(_taxLedger); OnPropertyChanged(nameof(TaxLedger)); }
                    // Totals are recomputed because the restored ledgers and type can change the
                    // derived figures on the fresh voucher.
                    RecalculateTotals();
                    _lastSavedVoucher = saved;
                    LastSavedId = saved.Id;
                    LastSavedText = savedMsg;
                    StatusMessage = savedMsg;
                    // Compliance-then-print and the last-bill refresh are started without being
                    // awaited. Their failures do not reach this method's catch.
                    if (saved.Status != VoucherStatus.PendingApproval)
                        _ = ComplianceThenPrintAsync(saved);   // approval-pending bills aren't e-invoiceable / printable yet
                    RequestNotification?.Invoke("Voucher Saved", savedMsg, false);
                    _ = RefreshLastBillSummaryAsync();   // the POS last-bill VOID pane now has something to show
                }
            }
            catch (Exception ex)
            {
                // A save rejected for missing e-way bill or party delivery details opens those
                // sections and says what to fill in; anything else shows the server's message.
                var (msg, targets) = DescribeSaveError(ex);
                // A rejection can point at both the transport fields and the party address fields.
                // Both sections are then opened, and the message names both.
                var needsBill = targets.Overlaps(TransportFields);
                var needsParty = targets.Overlaps(PartyAddressFields);
                if (needsBill) ShowDispatch = true;                 // transport + recipient block
                if (needsParty) { ShowPartySection = true; ShowPartyDetails = true; }   // party block
                // This flag is set whenever either section was needed.
                _saveNeedsBillDetails = needsBill || needsParty;
                var text = needsBill
                    ? $"This bill needs e-Way Bill details before it can be saved:\n{msg}\nFill them in under 'Dispatch & transport details'" + (needsParty ? " and 'Party details'" : "") + " (opened below), then save again."
                    : needsParty
                        ? $"This bill needs the party's delivery details before it can be saved:\n{msg}\nFill them in under 'Party details' (opened below), then save again."
                        : $"The bill was not saved:\n{msg}";
                ErrorMessage = ValidationWarning = FlashMessage = text;
                RequestNotification?.Invoke("Save Error", text, true);
            }
            finally { IsLoading = false; }
        }
    }
}
