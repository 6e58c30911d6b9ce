using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Request for one company's TDS/TCS report; both dates are inclusive bounds on the voucher date.
/// </summary>
public record GetTdsTcsReportQuery(Guid CompanyId, DateOnly FromDate, DateOnly ToDate)
    : IRequest<TdsTcsReportDto>, ICompanyScopedRequest;

public class GetTdsTcsReportQueryHandler : IRequestHandler<GetTdsTcsReportQuery, TdsTcsReportDto>
{
    // Any ledger under one of these groups is a party account,
    // not a TDS/TCS ledger.
    private static readonly string[] PartyGroupNames =
        ["sundry debtors", "sundry creditors"];

    private readonly IApplicationDbContext _db;
    public GetTdsTcsReportQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<TdsTcsReportDto> Handle(GetTdsTcsReportQuery request, CancellationToken cancellationToken)
    {
        // A missing company is not an error: the report is still built, with PAN and TAN left
        // null.
        var company = await _db.Companies
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);

        // Only posted vouchers count. Lines are loaded with ledger and group because
        // classification and the contra lookup both read them in memory.
        var vouchers = await _db.Vouchers
            .AsNoTracking()
            .Include(v => v.Lines).ThenInclude(l => l.Ledger).ThenInclude(l => l.AccountGroup)
            .Where(v => v.CompanyId == request.CompanyId
                     && v.Status == VoucherStatus.Posted
                     && v.VoucherDate >= request.FromDate
                     && v.VoucherDate <= request.ToDate)
            .ToListAsync(cancellationToken);

        var transactions = new List<TdsTcsTransactionDto>();

        foreach (var voucher in vouchers)
        {
            foreach (var line in voucher.Lines)
            {
                var ledger = line.Ledger;
                if (ledger is null) continue;

                // Every TDS/TCS line in a voucher becomes its own transaction, so a voucher
                // carrying both a TDS and a TCS line is reported twice.
                var kind = ClassifyLedger(ledger.Name, ledger.AccountGroup?.Name);
                if (kind is null) continue;

                // Section and rate come from the statutory config on the
                // party's own ledger master, taken here from the voucher's
                // contra ledger. Taking the single largest counterpart line keeps
                // this simple for the common deducted(amount X, tds ledger X's
                // rate) two-line voucher where the statutory line is a
                // comparatively small fraction of the receipt/payment.
                //
                // LIMITATION: a multi-contra voucher (e.g. one receipt allocated
                // across more than one party) has no single party inherently tied
                // to each counterpart line, so this guesses by size and can pick
                // the wrong master even when the other counterpart has its own
                // statutory config.
                var contra = voucher.Lines.Where(l => l.LedgerId != line.LedgerId).MaxBy(l => l.Amount)?.Ledger;

                // A section is reported only when the contra ledger is flagged for that kind of
                // tax; otherwise it stays null even if a section value is stored.
                var section = kind == "TDS"
                    ? (contra?.IsTdsDeductable == true ? contra.TdsSection : null)
                    : (contra?.IsTcsCollectable == true ? contra.TcsSection : null);

                // Unlike the section, the rate is taken from the contra ledger without checking
                // its TDS/TCS flag.
                var rate = kind == "TDS" ? contra?.TdsRatePercent : contra?.TcsRatePercent;

                transactions.Add(new TdsTcsTransactionDto(
                    VoucherDate: voucher.VoucherDate,
                    VoucherNumber: voucher.VoucherNumber,
                    Type: kind,
                    LedgerName: ledger.Name,
                    DeducteeOrCollecteeName: contra?.Name,
                    Pan: contra?.Pan,
                    Amount: Math.Abs(line.Amount),
                    Section: section,
                    RatePercent: rate));
            }
        }

        var tdsTransactions = transactions.Where(t => t.Type == "TDS").ToList();
        var tcsTransactions = transactions.Where(t => t.Type == "TCS").ToList();

        var tdsSections = BuildSections(tdsTransactions);
        var tcsSections = BuildSections(tcsTransactions);

        return new TdsTcsReportDto(
            FromDate: request.FromDate,
            ToDate: request.ToDate,
            CompanyPan: company?.Pan,
            CompanyTan: company?.Tan,
            TdsSections: tdsSections,
            TotalTdsAmount: tdsSections.Sum(s => s.TotalAmount),
            TcsSections: tcsSections,
            TotalTcsAmount: tcsSections.Sum(s => s.TotalAmount),
            Transactions: transactions.OrderBy(t => t.VoucherDate).ThenBy(t => t.VoucherNumber).ToList());
    }

    // Recognises a TDS/TCS ledger by its own name or the name of the group it
    // sits under (covers custom groups not in the seeded chart of accounts).
    private static string? ClassifyLedger(string ledgerName, string? groupName)
    {
        // A ledger under a party group is a business ledger even when its name
        // mentions TDS or TCS (e.g. "Sales TCS"). Without this guard, any
        // voucher with such a ledger line would be misreported here as a
        // TDS/TCS statutory transaction.
        if (!string.IsNullOrWhiteSpace(groupName)
            && PartyGroupNames.Contains(groupName.Trim().ToLowerInvariant()))
        {
            return null;
        }

        // Name checks are case-insensitive, and TDS wins when both words appear, e.g. "TDS TCS
        // Payable" counts as TDS.
        var combined = $"{ledgerName} {groupName}".ToLowerInvariant();
        if (combined.Contains("tds")) return "TDS";
        if (combined.Contains("tcs")) return "TCS";
        return null;
    }

    private static List<TdsTcsSectionSummaryDto> BuildSections(IReadOnlyList<TdsTcsTransactionDto> transactions) =>
        transactions
            .GroupBy(t => t.Section ?? t.LedgerName)
            .Select(g =>
            {
                var distinctRates = g.Select(t => t.RatePercent).Distinct().ToList();
                // A rate is shown only when every line in the group has the same rate, with null
                // counted as a rate; e.g. rates 1, 1 and null give no common rate.
                var commonRate = distinctRates.Count == 1 ? g.First().RatePercent : null;
                return new TdsTcsSectionSummaryDto(g.Key, g.Count(), g.Sum(t => t.Amount), commonRate);
            })
            .OrderBy(s => s.SectionLabel)
            .ToList();
}
