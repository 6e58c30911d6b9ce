using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// Cancels an <c>EWayBillRecord</c>, stamping it CANCELLED with the supplied reason.
/// Throws <see cref="NotFoundException"/> when the record is not found (company-scoped).
/// </summary>
public class CancelEWayBillRecordCommandHandler : IRequestHandler<CancelEWayBillRecordCommand, Unit>
{
    private readonly IApplicationDbContext _db;

    public CancelEWayBillRecordCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<Unit> Handle(CancelEWayBillRecordCommand request, CancellationToken ct)
    {
        // This looks up by record id, unlike the e-invoice cancel which looks up by voucher; the
        // CompanyId filter keeps another company's record unreachable.
        var record = await _db.EWayBillRecords
            .FirstOrDefaultAsync(r => r.Id == request.RecordId && r.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(EWayBillRecord), request.RecordId);

        // The record is tracked, so the change made by Cancel is saved by SaveChangesAsync below.
        record.Cancel(request.Reason);

        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
