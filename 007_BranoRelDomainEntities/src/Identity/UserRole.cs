using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>
/// Assignment of one <see cref="ApplicationRole"/> to one user.
/// </summary>
public class UserRole : BaseEntity
{
    public Guid UserId { get; private set; }
    public Guid RoleId { get; private set; }

    private UserRole() { }   // EF Core seed data

    internal UserRole(Guid userId, Guid roleId)
    {
        // Id starts at the default Guid, so the store assigns it.
        Id = Guid.Empty;
        UserId = userId;
        // Neither id is checked here for being empty.
        RoleId = roleId;
    }
}
