using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>
/// Grant of one permission to an <see cref="ApplicationRole"/>. Created only through
/// <see cref="ApplicationRole.GrantPermission"/>, which skips keys the role already holds.
/// </summary>
public class RolePermission : BaseEntity
{
    public Guid RoleId { get; private set; }
    public string PermissionKey { get; private set; } = null!;

    private RolePermission() { }   // EF Core + seed data

    internal RolePermission(Guid roleId, string permissionKey)
    {
        // Id is reset to the default Guid, leaving key generation to the persistence layer.
        Id = Guid.Empty;
        RoleId = roleId;
        // The key is stored as given, with no trimming or blank check.
        PermissionKey = permissionKey;
    }
}
