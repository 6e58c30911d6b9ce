/*
 * Maps a role's report grants to the RoleReportAccess table, requiring a report key of at most 150
 * characters and allowing each role-and-key pair only once.
 */
using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BranoRel.Persistence.Configurations.Identity;

public class RoleReportAccessConfiguration : IEntityTypeConfiguration<RoleReportAccess>
{
    public void Configure(EntityTypeBuilder<RoleReportAccess> builder)
    {
        builder.ToTable("RoleReportAccess");
        builder.Property(k => k.ReportKey).IsRequired().HasMaxLength(150);
        // A key is granted to a role at most once.
        builder.HasIndex(k => new { k.RoleId, k.ReportKey }).IsUnique();
    }
}
