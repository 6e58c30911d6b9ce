/*
 * Lists a company's quotation terms templates as DTOs. Templates marked default come first, and
 * the rest are ordered by title without regard to case.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// The company's quotation "T&amp;C" templates, default first then by title.
/// </summary>
public class GetQuotationTermTemplatesQueryHandler : IRequestHandler<GetQuotationTermTemplatesQuery, IReadOnlyList<QuotationTermTemplateDto>>
{
    private readonly IApplicationDbContext _db;
    public GetQuotationTermTemplatesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<QuotationTermTemplateDto>> Handle(GetQuotationTermTemplatesQuery request, CancellationToken ct)
    {
        // The rows are loaded without change tracking before any sorting, so the ordering runs in
        // memory, where the case-insensitive ordinal comparer can be used. A company with no
        // templates yields an empty list.
        var rows = await _db.QuotationTermTemplates.AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId)
            .ToListAsync(ct);

        // Descending order on the boolean puts true, the default, before false.
        return rows.OrderByDescending(t => t.IsDefault)
            .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .Select(t => new QuotationTermTemplateDto(t.Id, t.Title, t.Body, t.IsDefault))
            .ToList();
    }
}
