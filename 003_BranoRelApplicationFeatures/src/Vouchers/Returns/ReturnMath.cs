namespace BranoRel.Application.Features.Vouchers.Returns;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The database side of sales returns: loading the bill a return is made against, breaking it
/// into goods, taxes and the other lines, and what has already come back against it.
/// </summary>
internal static class ReturnMath
{
    private static readonly string[] CashOrBankGroups = ["Cash-in-Hand", "Bank Accounts", "Bank OD A/c", "Bank OCC A/c"];
    private static readonly string[] TaxGroups = ["Duties & Taxes"];

    /// <summary>
    /// The company's posted sales (or POS) invoice, by id or else by number, with its type, its
    /// ledger lines and its item lines (stock item and unit).
    /// </summary>
    public static async Task<Voucher> LoadInvoiceAsync(IApplicationDbContext db, Guid companyId, Guid? voucherId,
        string? number, CancellationToken ct)
    {
        var q = db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.Lines)
            .Include(v => v.ItemLines).ThenInclude(i => i.StockItem).ThenInclude(s => s.Unit)
            .Where(v => v.CompanyId == companyId);
        var trimmed = number?.Trim();
        var invoice = voucherId is { } id
            ? await q.FirstOrDefaultAsync(v => v.Id == id, ct)
            : await q.FirstOrDefaultAsync(v => v.VoucherNumber == trimmed, ct);
        if (invoice is null)
            throw new NotFoundException("Invoice", (object?)voucherId ?? trimmed ?? "");

