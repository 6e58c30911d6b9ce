using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Designer;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Vouchers.Queries;
using BranoRel.Domain.Enums;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// One row per posted voucher of the register's category in the period, oldest first: the
/// party as the industry listing shows it, the bill's parts (taxable value, discount, GST heads,
/// other charges, round-off) for trade vouchers, what is paid and still due on sales and
/// purchases, and FIFO cost and profit on sales when asked.
/// </summary>
public partial class GetVoucherRegisterQueryHandler : IRequestHandler<GetVoucherRegisterQuery, VoucherRegisterDto>
{
    /// <summary>Categories whose vouchers are bills, so their ledger lines split into bill parts.</summary>
    private static readonly VoucherCategory[] BillCategories =
    [
        VoucherCategory.Sales, VoucherCategory.PosInvoice, VoucherCategory.Purchase,
        VoucherCategory.DebitNote, VoucherCategory.CreditNote,
    ];

    /// <summary>Categories whose register shows Paid / Balance.</summary>
    private static readonly VoucherCategory[] PaymentCategories =
        [VoucherCategory.Sales, VoucherCategory.PosInvoice, VoucherCategory.Purchase];

    /// <summary>Categories that carry the profitability columns.</summary>
    private static readonly VoucherCategory[] ProfitCategories =
        [VoucherCategory.Sales, VoucherCategory.PosInvoice];

    private readonly IApplicationDbContext _db;

