/*
 * Returns one company's print templates sorted by name, and creates four of the built-in profiles
 * for that company the first time none are found. The handler loads templates by company, seeds
 * and saves them if the list is empty, reloads with the same query, then maps each entity to a
 * DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Application.Features.Printing.Portable;
using BranoRel.Domain.Entities.Printing;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace BranoRel.Application.Features.Printing.Queries;

public class GetInvoicePrintTemplatesQueryHandler : IRequestHandler<GetInvoicePrintTemplatesQuery, IReadOnlyList<InvoicePrintTemplateDto>>
{
    private readonly IApplicationDbContext _db;

    public GetInvoicePrintTemplatesQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<InvoicePrintTemplateDto>> Handle(GetInvoicePrintTemplatesQuery request, CancellationToken ct)
    {
        var templates = await _db.InvoicePrintTemplates
            .Where(t => t.CompanyId == request.CompanyId)
            .OrderBy(t => t.Name)
            .ToListAsync(ct);

        // If no templates exist, auto-seed standard built-in profiles for startup usability
        if (templates.Count == 0)
        {
            // The seeded names repeat those in BuiltInPrintProfiles.All. Each of the three default
            // flags ends up true on exactly one template: the first on this A4 sales one, the
            // second on the purchase one, and the third on the 80mm receipt, while the 58mm one
            // gets none.
            var stdA4 = new InvoicePrintTemplate(request.CompanyId, "Standard Sales Tax Invoice (A4)", BuiltInPrintProfiles.SalesA4Json);
            stdA4.SetDefaultFlags(true, false, false);
            var pos80 = new InvoicePrintTemplate(request.CompanyId, "Standard POS Thermal Receipt (80mm)", BuiltInPrintProfiles.Pos80Json);
            pos80.SetDefaultFlags(false, false, true);
            var compact58 = new InvoicePrintTemplate(request.CompanyId, "Compact POS Thermal Receipt (58mm)", BuiltInPrintProfiles.Pos58Json);
            compact58.SetDefaultFlags(false, false, false);
            var purAndDebit = new InvoicePrintTemplate(request.CompanyId, "Standard Purchase & Debit Note (A4)", BuiltInPrintProfiles.PurchaseA4Json);
            purAndDebit.SetDefaultFlags(false, true, false);

            // Nothing is written to the store until SaveChangesAsync runs, and the rate-wise
            // receipt is not among the seeded templates.
            await _db.InvoicePrintTemplates.AddRangeAsync(new[] { stdA4, pos80, compact58, purAndDebit }, ct);
            await _db.SaveChangesAsync(ct);

            // Reloading runs the same company filter and name ordering as the first query, so the
            // seeded list comes back sorted like any other.
            templates = await _db.InvoicePrintTemplates
                .Where(t => t.CompanyId == request.CompanyId)
                .OrderBy(t => t.Name)
                .ToListAsync(ct);
        }

        return templates.Select(InvoicePrintTemplateDto.From).ToList();
    }
}
