using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Cancels an e-Way Bill record via GSP, then transitions the stored record to Cancelled.
/// A record without an e-Way Bill number is refused as a conflict.
/// </summary>
public record CancelEWayBillViaGspCommand(Guid CompanyId, Guid RecordId, int CancelReasonCode, string Remarks) : IRequest<Unit>, ICompanyScopedRequest;

public class CancelEWayBillViaGspCommandHandler : IRequestHandler<CancelEWayBillViaGspCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    private readonly IGspClient _gspClient;
    private readonly ICurrentUserService? _currentUser;

    public CancelEWayBillViaGspCommandHandler(IApplicationDbContext db, IGspClient gspClient,
        ICurrentUserService? currentUser = null) { _db = db; _gspClient = gspClient; _currentUser = currentUser; }

    public async Task<Unit> Handle(CancelEWayBillViaGspCommand request, CancellationToken ct)
    {
        // The record is looked up by both id and company, so a record belonging to another company
        // is reported as not found.
        var record = await _db.EWayBillRecords.FirstOrDefaultAsync(r => r.Id == request.RecordId && r.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(EWayBillRecord), request.RecordId);
        // Branch Sync: cancelling the GSP e-Way Bill is refused when the voucher may not be changed.
        // A record whose voucher no longer exists skips the check.
        var ownerVoucher = await _db.Vouchers.AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == record.VoucherId && v.CompanyId == request.CompanyId, ct);
        // The ownership check runs only when the voucher still exists in this company. An orphaned
        // record can be cancelled without it.
        if (ownerVoucher is not null)
            await BranchSync.Policy.BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, ownerVoucher,
                "cancel the e-Way Bill of", ct);
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Company), request.CompanyId);
        // This is checked before any GSP call. A record that was never acknowledged or whose
        // generation failed has no number and cannot be cancelled.
        if (string.IsNullOrWhiteSpace(record.EwbNumber))
            throw new ConflictException("This e-Way Bill record has no e-Way Bill number to cancel.");

        // GSP send first, persist after - a rejected cancellation throws before the record is
        // mutated, so the record keeps its state.
        await _gspClient.CancelEWayBillAsync(company, record.EwbNumber, request.CancelReasonCode, request.Remarks, ct);
        // Empty remarks are replaced by a note holding the reason code, so the record always
        // carries some cancellation text. Whitespace-only remarks are kept as given.
        record.Cancel(string.IsNullOrEmpty(request.Remarks) ? $"Cancelled (reason code {request.CancelReasonCode})" : request.Remarks!);
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
