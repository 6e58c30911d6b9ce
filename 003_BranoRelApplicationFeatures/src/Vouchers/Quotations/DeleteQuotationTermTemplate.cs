/*
 * Soft-deletes a quotation terms template for one company: it loads the row, marks it deleted with
 * a UTC timestamp and saves, so the row is flagged rather than removed.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>Remove a quotation terms template (soft delete).</summary>
public record DeleteQuotationTermTemplateCommand(Guid CompanyId, Guid TemplateId) : IRequest, ICompanyScopedRequest;

public class DeleteQuotationTermTemplateCommandHandler : IRequestHandler<DeleteQuotationTermTemplateCommand>
{
    private readonly IApplicationDbContext _db;
    public DeleteQuotationTermTemplateCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(DeleteQuotationTermTemplateCommand request, CancellationToken ct)
    {
        // Matching on both the template id and the company id means another company's template is
        // reported as not found and is left unchanged.
        var e = await _db.QuotationTermTemplates.FirstOrDefaultAsync(x => x.Id == request.TemplateId && x.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(QuotationTermTemplate), request.TemplateId);

        e.IsDeleted = true;
        e.DeletedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}
