using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BranoRel.Persistence.Configurations.Accounting;

/// <summary>
/// Maps voucher types, which belong to a company and may carry a default ledger.
/// </summary>
public class VoucherTypeConfiguration : IEntityTypeConfiguration<VoucherType>
{
    public void Configure(EntityTypeBuilder<VoucherType> builder)
    {
        builder.ToTable("VoucherTypes");
        builder.HasKey(v => v.Id);

        builder.Property(v => v.Name).IsRequired().HasMaxLength(100);

        // Two voucher types in the same company cannot share a name. This index has no IsDeleted
        // filter, so a soft-deleted type still holds its name.
        builder.HasIndex(v => new { v.CompanyId, v.Name }).IsUnique();

        // Restrict blocks deleting a company that still owns voucher types.
        builder.HasOne<Domain.Entities.Accounting.Company>()
            .WithMany()
            .HasForeignKey(v => v.CompanyId)
            .OnDelete(DeleteBehavior.Restrict);

        // DefaultLedgerId is nullable — a voucher type can exist without a default ledger assigned yet.
        // OnDelete is SetNull so that if the ledger is deleted, the voucher type is not orphaned.
        builder.HasOne<Domain.Entities.Accounting.Ledger>()
            .WithMany()
            .HasForeignKey(v => v.DefaultLedgerId)
            .OnDelete(DeleteBehavior.SetNull);

        // Abbreviation allows at most 10 characters; longer values fail on save.
        builder.Property(v => v.Abbreviation).HasMaxLength(10);
        builder.Property(v => v.PrintTitle).HasMaxLength(100);
        builder.Property(v => v.Declaration).HasMaxLength(1000);
        builder.Property(v => v.Jurisdiction).HasMaxLength(100);

        builder.Ignore(v => v.DomainEvents);
    }
}
