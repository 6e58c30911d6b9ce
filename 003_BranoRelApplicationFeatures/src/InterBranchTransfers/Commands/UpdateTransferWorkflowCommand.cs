/*
 * Moves an inter-branch transfer through its workflow by action name. The handler loads the
 * transfer within the company and maps the trimmed, lower-cased action to one domain method. It
 * then saves. There is no branch caller check and no skip for repeats, so each call invokes the
 * domain method. UserId is passed only to Approve.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.InterBranchTransfers.Commands;

public record UpdateTransferWorkflowCommand(
    Guid CompanyId, Guid TransferId, string Action, Guid UserId,
    Guid? VoucherId = null, string? Notes = null,
    string? VoucherNumber = null) : IRequest<bool>, ICompanyScopedRequest;

public class UpdateTransferWorkflowCommandHandler
    : IRequestHandler<UpdateTransferWorkflowCommand, bool>
{
    private readonly IApplicationDbContext _db;

    public UpdateTransferWorkflowCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<bool> Handle(UpdateTransferWorkflowCommand request, CancellationToken cancellationToken)
    {
        // A transfer id that belongs to another company is reported as not found.
        var upd = await _db.InterBranchTransfers.FirstOrDefaultAsync(
                      t => t.CompanyId == request.CompanyId && t.Id == request.TransferId, cancellationToken)
                  ?? throw new NotFoundException(nameof(Domain.Entities.MultiBranch.InterBranchTransfer),
                      request.TransferId);

        switch (request.Action.Trim().ToLowerInvariant())
        {
            case "submit": upd.Submit(); break;
            case "approve": upd.Approve(request.UserId); break;
            // Here both the voucher id and the voucher number are forwarded, unlike the
            // branch-side dispatch, which sends a null id.
            case "dispatch": upd.Dispatch(request.VoucherId, request.VoucherNumber); break;
            case "receive": upd.Receive(request.VoucherId, request.Notes, request.VoucherNumber); break;
            case "reconcile": upd.Reconcile(); break;
            case "cancel":
                // Blank or whitespace notes fall back to a default reason; other notes are
                // trimmed, so "  damaged " becomes "damaged".
                upd.Cancel(string.IsNullOrWhiteSpace(request.Notes) ? "Cancelled at HQ" : request.Notes.Trim());
                break;
            default:
                // Names the accepted actions in capitalised form, though matching ignores case.
                throw new ValidationException(
                    $"Unknown transfer action '{request.Action}'. Use Submit, Approve, Dispatch, Receive, Reconcile or Cancel.");
        }
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
