/*
 * Applies an update command to one company's account group and returns the updated group as a DTO.
 * The group is loaded only within the request's company. Any requested parent must exist in that
 * company and must not be the group itself or one of its sub-groups. Another group in the company
 * may not already use the name, ignoring case. Only fields that differ are changed through the
 * entity's methods before one save and the mapping.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AccountGroups.Commands;

public class UpdateAccountGroupCommandHandler : IRequestHandler<UpdateAccountGroupCommand, AccountGroupDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IAccountGroupMapper _mapper;

    public UpdateAccountGroupCommandHandler(IApplicationDbContext db, IAccountGroupMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<AccountGroupDto> Handle(UpdateAccountGroupCommand request, CancellationToken cancellationToken)
    {
        // Filtering by CompanyId as well as Id makes a group from another company a not-found
        // error rather than an update.
        var group = await _db.AccountGroups.FirstOrDefaultAsync(
                g => g.Id == request.AccountGroupId && g.CompanyId == request.CompanyId,
                cancellationToken)
            ?? throw new NotFoundException(nameof(AccountGroup), request.AccountGroupId);

        if (request.ParentGroupId is { } parentId)
        {
            if (parentId == request.AccountGroupId)
                throw new ConflictException("A group cannot be its own parent.");

            var parentExists = await _db.AccountGroups.AnyAsync(
                g => g.Id == parentId && g.CompanyId == request.CompanyId,
                cancellationToken);

            if (!parentExists)
                throw new NotFoundException(nameof(AccountGroup), parentId);

            // Walk up the new parent's chain to reject cycles.
            var parents = await _db.AccountGroups
                .Where(g => g.CompanyId == request.CompanyId)
                .Select(g => new { g.Id, g.ParentGroupId })
                .ToDictionaryAsync(g => g.Id, g => g.ParentGroupId, cancellationToken);

            // The chain is walked in memory; seen ends the loop on a stored cycle, and a root or
            // unknown id ends it via null. Example: moving A under C, where C's parent is B and
            // B's parent is A, visits C, B, A and throws.
            var seen = new HashSet<Guid>();
            Guid? cursor = parentId;
            while (cursor is { } current && seen.Add(current))
            {
                if (current == request.AccountGroupId)
                    throw new ConflictException("A group cannot be moved under one of its own sub-groups.");

                cursor = parents.GetValueOrDefault(current);
            }
        }

        // Names are compared lowercased with the group itself excluded, so renaming 'Cash' to
        // 'CASH' passes.
        var duplicateExists = await _db.AccountGroups.AnyAsync(
            g => g.CompanyId == request.CompanyId
                 && g.Id != request.AccountGroupId 
                 && g.Name.ToLower() == request.Name.ToLower(),
            cancellationToken);

        if (duplicateExists)
            throw new ConflictException($"An account group named '{request.Name}' already exists.");

        // Ordinal comparison lets a case-only change still reach Rename.
        if (!string.Equals(group.Name, request.Name, StringComparison.Ordinal))
            group.Rename(request.Name);

        if (group.ParentGroupId != request.ParentGroupId)
            group.MoveUnder(request.ParentGroupId);

        // Reclassify runs only when both values are supplied; one alone is ignored.
        if (request.Nature is { } nature && request.NormalBalance is { } normalBalance)
        {
            if (group.Nature != nature || group.NormalBalance != normalBalance)
                group.Reclassify(nature, normalBalance);
        }

        group.SetAffectsGrossProfit(request.AffectsGrossProfit);

        await _db.SaveChangesAsync(cancellationToken);
        return _mapper.ToDto(group);
    }
}
