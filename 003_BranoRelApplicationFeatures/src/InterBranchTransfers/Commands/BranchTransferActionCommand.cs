/*
 * Lets a branch act on an inter-branch transfer through one command. The handler first runs the
 * branch caller guard, then loads the transfer within the company. It dispatches the transfer when
 * the caller is its source branch, or receives it when the caller is its destination. Repeating an
 * action on a transfer already past that step changes nothing, yet still saves and returns true.
 * All changes are written by the single save at the end.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.InterBranchTransfers.Commands;

/// <summary>Unified desktop action for an inter-branch transfer document:
/// action = dispatch (source branch marks it sent, recording a voucher number)
/// or receive (destination branch marks it received).</summary>
public record BranchTransferActionCommand(
    Guid CompanyId, Guid BranchId, Guid TransferId,
    string Action, string? VoucherNumber, string? Notes) : IRequest<bool>, ICompanyScopedRequest;

public class BranchTransferActionCommandHandler : IRequestHandler<BranchTransferActionCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public BranchTransferActionCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<bool> Handle(BranchTransferActionCommand request, CancellationToken cancellationToken)
    {
        // Runs before the transfer is read, so an exception from the guard ends the command before
        // anything is loaded or changed.
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, cancellationToken);

        // Matching on company as well as id means a transfer id from another company gives
        // NotFoundException rather than the transfer.
        var transfer = await _db.InterBranchTransfers.FirstOrDefaultAsync(
                           t => t.CompanyId == request.CompanyId && t.Id == request.TransferId, cancellationToken)
                       ?? throw new NotFoundException(nameof(Domain.Entities.MultiBranch.InterBranchTransfer), request.TransferId);

        // The action is trimmed and lower-cased, so " Dispatch " and "DISPATCH" both reach the
        // dispatch case.
        switch (request.Action.Trim().ToLowerInvariant())
        {
            case "dispatch":
                if (transfer.SourceBranchId != request.BranchId)
                    throw new ForbiddenException("Only the sending branch can dispatch this transfer.");
                // A transfer already dispatched, in transit or received skips the Dispatch call,
                // so a retried request does not dispatch twice.
                if (transfer.Status is InterBranchTransferStatus.Dispatched
                    or InterBranchTransferStatus.InTransit or InterBranchTransferStatus.Received)
                    break; // idempotent repeat
                // No voucher id is passed; only the voucher number from the request is recorded.
                transfer.Dispatch(null, dispatchVoucherNumber: request.VoucherNumber);
                break;

            case "receive":
                if (transfer.DestinationBranchId != request.BranchId)
                    throw new ForbiddenException("Only the receiving branch can receive this transfer.");
                // Received and Reconciled both count as already done, so a repeated receive leaves
                // the transfer as it is.
                if (transfer.Status is InterBranchTransferStatus.Received
                    or InterBranchTransferStatus.Reconciled)
                    break;
                transfer.Receive(null, discrepancyNotes: request.Notes, receiptVoucherNumber: request.VoucherNumber);
                break;

            default:
                throw new ValidationException("Action must be 'dispatch' or 'receive'.");
        }

        // Saves what Dispatch or Receive changed. After a repeated action there may be nothing to
        // write, and true is still returned.
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
