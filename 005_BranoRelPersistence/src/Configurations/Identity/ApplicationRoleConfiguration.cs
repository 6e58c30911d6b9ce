using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BranoRel.Persistence.Configurations.Identity;

/// <summary>
/// A role's grants, report keys and security rules hang off the role by their RoleId column;
/// deleting a role deletes them. Role names are unique (the party-role creation relies on it).
/// </summary>
public class ApplicationRoleConfiguration : IEntityTypeConfiguration<ApplicationRole>
{
    public void Configure(EntityTypeBuilder<ApplicationRole> builder)
    {
        builder.ToTable("Roles");
        builder.Property(r => r.Name).IsRequired().HasMaxLength(ApplicationRole.NameMax);
        builder.HasIndex(r => r.Name).IsUnique();

        builder.HasMany(r => r.RolePermissions)
            .WithOne()
            .HasForeignKey(p => p.RoleId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(r => r.AllowedReportKeys)
            .WithOne()
            .HasForeignKey(k => k.RoleId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(r => r.SecurityRules)
            .WithOne()
            .HasForeignKey(s => s.RoleId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
