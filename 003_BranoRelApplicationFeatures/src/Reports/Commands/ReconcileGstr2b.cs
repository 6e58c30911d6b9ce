using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Commands;

/// <summary>
/// Reconciles the portal's <strong>GSTR-2B profile</strong> (uploaded as plain rows) against what
/// the user's Purchase vouchers record for the same period, by <c>(supplier GSTIN, invoice number)</c>:
/// a line present on both sides tied on tax is "matched"; tax differing beyond a small rounding
/// band is a "mismatch" (the classic ITC-vs-books gap); on the portal but not the books is
/// "missing in books" (book it before claiming the ITC); in the books but not the portal is
/// "missing in portal" (the supplier hasn't filed it, or the invoice number differs).
///
/// 2B is the portal's view, and the book side is the purchase vouchers, gathered for the
/// (optional) GSTIN scope.
/// </summary>
public record ReconcileGstr2bCommand(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<Gstr2bEntryDto> PortalEntries,
    string? Gstin = null) : IRequest<Gstr2bReconciliationResultDto>, ICompanyScopedRequest;

public class ReconcileGstr2bCommandValidator : AbstractValidator<ReconcileGstr2bCommand>
{
    public ReconcileGstr2bCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.PortalEntries).NotNull();
    }
}

public class ReconcileGstr2bCommandHandler : IRequestHandler<ReconcileGstr2bCommand, Gstr2bReconciliationResultDto>
{
    public ReconcileGstr2bCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<Gstr2bReconciliationResultDto> Handle(
        ReconcileGstr2bCommand request, CancellationToken cancellationToken)
    {
        // ── The books side: every active Purchase voucher in range that carries item lines —
        //    its taxable value (sum of the item line amounts) and its tax (each item line's
        //    amount at its stock item's GST rate), later grouped per
        //    (supplier GSTIN, invoice number).
        var scope = await GstinScope.ResolveAsync(_db, request.CompanyId, request.Gstin, cancellationToken);
        var booksVouchers = await scope.Apply(_db.Vouchers)
                .AsNoTracking()
                .Include(v => v.VoucherType)
                .Include(v => v.Lines).ThenInclude(l => l.Ledger)
                .Include(v => v.ItemLines).ThenInclude(l => l.StockItem)
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == Domain.Enums.VoucherStatus.Posted
                        && v.VoucherDate >= request.FromDate
                        && v.VoucherDate <= request.ToDate
                        && v.ItemLines.Count > 0
                        && v.VoucherType != null
                        && v.VoucherType.Category == Domain.Enums.VoucherCategory.Purchase)
            .ToListAsync(cancellationToken);

        var book = booksVouchers
            .Select(v =>
            {
                // The supplier is taken as the largest-amount ledger line; ties fall to whichever
                // line comes first, so a voucher whose party line isn't the largest gets another
                // ledger's GSTIN and name.
                var supplier = v.Lines.OrderByDescending(l => l.Amount).FirstOrDefault();
                return new
                {
                    v.Id,
                    Gstin = supplier?.Ledger?.Gstin?.Trim().ToUpperInvariant() ?? "",
                    SupplierName = supplier?.Ledger?.Name ?? "",
                    InvoiceNumber = (string.IsNullOrWhiteSpace(v.ReferenceNumber)
                        ? v.VoucherNumber : v.ReferenceNumber).Trim().ToUpperInvariant(),
                    v.VoucherNumber,
                    v.VoucherDate,
                    TaxableValue = v.ItemLines.Sum(il => il.Amount),
                    Tax = v.ItemLines.Sum(il => il.Amount * (il.StockItem?.GstRatePercent ?? 0m) / 100m),
                };
            })
            .ToList();

        // Several vouchers with the same key merge into one book line: amounts are summed, voucher
        // numbers joined, and the first voucher supplies the id, name and date.
        var booksByKey = book
            .GroupBy(b => (b.Gstin, b.InvoiceNumber))
            .ToDictionary(g => g.Key, g => new
            {
                g.First().Id,
                g.First().Gstin,
                g.First().SupplierName,
                g.First().InvoiceNumber,
                VoucherNumber = string.Join(", ", g.Select(b => b.VoucherNumber)),
                g.First().VoucherDate,
                TaxableValue = g.Sum(b => b.TaxableValue),
                Tax = g.Sum(b => b.Tax),
            });

        // Duplicate portal rows for one key keep only the first row, so later duplicates drop out
        // of the per-invoice comparison but still count in TotalPortalTax.
        var portalByKey = request.PortalEntries
            .GroupBy(e => (Gstin: e.SupplierGstin.Trim().ToUpperInvariant(),
                           Invoice: e.SupplierInvoiceNumber.Trim().ToUpperInvariant()))
            .ToDictionary(g => g.Key, g => g.First());

        // ── Reconcile ─────────────────────────────────────────────
        var matched = new List<Gstr2bMatchedLineDto>();
        var mismatches = new List<Gstr2bMatchedLineDto>();
        var missingInBooks = new List<Gstr2bMissingInBooksLineDto>();
        var missingInPortal = new List<Gstr2bMissingInPortalLineDto>();

        foreach (var (key, entry) in portalByKey)
        {
            var portalTax = entry.IgstAmount + entry.CgstAmount + entry.SgstAmount;
            if (booksByKey.TryGetValue(key, out var b))
            {
                var line = new Gstr2bMatchedLineDto(
                    b.Id, entry.SupplierGstin, entry.SupplierInvoiceNumber, b.VoucherNumber,
                    b.TaxableValue, entry.TaxableValue, b.Tax, portalTax, b.Tax - portalTax);
                (Math.Abs(line.Difference) <= ToleranceRupees ? matched : mismatches).Add(line);
            }
            else
            {
                missingInBooks.Add(new Gstr2bMissingInBooksLineDto(
                    entry.SupplierGstin, entry.SupplierName, entry.SupplierInvoiceNumber,
                    entry.InvoiceDate, entry.TaxableValue, portalTax));
            }
        }

        // This loop only picks up book keys the portal never had; keys found on both sides were
        // already placed by the first loop.
        foreach (var (key, b) in booksByKey)
        {
            if (portalByKey.ContainsKey(key)) continue;
            missingInPortal.Add(new Gstr2bMissingInPortalLineDto(
                b.Id, b.Gstin, b.SupplierName, b.VoucherNumber, b.VoucherDate, b.TaxableValue, b.Tax));
        }

        return new Gstr2bReconciliationResultDto(
            matched.OrderBy(m => m.SupplierGstin).ToList(),
            mismatches.OrderBy(m => m.SupplierGstin).ToList(),
            missingInBooks.OrderBy(m => m.SupplierGstin).ToList(),
            missingInPortal.OrderBy(m => m.SupplierGstin).ToList(),
            TotalBooksItc: book.Sum(b => b.Tax),
            TotalPortalItc: request.PortalEntries.Sum(e => e.IgstAmount + e.CgstAmount + e.SgstAmount));
    }

    // One-rupee band absorbs the portal's per-invoice decimal rounding.
    private const decimal ToleranceRupees = 1.00m;

    private readonly IApplicationDbContext _db;
}
