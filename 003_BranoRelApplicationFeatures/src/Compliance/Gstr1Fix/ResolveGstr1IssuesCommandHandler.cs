/*
 * Applies user-entered corrections to vouchers' buyer state and GSTIN and to stock items' HSN and
 * GST rate, and can carry a voucher's correction onto its party ledger. Handle first drops blank
 * rows and keeps the last row for each id. It then checks the permission and the branch policy,
 * and validates every value, throwing once with all errors before anything is loaded or changed.
 * Vouchers are skipped with a warning when not found, cancelled, owned by another branch or
 * locked. All changes are written by one SaveChangesAsync call, which returns the counts and
 * warnings.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Inventory.GstRates;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Gstr1Fix;

/// <summary>
/// Human-entered fixes for a just-imported CA GST sheet. Every number here
/// changes the books: a changed buyer STATE re-splits CGST/SGST vs IGST, a
/// changed rate re-prices the sale, which moves the party's balance.
///
/// A party's registration type does not travel in the invoice: when the party
/// ledger is updated and it holds a GSTIN, an unregistered or unknown
/// registration type is raised to a regular one.
/// </summary>
public class ResolveGstr1IssuesCommandHandler : IRequestHandler<ResolveGstr1IssuesCommand, GstFixResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public ResolveGstr1IssuesCommandHandler(IApplicationDbContext db, ICurrentUserService user)
    {
        _db = db;
        _user = user;
    }

    public async Task<GstFixResultDto> Handle(ResolveGstr1IssuesCommand request, CancellationToken ct)
    {
        // Errors are keyed by a field path such as "Vouchers[id].BuyerState" and collected across
        // every fix, so the user sees all problems in one response rather than one at a time.
        var errors = new Dictionary<string, string[]>();

        // Normalise the state of every voucher that sets one, and decide whether
        // it resolves. An unresolvable state is a user input error, not something
        // to half-apply - the file is rejected whole.
        var voucherFixes = (request.Vouchers ?? [])
            .Where(v => !string.IsNullOrWhiteSpace(v.BuyerState) || !string.IsNullOrWhiteSpace(v.BuyerGstin))
            .GroupBy(v => v.VoucherId)
            .Select(g => g.Last())
            .ToList();

        // As with vouchers, a row counts only if it carries a value, and duplicate rows for one
        // StockItemId collapse to the last. Two rows for the same item therefore keep only the
        // later row's values; they are not merged.
        var itemFixes = (request.Items ?? [])
            .Where(i => !string.IsNullOrWhiteSpace(i.HsnCode) || i.GstRatePercent.HasValue)
            .GroupBy(i => i.StockItemId)
            .Select(g => g.Last())
            .ToList();

        // This runs after filtering, so null lists and lists whose rows are all blank are rejected
        // alike.
        if (voucherFixes.Count == 0 && itemFixes.Count == 0)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["Fixes"] = ["Nothing to fix - enter at least one value."],
            });

        // Item masters are modules of their own; do not let a GST-sheet fix
        // bypass the permission a user would otherwise need.
        if (itemFixes.Count > 0 && !_user.HasPermission("Inventory.Manage"))
            throw new ForbiddenException(
                "Changing an item's HSN or GST rate needs the Inventory - Manage permission.");

        // Branch policy is checked before values are validated, so a forbidden request fails with
        // ForbiddenException even when its values are also invalid.
        await EnsureBranchAllowsAsync(request.CompanyId, voucherFixes, itemFixes, ct);

        // Only vouchers that supplied a value get an entry, which lets the later TryGetValue calls
        // tell "not given" apart from a new value.
        var normalisedStates = new Dictionary<Guid, string?>();
        var normalisedGstins = new Dictionary<Guid, string?>();
        foreach (var v in voucherFixes)
        {
            if (!string.IsNullOrWhiteSpace(v.BuyerState))
            {
                // A recognised name or code resolves directly, and a bare number such as "7" is
                // padded to "07" before lookup.
                var resolved = NormalizeState(v.BuyerState);
                if (resolved is null)
                    errors[$"Vouchers[{v.VoucherId}].BuyerState"] = [$"'{v.BuyerState.Trim()}' is not a GST state or state code."];
                // A null is stored too, but the recorded error makes the request fail before the
                // value is ever read.
                normalisedStates[v.VoucherId] = resolved;
            }

            if (!string.IsNullOrWhiteSpace(v.BuyerGstin))
            {
                // Anything that is not a letter or digit is stripped and the rest is uppercased,
                // so a GSTIN typed in lower case with spaces or dashes is checked, and stored, in
                // its compact form.
                var gstin = new string(v.BuyerGstin.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
                if (!GstStateCodes.IsValidGstinFormat(gstin))
                    errors[$"Vouchers[{v.VoucherId}].BuyerGstin"] = [$"'{v.BuyerGstin.Trim()}' is not a valid 15-character GSTIN."];
                normalisedGstins[v.VoucherId] = gstin;
            }
        }

        foreach (var i in itemFixes)
        {
            // The HSN is trimmed before checking: " 1234 " passes, while "12345" fails on length.
            if (!string.IsNullOrWhiteSpace(i.HsnCode) && !IsValidHsn(i.HsnCode.Trim()))
                errors[$"Items[{i.StockItemId}].HsnCode"] = [$"HSN '{i.HsnCode.Trim()}' must be 4, 6 or 8 digits."];

            if (i.GstRatePercent is { } rate && !StandardGstRates.IsPortalRate(rate))
                errors[$"Items[{i.StockItemId}].GstRatePercent"] = [$"{rate:0.##}% is not a GST rate the portal accepts."];
        }

        // Nothing has been loaded or modified yet, so rejecting here leaves the books untouched.
        if (errors.Count > 0)
            throw new ValidationAppException(errors);

        var warnings = new List<string>();
        var updated = 0;
        var partyLedgersUpdated = 0;
        var itemsUpdated = 0;

        // --- Vouchers ---
        if (voucherFixes.Count > 0)
        {
            // The query also filters on CompanyId, so an id belonging to another company is simply
            // not found and ends up as a warning.
            var ids = voucherFixes.Select(f => f.VoucherId).ToList();
            var vouchers = await _db.Vouchers
                .Where(v => v.CompanyId == request.CompanyId && ids.Contains(v.Id))
                .ToListAsync(ct);

            var partyLedgerIds = vouchers.Where(v => v.PartyLedgerId.HasValue).Select(v => v.PartyLedgerId!.Value).ToList();
            // Only the voucher id, ledger and amount are projected; they are used solely to pick a
            // fallback party ledger.
            var lines = await _db.VoucherLines
                .AsNoTracking()
                .Where(l => ids.Contains(l.VoucherId))
                .Select(l => new { l.VoucherId, l.LedgerId, l.Amount })
                .ToListAsync(ct);

            // The fallback party ledger is the ledger of the voucher's line with the largest
            // Amount. For example, lines of 1180, 1000 and 180 pick the ledger on the 1180 line.
            var partyLedgerByVoucher = lines
                .GroupBy(l => l.VoucherId)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(l => l.Amount).First().LedgerId);

            // One query loads both the vouchers' own party ledgers and the fallback ledgers,
            // limited to this company.
            var allLedgerIds = partyLedgerIds.Concat(partyLedgerByVoucher.Values).Distinct().ToList();
            var ledgers = await _db.Ledgers
                .Where(l => l.CompanyId == request.CompanyId && allLedgerIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, ct);

            foreach (var f in voucherFixes)
            {
                // Each skip adds a warning and continues, so one unusable voucher does not stop
                // the others. It also means `updated` counts only vouchers actually changed.
                var voucher = vouchers.FirstOrDefault(v => v.Id == f.VoucherId);
                if (voucher is null)
                {
                    warnings.Add($"Voucher {f.VoucherId} was not found.");
                    continue;
                }

                if (voucher.Status == VoucherStatus.Cancelled)
                {
                    warnings.Add($"{voucher.VoucherNumber}: cancelled - left as it is.");
                    continue;
                }

                if (await BranchVoucherOwnership.BlockingOwnerAsync(_db, _user, voucher, ct) is { } owner)
                {
                    warnings.Add($"{voucher.VoucherNumber}: came from branch {owner.BranchCode} - {owner.BranchName}; correct it at the branch (HQ receives the change within a minute).");
                    continue;
                }

                if (await VoucherEditLock.IsLockedAsync(_db, voucher, ct))
                {
                    warnings.Add($"{voucher.VoucherNumber}: has a live e-Invoice / e-Way Bill, so its party details are locked - cancel it first to change them.");
                    continue;
                }

                // When the fix gave no value, the out variable stays null and the ?? below keeps
                // the voucher's current value. A fix carrying only a GSTIN therefore leaves the
                // state as it was.
                normalisedStates.TryGetValue(f.VoucherId, out var state);
                normalisedGstins.TryGetValue(f.VoucherId, out var gstin);

                // SetPartyDetails takes the full set of party fields, so every field not being
                // corrected is passed back unchanged.
                voucher.SetPartyDetails(
                    voucher.BuyerName,
                    voucher.BuyerAddress,
                    state ?? voucher.BuyerState,
                    gstin ?? voucher.BuyerGstin,
                    voucher.ShipToSameAsBuyer,
                    voucher.ConsigneeName,
                    voucher.ConsigneeAddress,
                    voucher.ConsigneeState,
                    voucher.ConsigneeGstin,
                    voucher.BuyerPincode,
                    voucher.BuyerPhoneNumber,
                    voucher.ConsigneePincode,
                    voucher.ConsigneePhoneNumber);
                updated++;

                if (f.UpdatePartyLedger)
                {
                    // The voucher's own PartyLedgerId takes precedence, and the fallback is used
                    // only when it is null. If neither leads to a ledger loaded for this company,
                    // the ledger update is skipped without a warning.
                    var ledgerId = voucher.PartyLedgerId
                                   ?? (partyLedgerByVoucher.TryGetValue(voucher.Id, out var lo) ? lo : default(Guid?));

                    if (ledgerId is { } lid && ledgers.TryGetValue(lid, out var ledger))
                    {
                        // If the fix gave no GSTIN, the ledger keeps its own GSTIN rather than
                        // taking the voucher's.
                        var ledgerGstin = (normalisedGstins.TryGetValue(f.VoucherId, out var g2) ? g2 : ledger.Gstin);
                        GstRegistrationType? regType = ledger.GstRegistrationType;
                        // For example, a ledger marked Unregistered that now gets a GSTIN becomes
                        // Regular. Registration types other than null or Unregistered are kept as
                        // they are.
                        if (!string.IsNullOrWhiteSpace(ledgerGstin) &&
                            (regType is null or GstRegistrationType.Unregistered))
                        {
                            regType = GstRegistrationType.Regular;
                        }

                        ledger.SetPartyDetails(
                            ledger.Address,
                            normalisedStates.TryGetValue(f.VoucherId, out var st2) ? st2 : ledger.State,
                            ledger.PinCode,
                            ledgerGstin,
                            regType,
                            ledger.Pan,
                            ledger.Email,
                            ledger.PhoneNumber);
                        // The count is per voucher fix, so two vouchers sharing one ledger count
                        // it twice.
                        partyLedgersUpdated++;
                    }
                }
            }
        }

        // --- Items ---
        if (itemFixes.Count > 0)
        {
            var ids = itemFixes.Select(f => f.StockItemId).ToList();
            // Filtering on CompanyId means items of other companies fall into the not-found
            // warning below.
            var items = await _db.StockItems
                .Where(i => i.CompanyId == request.CompanyId && ids.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, ct);

            foreach (var f in itemFixes)
            {
                if (!items.TryGetValue(f.StockItemId, out var item))
                {
                    warnings.Add($"Stock item {f.StockItemId} was not found.");
                    continue;
                }

                // A blank HSN keeps the item's current code. A given rate is rounded to two
                // decimals using decimal.Round's default to-even rule, so 0.125 becomes 0.12.
                var hsn = string.IsNullOrWhiteSpace(f.HsnCode) ? item.HsnCode : f.HsnCode.Trim();
                var rate = f.GstRatePercent is { } r ? decimal.Round(r, 2) : item.GstRatePercent;

                item.SetTaxDetails(hsn, rate);
                itemsUpdated++;
            }
        }

        // Skipped vouchers and missing items were never modified, so only the fixes that were
        // applied are written here.
        await _db.SaveChangesAsync(ct);

        return new GstFixResultDto(updated, partyLedgersUpdated, itemsUpdated, warnings);
    }

    /// <summary>
    /// Whether this branch is allowed to change masters and invoices - HQ's
    /// standing instruction may say items/ledgers are HQ's alone, or that a
    /// branch may not edit saved invoices.
    /// </summary>
    private async Task EnsureBranchAllowsAsync(
        Guid companyId,
        IReadOnlyCollection<GstVoucherFixInput> vouchers,
        IReadOnlyCollection<GstItemFixInput> items,
        CancellationToken ct)
    {
        // Only the first active sync identity for the company is read. With none, the company is
        // not under a branch policy and every fix is allowed.
        var identity = await _db.BranchSyncIdentities.AsNoTracking()
            .Where(i => i.CompanyId == companyId && i.IsActive)
            .Select(i => new { i.PolicyJson })
            .FirstOrDefaultAsync(ct);

        if (identity is null) return;

        var policy = BranchPolicy.FromJson(identity.PolicyJson);

        // Ledger edits trigger this check only when some voucher fix asks to update its party
        // ledger.
        if (policy.MastersFromHqOnly && (items.Count > 0 || vouchers.Any(v => v.UpdatePartyLedger)))
            throw new ForbiddenException(
                "Item and ledger masters are managed by HQ for this branch - fix the invoice only (leave " +
                "\"also update the party ledger\" off), and ask HQ to correct the item's HSN / rate.");

        // Any voucher fix is refused here, including one that would only change the party ledger.
        if (!policy.AllowVoucherEdit && vouchers.Count > 0)
            throw new ForbiddenException(
                "HQ does not allow altering saved vouchers at this branch, so the invoice's state / GSTIN cannot be changed here.");
    }

    /// <summary>
    /// Turns what the sheet holds into the GST state name. Accepts anything
    /// GstStateCodes recognises, or a one- or two-digit numeric state code;
    /// returns null when it does not resolve.
    /// </summary>
    public static string? NormalizeState(string? input)
    {
        // Null, empty or whitespace input returns null before any lookup.
        var v = input?.Trim();
        if (string.IsNullOrEmpty(v)) return null;

        // GstStateCodes is tried first, and the numeric fallback applies only to one or two
        // digits. A padded code that TryGetStateName does not know still yields null.
        var code = GstStateCodes.TryGetCode(v);
        if (code is null && v.Length <= 2 && v.All(char.IsDigit))
            code = v.PadLeft(2, '0');

        return code is not null ? GstStateCodes.TryGetStateName(code) : null;
    }

    /// <summary>
    /// HSN / SAC codes must be 4, 6 or 8 digits.
    /// </summary>
    public static bool IsValidHsn(string? hsn)
        => hsn is { Length: 4 or 6 or 8 } && hsn.All(char.IsDigit);
}
