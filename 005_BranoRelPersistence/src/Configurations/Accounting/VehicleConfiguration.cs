/*
 * Maps the Vehicle entity to the Vehicles table for Entity Framework Core. It sets the key and
 * string length limits, keeps registration numbers unique per company among rows not marked
 * deleted, and links each vehicle to a Company.
 */
using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BranoRel.Persistence.Configurations.Accounting;

public class VehicleConfiguration : IEntityTypeConfiguration<Vehicle>
{
    public void Configure(EntityTypeBuilder<Vehicle> builder)
    {
        builder.ToTable("Vehicles");

        builder.HasKey(v => v.Id);

        // Registration numbers become a NOT NULL column of at most 15 characters.
        builder.Property(v => v.RegistrationNumber)
            .IsRequired()
            .HasMaxLength(15);

        builder.Property(v => v.VehicleType)
            .HasMaxLength(50);

        builder.Property(v => v.GpsDeviceId)
            .HasMaxLength(100);

        builder.Property(v => v.GpsProvider)
            .HasMaxLength(100);

        builder.Property(v => v.TrackingUrlTemplate)
            .HasMaxLength(500);

        // Unique filtered index: non-deleted vehicles must have unique RegistrationNumber per company
        builder.HasIndex(v => new { v.CompanyId, v.RegistrationNumber })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0")
            .HasDatabaseName("UX_Vehicles_CompanyId_RegistrationNumber");

        // Restrict makes the database reject deleting a Company that still has vehicles, instead
        // of removing them with it.
        builder.HasOne<Domain.Entities.Accounting.Company>()
            .WithMany()
            .HasForeignKey(v => v.CompanyId)
            .OnDelete(DeleteBehavior.Restrict);

        // DomainEvents is left out of the model, so it gets no column.
        builder.Ignore(v => v.DomainEvents);
    }
}