    public GetVoucherRegisterQueryHandler(IApplicationDbContext db) => _db = db;

    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    public async Task<VoucherRegisterDto> Handle(GetVoucherRegisterQuery request, CancellationToken ct)
    {
        if (request.FromDate > request.ToDate) throw new ValidationException("The From date is after the To date.");

        var category = request.Category;
        var vouchers = await _db.Vouchers.AsNoTracking().AsSplitQuery()
            .Include(v => v.VoucherType).Include(v => v.Lines).Include(v => v.ItemLines)
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == VoucherStatus.Posted
                        && v.VoucherDate >= request.FromDate && v.VoucherDate <= request.ToDate
                        && v.VoucherType != null && v.VoucherType.Category == category)
            .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber)
            .ToListAsync(ct);
        if (vouchers.Count == 0)
            return new VoucherRegisterDto(request.FromDate, request.ToDate, [], 0m);

        var masters = await RegisterMasters.LoadAsync(_db, request.CompanyId, ct);
        // Deleted ledgers are included: posted vouchers still name them.
        var ledgers = await _db.Ledgers.AsNoTracking().IgnoreQueryFilters()
            .Where(l => l.CompanyId == request.CompanyId)
            .Select(l => new { l.Id, l.Name, l.Gstin, l.State, l.AssignedExecutiveId, l.AssignedExecutive, l.RouteId })
            .ToDictionaryAsync(l => l.Id, ct);
        var salesmen = await _db.Salesmen.AsNoTracking().Where(s => s.CompanyId == request.CompanyId)
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        var routes = await _db.SalesRoutes.AsNoTracking().Where(r => r.CompanyId == request.CompanyId)
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);
        string LedgerName(Guid id) => ledgers.TryGetValue(id, out var l) ? l.Name : string.Empty;

        var isBill = BillCategories.Contains(category);
        // The side the bill itself is booked on: debit for sales, credit for purchases.
        var billSide = VoucherParticulars.PartySide(category) ?? BalanceType.Debit;

        // The voucher's bill party: its own party ledger when that is a debtor/creditor,
        // otherwise its largest debtor/creditor line; none for a cash bill.
        var partyOf = vouchers.ToDictionary(v => v.Id, v =>
            v.PartyLedgerId is { } p && masters.IsBillParty(p)
                ? p
                : v.Lines.Where(l => masters.IsBillParty(l.LedgerId))
                    .OrderByDescending(l => l.Amount).Select(l => (Guid?)l.LedgerId).FirstOrDefault());

        // What is still due on each bill today (or at the period end when that is later), with
        // unreferenced money settling the oldest bills first. A party kept without bill-wise
        // detail has only a net balance, so its bills show no Paid / Balance.
        Dictionary<(Guid, string, DateOnly?), decimal>? pending = null;
        HashSet<Guid> netOnly = [];
        if (PaymentCategories.Contains(category))
        {
            var partyIds = partyOf.Values.Where(p => p.HasValue).Select(p => p!.Value).Distinct().ToList();
            var today = DateOnly.FromDateTime(DateTime.Today);
            var bills = partyIds.Count == 0
                ? []
                : await BillOutstandingCalculator.ComputeAsync(_db, request.CompanyId,
                    request.ToDate > today ? request.ToDate : today, partyIds, partyIds, ct);
            netOnly = bills.Where(b => b.IsFallbackBalance).Select(b => b.LedgerId).ToHashSet();
            pending = bills.Where(b => !b.IsFallbackBalance && b.InvoiceNumber != null)
                .GroupBy(b => (b.LedgerId, b.InvoiceNumber!, b.BillDate))
                .ToDictionary(g => g.Key, g => g.Sum(b => b.PendingAmount));
        }

        // FIFO cost of the items each sale in the period gave out.
        Dictionary<Guid, (decimal Sales, decimal Cogs)>? profit = null;
        if (request.IncludeProfitability && ProfitCategories.Contains(category))
        {
            var fifo = await StockCostingCalculator.ComputeAsync(_db, request.CompanyId, request.ToDate, ct);
            profit = fifo.Values.SelectMany(r => r.CogsEvents)
                .Where(e => e.VoucherDate >= request.FromDate && e.VoucherDate <= request.ToDate)
                .GroupBy(e => e.VoucherId)
                .ToDictionary(g => g.Key, g => (g.Sum(e => e.SalesValue), g.Sum(e => e.Cogs)));
        }

        var rows = new List<VoucherRegisterLineDto>(vouchers.Count);
        foreach (var v in vouchers)
        {
            var lines = v.Lines.Select(l => (l.LedgerId, Name: LedgerName(l.LedgerId), l.Side, l.Amount)).ToList();
            string? Main(BalanceType side) => lines.Where(l => l.Side == side)
                .OrderByDescending(l => l.Amount).Select(l => l.Name).FirstOrDefault();

            var party = partyOf[v.Id];
            var master = party is { } pid && ledgers.TryGetValue(pid, out var pm) ? pm : null;
            // A name typed on a bill wins over the ledger master, as on the printed invoice.
            var partyName = isBill && !string.IsNullOrWhiteSpace(v.BuyerName)
                ? v.BuyerName.Trim()
                : VoucherParticulars.PartyName(category,
                    v.PartyLedgerId is { } pl ? LedgerName(pl) : null,
                    Main(BalanceType.Debit), Main(BalanceType.Credit), v.BuyerName);

            var debitTotal = lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
            var amount = VoucherParticulars.InvoiceValue(category, lines.Select(l => (l.Side, l.Amount, l.Name)), debitTotal);

            decimal? cogs = null, grossProfit = null, gpPercent = null;
            if (profit is not null && profit.TryGetValue(v.Id, out var gp))
            {
                cogs = R(gp.Cogs);
                grossProfit = R(gp.Sales - gp.Cogs);
                gpPercent = gp.Sales == 0m ? 0m : R((gp.Sales - gp.Cogs) / gp.Sales * 100m);
            }

            decimal? quantity = null, taxable = null, discount = null, other = null,
                cgst = null, sgst = null, igst = null, cess = null, tax = null, round = null;
            if (isBill)
            {
                var split = masters.Split(lines.Select(l => (l.LedgerId, l.Name, l.Side, l.Amount)), billSide);
                var items = v.ItemLines.ToList();
                // Duty lines count off the bill side; a reversal on the bill side lowers them.
                decimal Duty(Func<string, bool> isHead) => R(lines.Where(l => isHead(l.Name))
                    .Sum(l => l.Side != billSide ? l.Amount : -l.Amount));

                quantity = items.Count > 0 ? items.Sum(i => i.Quantity) : null;
                // The items decide the taxable value; a bill without items takes its trade ledgers.
                taxable = R(items.Count > 0 ? items.Sum(i => i.Amount) : split.Trade);
                discount = R(items.Sum(i => LineDiscount.Of(i.Quantity, i.Rate, i.Amount).Discount) + split.Discount);
                other = R(split.Other);
                cgst = Duty(n => GstLedgerNames.Classify(n) == GstLedgerNames.Head.Central);
                sgst = Duty(n => GstLedgerNames.Classify(n) == GstLedgerNames.Head.State);
                igst = Duty(n => GstLedgerNames.Classify(n) == GstLedgerNames.Head.Integrated);
                cess = Duty(n => n.Contains("cess", StringComparison.OrdinalIgnoreCase));
                tax = R(split.Tax);
                round = R(split.Round);
            }

            decimal? paid = null, balance = null;
            if (pending is not null)
            {
                if (party is null)
                {
                    // A cash bill is settled on the spot.
                    paid = amount;
                    balance = 0m;
                }
                else if (!netOnly.Contains(party.Value))
                {
                    balance = R(pending.GetValueOrDefault((party.Value, v.VoucherNumber, v.VoucherDate)));
                    paid = Math.Max(0m, R(amount - balance.Value));
                }
            }

            rows.Add(new VoucherRegisterLineDto(
                v.Id, v.VoucherDate, v.VoucherNumber, partyName!, v.Narration, amount,
                cogs, grossProfit, gpPercent,
                VoucherTypeName: v.VoucherType.Name,
                PartyGstin: !string.IsNullOrWhiteSpace(v.BuyerGstin) ? v.BuyerGstin : master?.Gstin,
                PartyState: !string.IsNullOrWhiteSpace(v.BuyerState) ? v.BuyerState : master?.State,
                ReferenceNumber: v.ReferenceNumber,
                Quantity: quantity,
                TaxableValue: taxable,
                Discount: discount,
                OtherCharges: other,
                Cgst: cgst,
                Sgst: sgst,
                Igst: igst,
                Cess: cess,
                TaxAmount: tax,
                RoundOff: round,
                PaidAmount: paid,
                BalanceAmount: balance,
                // The salesman master's name wins over the name typed on the party ledger.
                SalesmanName: master?.AssignedExecutiveId is { } e && salesmen.TryGetValue(e, out var sm) ? sm
                    : string.IsNullOrWhiteSpace(master?.AssignedExecutive) ? null : master.AssignedExecutive.Trim(),
                RouteName: master?.RouteId is { } r && routes.TryGetValue(r, out var rn) ? rn : null,
                CashierName: string.IsNullOrWhiteSpace(v.CashierName) ? null : v.CashierName,
                VehicleNumber: v.VehicleNumber ?? v.DeliveryVehicleNumber));
        }

        return new VoucherRegisterDto(request.FromDate, request.ToDate, rows, rows.Sum(r => r.Amount));
    }
}
