using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ElraTro.Desktop.App.Controls.ISpotAlterHost
{
    /// <summary>Picks the tax ledger for an item invoice from the party's state: IGST ledgers for an
    /// interstate party, CGST/SGST otherwise. A single match, or a CGST ledger that pairs with an
    /// SGST twin, is taken; anything else leaves the choice to the user.</summary>
    private void AutoPickTaxLedger()
    {
        if (IsEditMode || !IsItemInvoiceMode || IsInventoryOnlyMode || SelectedPartyLedger is null) return;
        var matching = TaxLedgerChoices.Where(l =>
        {
            var integrated = l.Name.Contains("igst", StringComparison.OrdinalIgnoreCase)
                             || l.Name.Contains("integrated", StringComparison.OrdinalIgnoreCase);
            return IsInterstate ? integrated : !integrated;
        }).ToList();
        // If no ledger matches the interstate split by name, the whole list is used rather than
        // leaving nothing to pick.
        var choices = TaxForSide(matching.Count > 0 ? matching : TaxLedgerChoices.ToList());
        if (_taxLedger is null || _taxAuto)
        {
            // An interstate party with several IGST choices gets no pick, since there is no
            // central/state pair to guide it.
            _taxLedger = choices.Count == 1 ? choices[0] : IsInterstate ? null : choices.FirstOrDefault(IsCentralGst);
            PairSplitGst(_taxLedger);
            // With several choices and no SGST twin found, nothing is picked, so a lone CGST
            // ledger is never half-applied without its state half.
            if (choices.Count > 1 && _splitTax.Count == 0)
                _taxLedger = null;
            // Only a ledger chosen here stays auto, so a later party change may replace it; a
            // user's pick is kept.
            _taxAuto = _taxLedger is not null;
            OnPropertyChanged(nameof(TaxLedger));
        }
    }

    private static bool IsCentralGst(LedgerDto l) => l.Name.Contains("cgst", StringComparison.OrdinalIgnoreCase)
                                                     || l.Name.Contains("central tax", StringComparison.OrdinalIgnoreCase);

    private static bool IsStateGst(LedgerDto l) => l.Name.Contains("sgst", StringComparison.OrdinalIgnoreCase)
                                                   || l.Name.Contains("utgst", StringComparison.OrdinalIgnoreCase)
                                                   || l.Name.Contains("state tax", StringComparison.OrdinalIgnoreCase);

    /// <summary>A CGST or SGST pick pairs its state twin so the intrastate bill splits both halves.</summary>
    private void PairSplitGst(LedgerDto? picked)
    {
        // Cleared first so an IGST pick, a non-split ledger or a missing twin leaves no stale
        // halves behind.
        _splitTax.Clear();
        if (picked is not null && !IsInterstate && (IsCentralGst(picked) || IsStateGst(picked)))
        {
            var wantState = IsCentralGst(picked);
            var candidates = TaxForSide(TaxLedgerChoices.Where(l => l.Id != picked.Id
                                                                    && (wantState ? IsStateGst(l) : IsCentralGst(l))));
            // A twin at the same GST rate is preferred; failing that the first candidate on the
            // side is paired whatever its rate.
            var pair = candidates.FirstOrDefault(l => l.GstRatePercent == picked.GstRatePercent)
                       ?? candidates.FirstOrDefault();
            if (pair is not null)
            {
                // The CGST half always comes first, whichever of the two was picked, each taking
                // half of the tax.
                _splitTax.Add((wantState ? picked : pair, 0.5m));
                _splitTax.Add((wantState ? pair : picked, 0.5m));
            }
        }
        OnPropertyChanged(nameof(TaxSplitNote));
    }

    /// <summary>What a typed/picked party does to the voucher type — an out-of-state party on an
    /// intra-state type swaps it to its interstate sibling of the same category, and an in-state
    /// party swaps an auto-switched type back to the intra-state one.</summary>
    private void AutoSwitchInterstateVoucherType(LedgerDto party)
    {
        var current = SelectedVoucherType;
        if (current is null) return;
        var sameKind = VoucherTypes.Where(vt => vt.Category == current.Category).ToList();
        var intra = sameKind.FirstOrDefault(vt => vt.IsDefault && !IsInterstateName(vt.Name))
                    ?? sameKind.FirstOrDefault(vt => !IsInterstateName(vt.Name));
        var inter = sameKind.FirstOrDefault(vt => IsInterstateName(vt.Name));
        // A category lacking either an intra-state or an interstate type has nothing to swap to.
        if (intra is null || inter is null) return;
        var want = IsInterstate ? inter : intra;
        // Only swap the intra-state type itself or one this method switched to earlier.
        var mine = current.Id == intra.Id || current.Id == _autoSwitchedTypeId;
        // A type the user chose by hand is left alone, and nothing is done when the wanted type is
        // already selected.
        if (!mine || current.Id == want.Id) return;
        _autoSwitchedTypeId = want.Id;
        SelectedVoucherType = want;
        if (IsInterstate)
            StatusMessage = $"Switched to \"{inter.Name}\" because {party.Name} is registered in a different state than your company.";
    }

    /// <summary>Opens the voucher for editing and keeps the voucher id so saving updates it in place.</summary>
    public async Task LoadVoucherForEditAsync(Guid voucherId)
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;
        IsLoading = true;
        // Sync is held off while the fill sets many fields at once; the finally block releases it
        // even when the load throws.
        _suspendSync = true;
        try
        {
            await LoadMastersAsync(true);
            var v = await _client.Vouchers.GetByIdAsync(companyId, voucherId);
            await EnsureMastersCoverAsync(v);
            // Set before the fill so the fill and the tax pick see edit mode; AutoPickTaxLedger
            // returns early in edit mode and keeps the saved tax ledger.
            IsEditMode = true;
            EditingVoucherId = v.Id;
            BranchOwner = v.OwnedByBranch;
            RememberEditQuantities(v);
            // Not awaited, so the approval check and the received-amount load finish after the
            // fill without holding up the screen.
            CheckEditApprovalAsync(companyId, v.Id);
            FillFromVoucher(v);
            LoadEditReceivedAsync(companyId, v);
            // The fill above tripped every dirty flag — clear them AFTER it, so merely opening a
            // voucher doesn't ask "discard unsaved changes?" when you switch tabs.
            _userTouched = false;
            MarkClean();
        }
        catch (Exception ex) { ErrorMessage = $"Failed to load voucher: {ex.Message}"; }
        finally
        {
            _suspendSync = false;
            IsLoading = false;
        }
    }

    /// <summary>Loads an EXISTING voucher as a template for a NEW one: every field is filled as on
    /// the source, but it saves as a brand new voucher — EditingVoucherId stays empty and the next
    /// number is assigned at save. The edit approval check doesn't apply to a fresh voucher.</summary>
    public async Task LoadVoucherAsCopyAsync(Guid sourceVoucherId)
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;
        IsLoading = true;
        _suspendSync = true;
        try
        {
            // Cleared before loading so a failed copy never leaves the screen pointing at an
            // earlier edited voucher, which a save would overwrite.
            IsEditMode = false;
            BranchOwner = null;
            EditingVoucherId = null;
            ErrorMessage = null;
            StatusMessage = null;
            await LoadMastersAsync(true);
            var v = await _client.Vouchers.GetByIdAsync(companyId, sourceVoucherId);
            await EnsureMastersCoverAsync(v);
            // Clear the shown category and type so the fill selects the source voucher's type.
            _shownCategory = null;
            SelectedVoucherType = null;
            FillFromVoucher(v, asCopy: true);
            if (SelectedVoucherType is null)
            {
                ErrorMessage = $"The voucher type '{v.VoucherTypeName}' of this voucher is no longer available, so it cannot be copied.";
                // The return still runs the finally block, but skips the status message and the
                // ledger-line rebuild below.
                return;   // keep whatever was filled
            }
            StatusMessage = $"Copied from {v.VoucherNumber}. Check the date and amounts, then save - a new voucher number is assigned.";
        }
        catch (Exception ex) { ErrorMessage = $"Failed to copy voucher: {ex.Message}"; }
        finally
        {
            _suspendSync = false;
            IsLoading = false;
        }
        // rebuild the ledger lines from the filled items and refresh the totals
        SyncItemLinesToLedgerLines();
        RecalculateTotals();
    }

    /// <summary>The bill's GST share (% of the item total), from the tax lines the bill carries.</summary>
    private decimal BillGstRate(VoucherDto v)
    {
        var itemTotal = v.ItemLines.Sum(i => i.Amount);
        // An empty or zero-total bill gives rate 0, which also avoids dividing by zero.
        if (itemTotal <= 0) return 0m;
        var opp = Opposite(PartySide);
        var taxTotal = v.Lines.Where(l => l.Side == opp)
            .Sum(l =>
            {
                var led = Ledgers.FirstOrDefault(x => x.Id == l.LedgerId);
                // Only Duties & Taxes ledgers on the side opposite the party count, leaving out
                // TDS/TCS and ledgers not in the loaded list.
                return led is not null && InGroup(led, "Duties & Taxes") && !IsTdsTcs(led) ? l.Amount : 0m;
            });
        if (taxTotal <= 0) return 0m;
        var raw = taxTotal / itemTotal * 100m;
        // Snap the computed rate to the nearest standard GST rate when it lies within 0.2 of it,
        // so a computed 5.0003% still selects the real 5% ledger.
        decimal[] real = { 0.1m, 0.25m, 1m, 1.5m, 3m, 5m, 6m, 7.5m, 12m, 18m, 28m, 40m };
        var nearest = real.OrderBy(x => Math.Abs(x - raw)).First();
        // Within 0.2 points of a standard rate the snapped rate is returned, otherwise the raw
        // share rounded to two places. Example: tax 90.0045 on items 500 gives 18.0009, which
        // snaps to 18; tax 50 on 500 gives 10, which is 2 away from 12 and stays 10.
        return Math.Abs(nearest - raw) <= 0.2m ? nearest : Math.Round(raw, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>When the opened voucher references items/ledgers created after this session's
    /// masters load (e.g. on another machine) the dropdowns can't match them — refresh once so the
    /// saved values get selected instead of rendering blank.</summary>
    private async Task EnsureMastersCoverAsync(VoucherDto v)
    {
        // Lines with an empty stock item id carry no item and are not treated as missing.
        bool missingItem = v.ItemLines.Any(il => il.StockItemId != Guid.Empty && StockItems.All(s => s.Id != il.StockItemId));
        bool missingLedger = v.Lines.Any(l => Ledgers.All(x => x.Id != l.LedgerId));
        if (!missingItem && !missingLedger) return;
        // Caches are dropped first so the reload fetches fresh masters; it runs at most once per
        // open, even if items are still missing.
        InvalidateMasterCaches();
        await LoadMastersAsync(true);
    }
}
