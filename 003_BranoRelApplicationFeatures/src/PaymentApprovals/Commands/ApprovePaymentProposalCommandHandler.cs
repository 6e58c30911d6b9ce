/*
 * Approves a pending payment proposal by posting one balanced payment voucher and marking the
 * proposal approved. The handler looks up the signed-in checker, loads the proposal within the
 * request's company, and picks that company's payment voucher type. It then sends a
 * CreateVoucherCommand through MediatR that debits the party ledger and credits the paying ledger
 * by the same amount. The new voucher's id and number are written onto the tracked proposal,
 * saved, and returned as a DTO.
 */
using System.Security.Cryptography;
using System.Text;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Payments;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Commands;

/// <summary>
/// Checker action: approve (and so post) a payment the Payment Maker proposed. Posts ONE payment
/// voucher crediting the paying account and debiting the party (supplier / mill) - the same
/// shape a supplier payment normally has.
/// </summary>
public class ApprovePaymentProposalCommandHandler : IRequestHandler<ApprovePaymentProposalCommand, PaymentProposalDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ISender _sender;

    public ApprovePaymentProposalCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, ISender sender)
    {
        _db = db;
        _currentUser = currentUser;
        _sender = sender;
    }

    public async Task<PaymentProposalDto> Handle(ApprovePaymentProposalCommand request, CancellationToken cancellationToken)
    {
        if (_currentUser.UserId is not { } checkerUserId)
            throw new ForbiddenException("You must be signed in to approve a payment.");

        // The checker is read untracked because only their full name is needed, for the narration
        // and the approval record.
        var checker = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == checkerUserId, cancellationToken)
                       ?? throw new NotFoundException("User", checkerUserId);

        // Loaded with tracking so the state change made by Approve is persisted by
        // SaveChangesAsync; a proposal belonging to another company is reported as not found.
        var proposal = await _db.PaymentProposals
            .FirstOrDefaultAsync(p => p.Id == request.ProposalId && p.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(PaymentProposal), request.ProposalId);

        // Any status other than PendingApproval is rejected before anything is posted, so an
        // already approved proposal cannot produce a second voucher through this path.
        if (proposal.Status != PaymentProposalStatus.PendingApproval)
            throw new ConflictException($"This payment proposal is already {proposal.Status} and cannot be approved again.");

        // An active default type sorts first because true orders above false when descending;
        // among equals, the oldest created wins.
        var paymentVoucherType = await _db.VoucherTypes.AsNoTracking()
                                     .Where(vt => vt.CompanyId == request.CompanyId && vt.Category == VoucherCategory.Payment && vt.IsActive)
                                     .OrderByDescending(vt => vt.IsDefault)
                                     .ThenBy(vt => vt.CreatedAtUtc)
                                     .FirstOrDefaultAsync(cancellationToken)
                                 ?? throw new NotFoundException(nameof(VoucherType), "Payment");

        var narrationBase = string.IsNullOrWhiteSpace(proposal.Narration)
            ? $"Payment approved via Payment Maker-Checker (proposed by {proposal.ProposedByUserName}, approved by {checker.FullName})"
            : $"{proposal.Narration} (Payment Maker-Checker: proposed by {proposal.ProposedByUserName}, approved by {checker.FullName})";

        // Both lines carry the same amount, so the voucher's debits and credits balance.
        var lines = new List<VoucherLineInput>
        {
            new(proposal.PartyLedgerId, BalanceType.Debit, proposal.Amount, narrationBase),
            new(proposal.PayFromLedgerId, BalanceType.Credit, proposal.Amount, narrationBase),
        };

        var voucher = await _sender.Send(new CreateVoucherCommand(
            request.CompanyId,
            paymentVoucherType.Id,
            proposal.ProposedPaymentDate,
            narrationBase,
            null,
            null,
            // Deterministic per proposal so a duplicate approve request (double-click, retry)
            // replays the already-posted voucher instead of creating a second one.
            IdempotencyKeyFor(proposal.Id),
            lines,
            null,
            null, null, null, null,
            true,
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null,
            null, null, null,
            null,
            true,
            null),
            cancellationToken);

        // Called only after the voucher exists, so the proposal can record its id and number; if
        // voucher creation throws, the proposal stays pending and unsaved.
        proposal.Approve(checkerUserId, checker.FullName, voucher.Id, voucher.VoucherNumber, request.Remarks);

        await _db.SaveChangesAsync(cancellationToken);
        return await PaymentProposalMapper.ToDtoAsync(_db, proposal, cancellationToken);
    }

    /// <summary>
    /// The key depends only on the proposal id, so repeated calls for one proposal always yield the
    /// same Guid.
    /// </summary>
    internal static Guid IdempotencyKeyFor(Guid proposalId)
    {
        var input = "payment-proposal-approval:" + proposalId.ToString("N");
        var bytes = Encoding.UTF8.GetBytes(input);
        // MD5 produces exactly 16 bytes, which is the size the Guid byte-array constructor
        // requires.
        return new Guid(MD5.HashData(bytes));
    }
}
