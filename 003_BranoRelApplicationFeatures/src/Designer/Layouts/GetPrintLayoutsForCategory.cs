/*
 * Resolves the summary of a company's default print layout for a category name, or null when none
 * applies. The database query only narrows the candidates, and the case-insensitive category check
 * then runs in memory on DefaultCategories().
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Layouts;

// The default layout for a category: an exact match first (Sales keeps its own), then the
// category it prints as — a purchase order still uses the Purchase voucher design.
public record GetDefaultPrintLayoutQuery(Guid CompanyId, string For)
    : IRequest<PrintLayoutSummaryDto?>, ICompanyScopedRequest;

public class GetDefaultPrintLayoutQueryHandler
    : IRequestHandler<GetDefaultPrintLayoutQuery, PrintLayoutSummaryDto?>
{
    private readonly IApplicationDbContext _db;
    public GetDefaultPrintLayoutQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<PrintLayoutSummaryDto?> Handle(GetDefaultPrintLayoutQuery request, CancellationToken ct)
    {
        // A null or blank category returns null without querying.
        var key = (request.For ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            return null;
        }
        // For example, "PurchaseOrder" gives "Purchase", while "Sales" gives null, so only a
        // layout that names Sales itself can match it.
        var fallback = PrintLayoutRules.FallbackCategory(key);

        // This is a coarse pre-selection that keeps only active layouts mentioning the key or the
        // fallback. The exact per-category check follows below.
        var candidates = await _db.PrintLayouts.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && l.IsActive
                        && l.DefaultFor != null
                        && (l.DefaultFor.Contains(key) || (fallback != null && l.DefaultFor.Contains(fallback))))
            .OrderBy(l => l.Name)
            .ToListAsync(ct);

        // A match on the requested key beats any fallback match. Within each pass, the first
        // layout by name wins. For PurchaseOrder, a layout defaulting for PurchaseOrder beats one
        // defaulting for Purchase.
        var layout = candidates.FirstOrDefault(l => l.DefaultCategories().Contains(key, StringComparer.OrdinalIgnoreCase))
                     ?? (fallback is null ? null
                         : candidates.FirstOrDefault(l => l.DefaultCategories().Contains(fallback, StringComparer.OrdinalIgnoreCase)));
        return layout is null ? null : PrintLayoutRules.Summary(layout);
    }
}
