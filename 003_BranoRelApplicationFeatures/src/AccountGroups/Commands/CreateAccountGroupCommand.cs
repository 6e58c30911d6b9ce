/*
 * Creates a user-defined account group for one company. The validator rejects an empty company id
 * and an empty or overlong name. The handler then checks the optional parent and the name against
 * that company's existing groups. Only after both checks pass does it insert the row and return it
 * mapped to a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AccountGroups.Commands;

public record CreateAccountGroupCommand(
    Guid CompanyId,
    string Name,
    Guid? ParentGroupId,
    GroupNature Nature,
    BalanceType NormalBalance,
    bool AffectsGrossProfit)
    : IRequest<AccountGroupDto>, ICompanyScopedRequest;

public class CreateAccountGroupCommandValidator : AbstractValidator<CreateAccountGroupCommand>
{
    public CreateAccountGroupCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(AccountGroup.NameMaxLength);
    }
}

public class CreateAccountGroupCommandHandler(
    IApplicationDbContext db,
    IAccountGroupMapper mapper)
    : IRequestHandler<CreateAccountGroupCommand, AccountGroupDto>
{
    public async Task<AccountGroupDto> Handle(
        CreateAccountGroupCommand request,
        CancellationToken cancellationToken)
    {
        // A parent is optional, but when one is given it must belong to the same company. A parent
        // from another company therefore raises NotFoundException just as a missing id does.
        if (request.ParentGroupId is { } parentId)
        {
            var parentExists = await db.AccountGroups
                .AnyAsync(g => g.Id == parentId &&
                               g.CompanyId == request.CompanyId, cancellationToken);
            if (!parentExists)
                throw new NotFoundException(nameof(AccountGroup), parentId);
        }

        // Names are compared lower-cased across the whole company, not only among siblings. For
        // example, with 'Cash' stored, 'CASH' is rejected even under a different parent.
        var hasDuplicate = await db.AccountGroups
            .AnyAsync(g => g.CompanyId == request.CompanyId &&
                           g.Name.ToLower() == request.Name.ToLower(),
                      cancellationToken);
        if (hasDuplicate)
            throw new ConflictException($"An account group named '{request.Name}' already exists.");

        // isSystemDefined is fixed to false, so DeleteAccountGroupCommand's system-defined guard
        // never blocks groups created through this path.
        var group = new AccountGroup(
            companyId: request.CompanyId,
            name: request.Name,
            nature: request.Nature,
            normalBalance: request.NormalBalance,
            parentGroupId: request.ParentGroupId,
            isSystemDefined: false,
            affectsGrossProfit: request.AffectsGrossProfit);

        db.AccountGroups.Add(group);
        // Nothing is written unless both the parent and duplicate checks have passed.
        await db.SaveChangesAsync(cancellationToken);

        return mapper.ToDto(group);
    }
}
