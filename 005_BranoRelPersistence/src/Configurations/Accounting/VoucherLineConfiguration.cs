/*
 * Maps VoucherLine to the VoucherLines table. Each line posts a decimal(18,2) Amount to one ledger
 * and owns its bill allocations. Two covering indexes let lookups by ledger or by voucher read
 * Side and Amount from the index alone.
 */
using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BranoRel.Persistence.Configurations.Accounting;

public class VoucherLineConfiguration : IEntityTypeConfiguration<VoucherLine>
{
    public void Configure(EntityTypeBuilder<VoucherLine> builder)
    {
        builder.ToTable("VoucherLines");
        builder.HasKey(l => l.Id);

        builder.Property(l => l.Amount).HasColumnType("decimal(18,2)");
        builder.Property(l => l.Narration).HasMaxLength(500);

        // Restrict makes the database reject deleting a ledger that any line still references.
        builder.HasOne(l => l.Ledger)
            .WithMany()
            .HasForeignKey(l => l.LedgerId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a line also deletes its bill allocations.
        builder.HasMany(l => l.BillAllocations)
            .WithOne()
            .HasForeignKey(b => b.VoucherLineId)
            .OnDelete(DeleteBehavior.Cascade);

        SqlServerIndexBuilderExtensions.IncludeProperties(builder.HasIndex(l => l.LedgerId),
            l => new { l.VoucherId, l.Side, l.Amount })
            .HasDatabaseName("IX_VoucherLines_LedgerId");
        SqlServerIndexBuilderExtensions.IncludeProperties(builder.HasIndex(l => l.VoucherId),
            l => new { l.LedgerId, l.Side, l.Amount })
            .HasDatabaseName("IX_VoucherLines_VoucherId");
        
        // DomainEvents is left out of the model, so it gets no column.
        builder.Ignore(l => l.DomainEvents);
    }
}
