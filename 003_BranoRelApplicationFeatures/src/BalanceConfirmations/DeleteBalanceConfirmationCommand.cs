/*
 * Deletes one balance confirmation within a company through a MediatR handler, and supplies the
 * shared mapping from a confirmation entity plus its ledger name to the DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BalanceConfirmations;

public record DeleteBalanceConfirmationCommand(Guid CompanyId, Guid ConfirmationId) : IRequest, ICompanyScopedRequest;

public class DeleteBalanceConfirmationCommandHandler : IRequestHandler<DeleteBalanceConfirmationCommand>
{
    private readonly IApplicationDbContext _db;
    public DeleteBalanceConfirmationCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task Handle(DeleteBalanceConfirmationCommand r, CancellationToken ct)
    {
        // Matching on both ids means a confirmation that belongs to another company is reported as
        // not found instead of being deleted.
        var c = await _db.BalanceConfirmations.FirstOrDefaultAsync(x => x.Id == r.ConfirmationId && x.CompanyId == r.CompanyId, ct)
                ?? throw new NotFoundException("BalanceConfirmation", r.ConfirmationId);
        _db.BalanceConfirmations.Remove(c);
        await _db.SaveChangesAsync(ct);
    }
}

internal static class BalanceConfirmationMap
{
    /// <summary>
    /// The arguments are positional, so their order must follow the BalanceConfirmationDto
    /// constructor.
    /// </summary>
    public static BalanceConfirmationDto ToDto(BranoRel.Domain.Entities.Accounting.BalanceConfirmation c, string ledgerName) => new(
        c.Id, c.LedgerId, ledgerName, c.VoucherId,
        c.AsOfDate, c.Balance, c.BalanceType, c.Status,
        c.PartyBalance, c.PartyBalanceType, c.Method, c.ConfirmedBy, c.ReceivedOn, c.Note, c.CreatedAtUtc);
}
