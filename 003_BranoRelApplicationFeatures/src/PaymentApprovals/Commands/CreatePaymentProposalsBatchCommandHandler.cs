/*
 * Creates one payment proposal per request line and stores them all in a single save. It first
 * requires the company's approval setting, which the helper creates on demand, to be enabled, then
 * a signed-in user, then checks that the pay-from ledger and every distinct party ledger belong to
 * the company before building anything. Each proposal gets the same pay-from ledger, date,
 * narration, and maker id and name, and only the party ledger and amount come from the line.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Payments;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PaymentApprovals.Commands;

/// <summary>
/// Creates a batch of <see cref="PaymentProposal"/>s, one per line, in ONE save.
/// All lines share the same pay-from ledger; the party ledger may differ per
/// line. The signed-in user is recorded on each proposal as its maker.
/// </summary>
public class CreatePaymentProposalsBatchCommandHandler
    : IRequestHandler<CreatePaymentProposalsBatchCommand, IReadOnlyList<PaymentProposalDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public CreatePaymentProposalsBatchCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<IReadOnlyList<PaymentProposalDto>> Handle(CreatePaymentProposalsBatchCommand request, CancellationToken cancellationToken)
    {
        var setting = await PaymentApprovalSettingHelper.GetOrCreateAsync(_db, request.CompanyId, cancellationToken);
        if (!setting.IsEnabled)
        {
            // Maker-Checker is turned off for this company: reported as a
            // conflict, not as a validation error.
            throw new ConflictException("Payment Maker-Checker is turned off for this company. Enable it in Settings > Payment Approvals first.");
        }

        if (_currentUser.UserId is not { } userId)
        {
            throw new ForbiddenException("You must be signed in to propose a payment.");
        }

        // The user row is read only for FullName, which is stored on each proposal next to the
        // maker id.
        var user = await _db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new NotFoundException("User", userId);

        var payFromLedger = await _db.Ledgers.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == request.PayFromLedgerId && l.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("Ledger", request.PayFromLedgerId);

        // Party ledgers are checked in one query over the distinct ids, and FirstOrDefault gives
        // Guid.Empty when every id was found; for example, ids {A, B} with only A returned throws
        // NotFound for B.
        var partyLedgerIds = request.Lines.Select(l => l.PartyLedgerId).Distinct().ToList();
        var existingPartyLedgerIds = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && partyLedgerIds.Contains(l.Id))
            .Select(l => l.Id)
            .ToListAsync(cancellationToken);
        var missingPartyLedgerId = partyLedgerIds.FirstOrDefault(id => !existingPartyLedgerIds.Contains(id));
        if (missingPartyLedgerId != Guid.Empty)
        {
            throw new NotFoundException("Ledger", missingPartyLedgerId);
        }

        var proposals = request.Lines.Select(line => new PaymentProposal(
            request.CompanyId,
            line.PartyLedgerId,
            payFromLedger.Id,
            line.Amount,
            request.ProposedPaymentDate,
            request.Narration,
            userId,
            user.FullName)).ToList();

        // Adding every proposal before the one SaveChangesAsync call keeps the batch to a single
        // save; with no lines nothing is added.
        _db.PaymentProposals.AddRange(proposals);
        await _db.SaveChangesAsync(cancellationToken);

        return await PaymentProposalMapper.ToDtosAsync(_db, proposals, cancellationToken);
    }
}
