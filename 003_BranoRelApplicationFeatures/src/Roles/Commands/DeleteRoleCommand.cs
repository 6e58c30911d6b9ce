using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Roles.Commands;

/// <summary>Soft-deletes an APPLICATION role (<see cref="Domain.Entities.Identity.ApplicationRole"/>) - business roles are configured separately on Business Role Settings, not via delete.</summary>
public record DeleteRoleCommand(Guid RoleId) : IRequest;

/// <summary>
/// An empty Guid is refused before the handler runs, so lookup never searches for it.
/// </summary>
public class DeleteRoleCommandValidator : AbstractValidator<DeleteRoleCommand>
{
    public DeleteRoleCommandValidator() =>
        RuleFor(x => x.RoleId).NotEmpty();
}

public class DeleteRoleCommandHandler : IRequestHandler<DeleteRoleCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteRoleCommandHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Checks run in order: not found, built-in, assigned to users, base role of others. The first
    /// failing check throws and nothing is saved.
    /// </summary>
    public async Task Handle(DeleteRoleCommand request, CancellationToken cancellationToken)
    {
        var role = await _db.Roles
                       .FirstOrDefaultAsync(r => r.Id == request.RoleId, cancellationToken)
                   ?? throw new NotFoundException(nameof(ApplicationRole), request.RoleId);

        // Built-in roles are refused before the usage checks, so they always get this message even
        // when users still hold them.
        if (role.IsSystemDefined)
            throw new ConflictException("System-defined roles cannot be deleted.");

        // Can't delete a role someone is still assigned - force them to clear it off their users first.
        if (await _db.Users.AnyAsync(u => u.UserRoles.Any(ur => ur.RoleId == request.RoleId), cancellationToken))
            throw new ConflictException(
                "This role is assigned to one or more users and cannot be deleted. Remove it from those users first.");

        // Only direct children are found here; a role that is a grandchild still blocks deletion
        // through its own parent. Names are gathered so the message can list them.
        var childNames = await _db.Roles
            .Where(r => r.BaseRoleId == request.RoleId)
            .Select(r => r.Name)
            .ToListAsync(cancellationToken);
        if (childNames.Count > 0)
            throw new ConflictException(
                $"Other roles still use '{role.Name}' as their base role ({string.Join(", ", childNames)}). Change their base role first.");

        // Free the unique (NormalizedName, BaseRoleId) slot so the same name can be reused later,
        // then soft-delete (so the rename above survives the soft-delete filter).
        role.ReleaseNameForReuse();
        // Remove marks the role for deletion; by the existing comment it becomes a soft delete,
        // and the earlier name release is stored in the same save.
        _db.Roles.Remove(role);

        await _db.SaveChangesAsync(cancellationToken);
    }
}
