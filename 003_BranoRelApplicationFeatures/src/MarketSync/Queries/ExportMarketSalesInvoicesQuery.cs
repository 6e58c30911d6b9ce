/*
 * Exports a company's non-draft sales and sales-order vouchers as invoice DTOs, newest first and
 * capped by Limit. The handler first builds a filtered query with an optional inclusive date range
 * and loads each voucher with its ledger lines and item lines. For each voucher, buyer details
 * come from the voucher's own fields, falling back to the ledger on the first debit line. Item GST
 * is then computed from each stock item's rate, and the totals are reconciled against the debit
 * line amount to get the round-off.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.MarketSync.Queries;

/// <summary>
/// Limit defaults to 100; null, zero or a negative value removes the cap.
/// </summary>
public record ExportMarketSalesInvoicesQuery(Guid CompanyId, DateOnly? FromDate = null, DateOnly? ToDate = null, int? Limit = 100) : IRequest<List<MarketSalesInvoiceDto>>, ICompanyScopedRequest;

public class ExportMarketSalesInvoicesQueryHandler : IRequestHandler<ExportMarketSalesInvoicesQuery, List<MarketSalesInvoiceDto>>
{
    private readonly IApplicationDbContext _db;

    public ExportMarketSalesInvoicesQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<List<MarketSalesInvoiceDto>> Handle(ExportMarketSalesInvoicesQuery request, CancellationToken cancellationToken)
    {
        // Ledgers and stock item units are loaded eagerly because the mapping below reads buyer
        // fallbacks and unit symbols from them.
        var query = _db.Vouchers
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.Lines)
                .ThenInclude(l => l.Ledger)
            .Include(v => v.ItemLines)
                .ThenInclude(il => il.StockItem)
                    .ThenInclude(si => si!.Unit)
            .Where(v =>
                v.CompanyId == request.CompanyId &&
                v.VoucherType != null &&
                (v.VoucherType.Category == Domain.Enums.VoucherCategory.Sales || v.VoucherType.Category == Domain.Enums.VoucherCategory.SalesOrder) &&
                v.Status != VoucherStatus.Draft);

        // Both date bounds are inclusive and can be used independently.
        if (request.FromDate.HasValue)
        {
            query = query.Where(v => v.VoucherDate >= request.FromDate.Value);
        }

        if (request.ToDate.HasValue)
        {
            query = query.Where(v => v.VoucherDate <= request.ToDate.Value);
        }

        // Ordering comes before Take so the cap keeps the newest vouchers. Creation time breaks
        // ties between vouchers on the same date.
        query = query
            .OrderByDescending(v => v.VoucherDate)
            .ThenByDescending(v => v.CreatedAtUtc);

        if (request.Limit.HasValue && request.Limit.Value > 0)
        {
            query = query.Take(request.Limit.Value);
        }

        var vouchers = await query.ToListAsync(cancellationToken);

        if (vouchers.Count == 0)
        {
            return new List<MarketSalesInvoiceDto>();
        }

        var result = new List<MarketSalesInvoiceDto>();
        foreach (var v in vouchers)
        {
            // The first debit line is treated as the buyer's ledger. Without one, the name becomes
            // "Cash Customer" and the ledger id Guid.Empty.
            var ledgerLine = v.Lines.FirstOrDefault(l => l.Side == Domain.Enums.BalanceType.Debit);
            var ledger = ledgerLine?.Ledger;

            // A voucher value is used unless it is null or whitespace; otherwise the ledger's
            // value is used.
            var buyerName = string.IsNullOrWhiteSpace(v.BuyerName) ? (ledger?.Name ?? "Cash Customer") : v.BuyerName;
            var buyerGstin = string.IsNullOrWhiteSpace(v.BuyerGstin) ? ledger?.Gstin : v.BuyerGstin;
            var buyerPhone = string.IsNullOrWhiteSpace(v.BuyerPhoneNumber) ? ledger?.PhoneNumber : v.BuyerPhoneNumber;
            var buyerAddress = string.IsNullOrWhiteSpace(v.BuyerAddress) ? ledger?.Address : v.BuyerAddress;

            var itemDtos = new List<MarketSalesInvoiceItemDto>();
            decimal subTotal = 0m;
            decimal gstTotal = 0m;

            foreach (var item in v.ItemLines)
            {
                // When the stored amount is zero or negative, quantity times rate is used instead.
                // For example, 4 × 250 = 1000; at 18% GST that adds 180, for a line total of 1180.
                var amount = item.Amount > 0 ? item.Amount : (item.Quantity * item.Rate);
                var gstPct = item.StockItem?.GstRatePercent ?? 0m;
                var gstAmt = amount * gstPct / 100m;

                subTotal += amount;
                gstTotal += gstAmt;

                itemDtos.Add(new MarketSalesInvoiceItemDto(
                    item.Id,
                    item.StockItemId,
                    item.StockItem?.Name ?? "Item",
                    item.StockItem?.PartNumber ?? item.StockItemId.ToString().Substring(0, 8).ToUpperInvariant(),
                    item.StockItem?.HsnCode,
                    item.Quantity,
                    item.StockItem?.Unit?.Symbol ?? "Units",
                    item.Rate,
                    0m,
                    0m,
                    gstPct,
                    gstAmt,
                    amount + gstAmt
                ));
            }

            // The grand total is the debit line amount when one exists; otherwise it is subtotal
            // plus GST and the round-off is zero. For example, 1000 + 180 against a debit of
            // 1180.40 gives a round-off of 0.40.
            var grandTotal = ledgerLine?.Amount ?? (subTotal + gstTotal);
            var roundOff = grandTotal - (subTotal + gstTotal);

            // Only Posted vouchers are reported as "PaidOrBooked"; every other non-draft status
            // reads "Pending".
            result.Add(new MarketSalesInvoiceDto(
                v.Id,
                v.VoucherNumber,
                v.VoucherDate,
                ledger?.Id ?? Guid.Empty,
                buyerName,
                buyerGstin,
                buyerPhone,
                buyerAddress,
                subTotal,
                gstTotal,
                roundOff,
                grandTotal,
                v.Status.ToString(),
                v.ReferenceNumber,
                v.Irn,
                null,
                v.Status == VoucherStatus.Posted ? "PaidOrBooked" : "Pending",
                itemDtos
            ));
        }

        return result;
    }
}