        if (invoice.VoucherType?.Category is not (VoucherCategory.Sales or VoucherCategory.PosInvoice)
            || invoice.Status != VoucherStatus.Posted)
            throw new ConflictException($"{invoice.VoucherNumber} is not a posted sales invoice - goods can only come back against one.");
        return invoice;
    }

    /// <summary>
    /// Breaks a loaded invoice into goods, taxes (ledgers under Duties &amp; Taxes) and the other
    /// lines, leaving out the party's own lines (or, on a bill without a party, the biggest debit);
    /// each goods line carries what has already come back of it.
    /// </summary>
    public static async Task<BillAnalysis> AnalyseAsync(IApplicationDbContext db, Guid companyId, Voucher invoice, CancellationToken ct)
    {
        var tree = await GroupTree.LoadAsync(db, companyId, ct);

        var settlingLedgerId = invoice.PartyLedgerId
            ?? invoice.Lines.Where(l => l.Side == BalanceType.Debit).OrderByDescending(l => l.Amount).Select(l => (Guid?)l.LedgerId).FirstOrDefault();
        var ledgerIds = invoice.Lines.Select(l => l.LedgerId).Append(settlingLedgerId ?? Guid.Empty).Distinct().ToList();
        var ledgers = await db.Ledgers.AsNoTracking().IgnoreQueryFilters()
            .Where(l => l.CompanyId == companyId && ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name, l.AccountGroupId, l.IsBillWiseTrackingEnabled })
            .ToDictionaryAsync(l => l.Id, ct);

        var others = invoice.Lines.Where(l => l.LedgerId != settlingLedgerId).ToList();
        var taxes = others.Where(l => ledgers.TryGetValue(l.LedgerId, out var x) && tree.IsUnder(x.AccountGroupId, TaxGroups)).ToList();
        var adjustments = others.Except(taxes).ToList();

        var party = invoice.PartyLedgerId is { } pid && ledgers.TryGetValue(pid, out var p) ? p : null;
        var partyLineIds = invoice.Lines.Where(l => l.LedgerId == invoice.PartyLedgerId).Select(l => l.Id).ToList();
        var partyBill = partyLineIds.Count == 0
            ? null
            : await db.BillAllocations.AsNoTracking()
                .Where(a => partyLineIds.Contains(a.VoucherLineId))
                .Select(a => a.BillReference).FirstOrDefaultAsync(ct);

        // What already came back, per stock item, is laid over the bill's lines of that item in
        // their order.
        var returnIds = await ReturnVoucherIdsAsync(db, companyId, [invoice.Id], ct);
        var ids = returnIds.Select(r => r.VoucherId).ToList();
        var returnedQty = await db.VoucherItemLines.AsNoTracking()
            .Where(i => ids.Contains(i.VoucherId))
            .GroupBy(i => i.StockItemId)
            .Select(g => new { g.Key, Qty = g.Sum(i => i.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);
        var items = new List<ItemShare>();
        foreach (var line in invoice.ItemLines)
        {
            var left = returnedQty.GetValueOrDefault(line.StockItemId);
            var taken = Math.Min(left, line.Quantity);
            returnedQty[line.StockItemId] = left - taken;
            items.Add(new ItemShare { Line = line, Returned = taken });
        }

        var returned = await ReturnedValuesAsync(db, companyId, [invoice.Id], ct);
        return new BillAnalysis
        {
            Invoice = invoice,
            PartyName = invoice.BuyerName ?? party?.Name ?? "Cash",
            PartyIsCustomerAccount = party is not null && !tree.IsUnder(party.AccountGroupId, CashOrBankGroups),
            PartyIsBillWise = party?.IsBillWiseTrackingEnabled ?? false,
            PartyBillReference = partyBill,
            ReturnedAmount = returned.GetValueOrDefault(invoice.Id),
            Items = items,
            Adjustments = adjustments,
            Taxes = taxes,
        };
    }

    /// <summary>Whether the ledger is one of the company's cash or bank ledgers.</summary>
    public static async Task<bool> IsCashOrBankAsync(IApplicationDbContext db, Guid companyId, Guid ledgerId, CancellationToken ct)
    {
        var groupId = await db.Ledgers.AsNoTracking()
            .Where(l => l.Id == ledgerId && l.CompanyId == companyId)
            .Select(l => (Guid?)l.AccountGroupId).FirstOrDefaultAsync(ct);
        if (groupId is null) return false;
        var tree = await GroupTree.LoadAsync(db, companyId, ct);
        return tree.IsUnder(groupId.Value, CashOrBankGroups);
    }

    /// <summary>
    /// Value already returned per invoice: the settlement lines of its sales returns that are not
    /// cancelled. Invoices with no returns are absent.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> ReturnedValuesAsync(IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<Guid> invoiceIds, CancellationToken ct)
    {
        var refs = await ReturnVoucherIdsAsync(db, companyId, invoiceIds, ct);
        if (refs.Count == 0) return new Dictionary<Guid, decimal>();
        var ids = refs.Select(r => r.VoucherId).ToList();
        var lines = await db.VoucherLines.AsNoTracking()
            .Where(l => ids.Contains(l.VoucherId))
            .Select(l => new { l.VoucherId, l.LedgerId, l.Amount })
            .ToListAsync(ct);
        return refs
            .GroupBy(r => r.SourceId)
            .ToDictionary(g => g.Key, g => g.Sum(r => lines.Where(l => l.VoucherId == r.VoucherId && l.LedgerId == r.LedgerId).Sum(l => l.Amount)));
    }

    private static async Task<List<(Guid SourceId, Guid VoucherId, Guid LedgerId)>> ReturnVoucherIdsAsync(
        IApplicationDbContext db, Guid companyId, IReadOnlyCollection<Guid> invoiceIds, CancellationToken ct)
    {
        var rows = await (from r in db.CreditNoteReferences.AsNoTracking()
                          join v in db.Vouchers.AsNoTracking() on r.VoucherId equals v.Id
                          where r.CompanyId == companyId && r.Kind == CreditReferenceKind.SalesReturn
                                && r.SourceInvoiceVoucherId != null && invoiceIds.Contains(r.SourceInvoiceVoucherId.Value)
                                && v.Status != VoucherStatus.Cancelled
                          select new { SourceId = r.SourceInvoiceVoucherId!.Value, r.VoucherId, r.LedgerId })
                         .ToListAsync(ct);
        return rows.Select(r => (r.SourceId, r.VoucherId, r.LedgerId)).ToList();
    }
}
