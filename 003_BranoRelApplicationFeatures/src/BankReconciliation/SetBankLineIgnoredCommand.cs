/*
 * Sets or clears the ignored flag on one bank statement line within the requesting company. The
 * entity's own Ignore and Restore methods decide whether the change is allowed.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>Marks a statement line as not bank-relevant ("ignore") or restores it.</summary>
public record SetBankLineIgnoredCommand(Guid CompanyId, Guid LineId, bool Ignored) : IRequest, ICompanyScopedRequest;

public class SetBankLineIgnoredCommandHandler : IRequestHandler<SetBankLineIgnoredCommand>
{
    private readonly IApplicationDbContext _db;
    public SetBankLineIgnoredCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task Handle(SetBankLineIgnoredCommand request, CancellationToken ct)
    {
        var line = await _db.BankStatementLines
            .FirstOrDefaultAsync(l => l.Id == request.LineId && l.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("BankStatementLine", request.LineId);

        // An InvalidOperationException raised by the entity for a disallowed transition is
        // rethrown as a ConflictException carrying the same message.
        try
        {
            if (request.Ignored) line.Ignore(); else line.Restore();
        }
        catch (InvalidOperationException e)
        {
            throw new ConflictException(e.Message);
        }

        // Reached only when the transition succeeded, so a rejected change is never saved.
        await _db.SaveChangesAsync(ct);
    }
}
