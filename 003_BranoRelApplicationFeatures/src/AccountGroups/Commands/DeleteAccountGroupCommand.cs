/*
 * Deletes one account group of a company after a chain of guards, each of which throws before
 * anything is removed. The group must exist within that company, must not be system-defined, and
 * must have no sub-groups or ledgers assigned to it.
 */
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AccountGroups.Commands;

public record DeleteAccountGroupCommand(Guid CompanyId, Guid AccountGroupId)
    : IRequest, ICompanyScopedRequest;

public class DeleteAccountGroupCommandValidator : AbstractValidator<DeleteAccountGroupCommand>
{
    public DeleteAccountGroupCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.AccountGroupId).NotEmpty();
    }
}

public class DeleteAccountGroupCommandHandler(IApplicationDbContext db)
    : IRequestHandler<DeleteAccountGroupCommand>
{
    public async Task Handle(
        DeleteAccountGroupCommand request,
        CancellationToken cancellationToken)
    {
        // Matching on both id and company means a group owned by another company is reported as
        // not found instead of being deleted.
        var group = await db.AccountGroups
            .FirstOrDefaultAsync(g => g.Id == request.AccountGroupId &&
                                      g.CompanyId == request.CompanyId,
                                 cancellationToken)
            ?? throw new NotFoundException(nameof(AccountGroup), request.AccountGroupId);

        // This check runs before the child and ledger checks, so a system-defined group is refused
        // even when nothing hangs under it.
        if (group.IsSystemDefined)
            throw new ConflictException("System-defined groups cannot be deleted.");

        // Children block deletion rather than being moved or cascaded, so removing the group
        // leaves no sub-group whose ParentGroupId still refers to it.
        var hasChildren = await db.AccountGroups
            .AnyAsync(g => g.ParentGroupId == request.AccountGroupId,
                      cancellationToken);
        if (hasChildren)
            throw new ConflictException(
                "This group has sub-groups under it and cannot be deleted. Move or delete them first.");

        // Ledgers are guarded the same way, so no ledger's AccountGroupId is left pointing at the
        // removed group.
        var hasLedgers = await db.Ledgers
            .AnyAsync(l => l.AccountGroupId == request.AccountGroupId,
                      cancellationToken);
        if (hasLedgers)
            throw new ConflictException(
                "This group has ledgers assigned to it and cannot be deleted. Move or delete them first.");

        db.AccountGroups.Remove(group);
        await db.SaveChangesAsync(cancellationToken);
    }
}
