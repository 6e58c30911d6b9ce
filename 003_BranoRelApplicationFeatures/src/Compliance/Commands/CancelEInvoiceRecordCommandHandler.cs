using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// Cancels the <c>EInvoiceRecord</c> for a voucher, stamping it CANCELLED with the supplied reason.
/// Throws <see cref="NotFoundException"/> when no record exists (company-scoped).
/// </summary>
public class CancelEInvoiceRecordCommandHandler : IRequestHandler<CancelEInvoiceRecordCommand, Unit>
{
    private readonly IApplicationDbContext _db;

    public CancelEInvoiceRecordCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<Unit> Handle(CancelEInvoiceRecordCommand request, CancellationToken ct)
    {
        // Matching on CompanyId as well as VoucherId means another company's voucher id gives
        // NotFound rather than cancelling a foreign record.
        var record = await _db.EInvoiceRecords
            .FirstOrDefaultAsync(r => r.VoucherId == request.VoucherId && r.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(EInvoiceRecord), request.VoucherId);

        // The entity is tracked because AsNoTracking is absent, so the change made by Cancel is
        // what SaveChangesAsync persists.
        record.Cancel(request.Reason);

        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
