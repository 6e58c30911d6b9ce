using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// The company's quotation defaults.
///
/// <para>Always returns a usable object — a company that never saved settings still gets the
/// 15-day validity the feature is specified with, rather than a null that every caller has to
/// special-case.</para>
/// </summary>
public record GetQuotationSettingsQuery(Guid CompanyId) : IRequest<QuotationSettingsDto>, ICompanyScopedRequest;

/// <summary>
/// A missing row is not an error. Every company gets defaults, so callers never see null.
/// </summary>
public class GetQuotationSettingsQueryHandler : IRequestHandler<GetQuotationSettingsQuery, QuotationSettingsDto>
{
    private readonly IApplicationDbContext _db;

    public GetQuotationSettingsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<QuotationSettingsDto> Handle(GetQuotationSettingsQuery request, CancellationToken ct)
    {
        // AsNoTracking: every caller only reads.
        var row = await _db.QuotationSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.CompanyId == request.CompanyId, ct);

        // The 15-day fallback is not written to the database. It only appears on read until the
        // company saves its own settings.
        return row is null
            ? new QuotationSettingsDto(15, null, null, null)
            : new QuotationSettingsDto(row.DefaultValidityDays, row.DefaultSubject, row.DefaultGreeting, row.DefaultBankLedgerId);
    }
}
