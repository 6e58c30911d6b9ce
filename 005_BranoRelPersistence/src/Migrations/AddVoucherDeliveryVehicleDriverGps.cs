/*
 * Adds four nullable nvarchar(max) columns to Vouchers for the delivery vehicle number, driver
 * name, driver phone number and GPS tracking id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations;

/// <summary>Adds delivery vehicle number, driver details and GPS tracking id columns to Vouchers.</summary>
[DbContext(typeof(Context.ApplicationDbContext))]
[Migration("20260929110000_AddVoucherDeliveryVehicleDriverGps")]
public class AddVoucherDeliveryVehicleDriverGps : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each column has its own COL_LENGTH check, so a database that already holds some of them
        // receives only the missing ones. Existing vouchers get NULL in each new column.
        migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Vouchers', N'DeliveryVehicleNumber') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [DeliveryVehicleNumber] nvarchar(max) NULL;

IF COL_LENGTH(N'dbo.Vouchers', N'DriverName') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [DriverName] nvarchar(max) NULL;

IF COL_LENGTH(N'dbo.Vouchers', N'DriverPhoneNumber') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [DriverPhoneNumber] nvarchar(max) NULL;

IF COL_LENGTH(N'dbo.Vouchers', N'GpsTrackingId') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [GpsTrackingId] nvarchar(max) NULL;
");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Columns are intentionally kept on rollback.
    }
}
