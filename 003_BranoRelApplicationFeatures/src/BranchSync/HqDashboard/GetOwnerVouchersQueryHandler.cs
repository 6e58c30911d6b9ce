using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Owner's Vouchers page drill-down: the branch's Sales / Purchase vouchers for a period with the
/// owner financial figures per voucher. Sums the branch's synced ledger lines and classes them via
/// the branch's ledger map; only branches the user may see are returned. Party = the voucher's party
/// ledger, else the first party / cash line.
/// </summary>
public sealed class GetOwnerVouchersQueryHandler : IRequestHandler<GetOwnerVouchersQuery, OwnerVouchersDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _user;

    public GetOwnerVouchersQueryHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    { _db = db; _user = user; }

    public async Task<OwnerVouchersDto> Handle(GetOwnerVouchersQuery request, CancellationToken ct)
    {
        // The upper bound is exclusive, so the day after ToDate.
        var fromDate = request.FromDate;
        var toDate = request.ToDate.AddDays(1);
        // Purchase measures drill into purchases and their debit notes; every other measure into
        // sales bills and their credit notes.
        var purchase = request.Measure?.StartsWith("Purchase", StringComparison.OrdinalIgnoreCase) == true;
        var cats = purchase
            ? new[] { VoucherCategory.Purchase, VoucherCategory.DebitNote }
            : new[] { VoucherCategory.Sales, VoucherCategory.PosInvoice, VoucherCategory.CreditNote };
        var bid = request.BranchId;

        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && !b.IsDeleted && b.IsActive
                        && b.ActivationStatus != BranchActivationStatus.Decommissioned)
            .Select(b => new { b.Id, Name = b.BranchName, b.IsHeadquarters, b.IsActive }).ToListAsync(ct);
        var hqId = branches.FirstOrDefault(b => b.IsHeadquarters)?.Id;
        // Null means the user may see every branch.
        var allowed = _user is null ? null : await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct);

        var vouchers = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                        && v.VoucherDate >= fromDate && v.VoucherDate < toDate && cats.Contains(v.VoucherType.Category)
                        && (bid == null || (v.BranchId ?? hqId) == bid))
            .Select(v => new { v.Id, v.VoucherDate, v.VoucherNumber, TypeName = v.VoucherType.Name, v.VoucherType.Category, v.BranchId, v.PartyLedgerId })
            .ToListAsync(ct);
        // Branch visibility is applied in memory after the load. This keeps the request's BranchId
        // from widening what the user may see.
        vouchers = vouchers.Where(v => (v.BranchId ?? hqId) is Guid g && (allowed is null || allowed.Contains(g))).ToList();

        var ids = vouchers.Select(v => v.Id).ToList();

        // Classify the company's accounts once from its account groups and ledgers.
        var b2 = bid;
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId).ToListAsync(ct);
        var ledgers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .Select(l => new { l.Id, l.AccountGroupId, l.Name }).ToListAsync(ct);
        var cls = OwnerLedgerClassifier.Classify(groups,
            ledgers.Select(l => (l.Id, l.AccountGroupId, l.Name)).ToList());
        var names = ledgers.ToDictionary(l => l.Id, l => l.Name);

        var lines = await _db.VoucherLines.AsNoTracking()
            .Where(l => ids.Contains(l.VoucherId))
            .Select(l => new { l.VoucherId, l.LedgerId, l.Side, l.Amount }).ToListAsync(ct);
        var items = await _db.VoucherItemLines.AsNoTracking()
            .Where(i => ids.Contains(i.VoucherId))
            .Select(i => new { i.VoucherId, i.StockItemId, i.Quantity }).ToListAsync(ct);

        var mainClass = purchase ? OwnerLedgerClass.Purchase : OwnerLedgerClass.Sales;
        VoucherCategory minus = purchase ? VoucherCategory.DebitNote : VoucherCategory.CreditNote;

        // COGS = Σ (Sale lines) Qty × unit cost at the bill date, else the item's purchase / opening rate.
        var costAt = new Dictionary<(Guid Voucher, Guid StockItem), decimal>();
        var fallback = new Dictionary<Guid, decimal>();
        if (!purchase)
        {
            var seeds = await HqCostSeeds.LoadAsync(_db, request.CompanyId, false, ct);
            costAt = await HqCostSeeds.CostAtAsync(_db, request.CompanyId, seeds,
                items.Select(i => i.VoucherId).Distinct().ToList(), ct);
            fallback = seeds.ToDictionary(s => s.Id,
                s => s.PurchaseRate > 0 ? s.PurchaseRate : s.OpeningStockRate);
        }

        var linesBy = lines.ToLookup(l => l.VoucherId);
        var itemsBy = items.ToLookup(i => i.VoucherId);

        var partyClasses = new[] { OwnerLedgerClass.Receivable, OwnerLedgerClass.Payable, OwnerLedgerClass.Cash };

        var rows = vouchers.Select(v =>
        {
            var ls = linesBy[v.Id].ToList();
            // Lines whose ledger is missing from the map fall into the enum's default class rather
            // than being dropped.
            decimal Sum(OwnerLedgerClass c) => ls.Where(l => cls.GetValueOrDefault(l.LedgerId) == c)
                .Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount);
            // Debit-positive sums are flipped for sales because sales and output tax sit on the
            // credit side. A 1,000 credit to sales therefore gives ex = 1,000, while a purchase
            // debit of 1,000 gives the same figure without any flip.
            decimal ex = purchase ? Sum(mainClass) : -Sum(mainClass);
            decimal tax = purchase ? Sum(OwnerLedgerClass.Tax) : -Sum(OwnerLedgerClass.Tax);
            // Returns are the only category whose COGS is negated. Ex-tax and tax need no sign
            // here because a return already posts on the opposite side, so the ledger sums come
            // out negative by themselves.
            decimal sign = v.Category == minus ? -1m : 1m;
            // Cost per sold item prefers the bill-date cost when it is positive, otherwise the
            // item's purchase rate, else its opening rate; purchases leave both maps empty, so
            // their COGS is always zero. Example: 3 units at a bill-date cost of 12.50 give 37.50;
            // on a return voucher that becomes -37.50.
            decimal cogs = itemsBy[v.Id].Sum(i => i.Quantity
                * (costAt.TryGetValue((v.Id, i.StockItemId), out var c) && c > 0 ? c : fallback.GetValueOrDefault(i.StockItemId))) * sign;
            // The voucher's own party ledger is used only when it belongs to this branch's ledger
            // list. Otherwise the first Party or Cash line supplies the name, or null if there is
            // none.
            var partyName = (v.PartyLedgerId is Guid pid && names.TryGetValue(pid, out var n)) ? n
                : ls.Where(l => partyClasses.Contains(cls.GetValueOrDefault(l.LedgerId)))
                    .Select(l => names.GetValueOrDefault(l.LedgerId)).FirstOrDefault();
            return new OwnerVoucherRowDto(v.Id, v.VoucherDate, v.VoucherNumber, v.TypeName, v.Category.ToString(),
                partyName, Round2(ex), Round2(tax), Round2(ex + tax), Round2(cogs), purchase ? 0 : Round2(ex - cogs));
        }).OrderBy(r => r.VoucherDate).ThenBy(r => r.VoucherNumber).ToList();

        var brName = branches.FirstOrDefault(x => x.Id == b2)?.Name ?? string.Empty;
        // At most Top rows are returned; TotalRows and Truncated tell how many there were.
        var shown = rows.Take(Math.Max(request.Top, 0)).ToList();
        // Totals add up the already-rounded row figures, so they always match the sum of the
        // displayed rows.
        return new OwnerVouchersDto(request.Measure ?? string.Empty, bid, brName, request.FromDate, request.ToDate,
            shown, shown.Sum(r => r.ExTax), shown.Sum(r => r.Tax), shown.Sum(r => r.InclTax), shown.Sum(r => r.Cogs), shown.Sum(r => r.GrossProfit),
            rows.Count, shown.Count < rows.Count);
    }

    /// <summary>
    /// A midpoint such as 2.345 rounds away from zero to 2.35, not to the even 2.34.
    /// </summary>
    internal static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
