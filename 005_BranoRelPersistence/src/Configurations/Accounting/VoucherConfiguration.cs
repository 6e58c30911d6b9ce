using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BranoRel.Persistence.Configurations.Accounting;

public class VoucherConfiguration : IEntityTypeConfiguration<Voucher>
{
    public void Configure(EntityTypeBuilder<Voucher> builder)
    {
        builder.ToTable("Vouchers");
        builder.HasKey(v => v.Id);

        builder.Property(v => v.VoucherNumber).IsRequired().HasMaxLength(50);
        builder.Property(v => v.Narration).HasMaxLength(1000);

        // E-invoicing columns
        builder.Property(v => v.Irn).HasMaxLength(100);
        builder.Property(v => v.IrnAckNo).HasMaxLength(50);
        // The QR payload has no length cap, so it is stored as nvarchar(max).
        builder.Property(v => v.IrnQrCode).HasColumnType("nvarchar(max)");

        // Buyer ship-to columns — null-safe for all existing vouchers
        builder.Property(v => v.BuyerName).HasMaxLength(200);
        builder.Property(v => v.BuyerAddress).HasColumnType("nvarchar(max)");
        builder.Property(v => v.BuyerState).HasMaxLength(100);
        builder.Property(v => v.BuyerGstin).HasMaxLength(15);

        // Consignee columns — null-safe for all existing vouchers
        builder.Property(v => v.ConsigneeName).HasMaxLength(200);
        builder.Property(v => v.ConsigneeAddress).HasColumnType("nvarchar(max)");
        builder.Property(v => v.ConsigneeState).HasMaxLength(100);
        builder.Property(v => v.ConsigneeGstin).HasMaxLength(15);

        // Address/contact columns — null-safe for all existing vouchers
        builder.Property(v => v.BuyerPincode).HasColumnType("nvarchar(max)");
        builder.Property(v => v.BuyerPhoneNumber).HasColumnType("nvarchar(max)");
        builder.Property(v => v.ConsigneePincode).HasColumnType("nvarchar(max)");
        builder.Property(v => v.ConsigneePhoneNumber).HasColumnType("nvarchar(max)");
        builder.Property(v => v.DispatchFromAddress).HasColumnType("nvarchar(max)");
        builder.Property(v => v.DispatchFromPincode).HasColumnType("nvarchar(max)");
        builder.Property(v => v.DispatchFromState).HasColumnType("nvarchar(max)");
        // Stored as an int, so reordering or renumbering the enum values changes the meaning of
        // rows already saved.
        builder.Property(v => v.DeliveryStatus).HasColumnType("int");
        builder.Property(v => v.TrackingNumber).HasColumnType("nvarchar(max)");
        builder.Property(v => v.CourierName).HasColumnType("nvarchar(max)");
        builder.Property(v => v.ExpectedDeliveryDate).HasColumnType("date");
        builder.Property(v => v.DispatchedDate).HasColumnType("date");
        builder.Property(v => v.DeliveredDate).HasColumnType("date");
        builder.Property(v => v.DeliveryNotes).HasColumnType("nvarchar(max)");
        builder.Property(v => v.DeliveryVehicleNumber).HasColumnType("nvarchar(max)");
        builder.Property(v => v.DriverName).HasColumnType("nvarchar(max)");
        builder.Property(v => v.DriverPhoneNumber).HasColumnType("nvarchar(max)");
        builder.Property(v => v.GpsTrackingId).HasColumnType("nvarchar(max)");

        // E-way bill transport columns — null-safe for all existing vouchers
        builder.Property(v => v.TransportMode).HasColumnType("nvarchar(max)");
        builder.Property(v => v.VehicleNumber).HasColumnType("nvarchar(max)");
        builder.Property(v => v.VehicleType).HasColumnType("nvarchar(max)");
        builder.Property(v => v.TransporterId).HasColumnType("nvarchar(max)");
        builder.Property(v => v.TransporterName).HasColumnType("nvarchar(max)");
        builder.Property(v => v.TransportDocNo).HasColumnType("nvarchar(max)");
        builder.Property(v => v.TransportDocDate).HasColumnType("date");
        // Two decimal places, for example 125.50 km; extra digits are rounded by the database.
        builder.Property(v => v.DistanceKm).HasColumnType("decimal(18,2)");
        builder.Property(v => v.ApplicableDate).HasColumnType("date");

        // IsRegularized — default false for new vouchers
        builder.Property(v => v.IsRegularized).HasDefaultValue(false);
        // RegularizedIntoVoucherId stores Guid? (back-ref to the authorized replacement voucher)
        builder.Property(v => v.RegularizedIntoVoucherId);

        builder.Property(v => v.PartyLedgerId);

        // FK: PartyLedgerId → Ledgers(Id)
        builder.HasOne<Domain.Entities.Accounting.Ledger>()
            .WithMany()
            .HasForeignKey(v => v.PartyLedgerId)
            .OnDelete(DeleteBehavior.Restrict);

        // Index for efficient filtering by PartyLedgerId
        builder.HasIndex(v => v.PartyLedgerId)
            .HasDatabaseName("IX_Vouchers_PartyLedgerId");

        // CashierShiftId: nullable Guid column; no FK constraint — stored as plain GUID.
        builder.Property(v => v.CashierShiftId);
        builder.Property(v => v.CashierName).HasMaxLength(100);

        // NOTE: No FK constraint on CashierShiftId — intentional.
        // The application layer is responsible for validating CashierShiftId if needed.
        
        // Index for efficient filtering by CashierShiftId
        builder.HasIndex(v => v.CashierShiftId)
            .HasDatabaseName("IX_Vouchers_CashierShiftId");

        // Restrict means a voucher type cannot be deleted while any voucher uses it.
        builder.HasOne(v => v.VoucherType)
            .WithMany()
            .HasForeignKey(v => v.VoucherTypeId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a voucher also deletes its ledger lines and item lines in the database, so no
        // line survives its voucher.
        builder.HasMany(v => v.Lines).WithOne().HasForeignKey(l => l.VoucherId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(v => v.ItemLines).WithOne().HasForeignKey(l => l.VoucherId)
            .OnDelete(DeleteBehavior.Cascade);

        // Not unique, so the same number may repeat within a company and type; uniqueness of
        // voucher numbers is not enforced here.
        builder.HasIndex(v => new { v.CompanyId, v.VoucherTypeId, v.VoucherNumber });
        // Each IdempotencyKey may appear on only one voucher, so a repeated submission with the
        // same key fails on insert instead of creating a duplicate. Under SQL Server, several rows
        // with a null key may also be rejected unless the property is required.
        builder.HasIndex(v => v.IdempotencyKey).IsUnique();

        // Covers daybook/ledger date-range + type filters and
        // InvoiceEligibilityValidator's latest-voucher-by-date query in a single seek without
        // a key lookup (INCLUDE columns avoid going back to the clustered index).
        SqlServerIndexBuilderExtensions.IncludeProperties(builder.HasIndex(v => new { v.CompanyId, v.Status, v.VoucherDate }),
            v => new { v.VoucherTypeId, v.PartyLedgerId, v.VoucherNumber, v.CreatedAtUtc, v.IsDeleted })
            .HasDatabaseName("IX_Vouchers_CompanyId_Status_VoucherDate");

        // Restrict blocks deleting a company while vouchers still reference it.
        builder.HasOne<Domain.Entities.Accounting.Company>()
            .WithMany()
            .HasForeignKey(v => v.CompanyId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.Ignore(v => v.DomainEvents);
    }
}
