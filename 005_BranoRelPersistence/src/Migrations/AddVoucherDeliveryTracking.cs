/*
 * Adds seven nullable delivery columns to Vouchers: a status, tracking and courier text, three
 * dates and notes. Each ALTER is guarded on its own column, so a database that already holds some
 * of them gains only the rest.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260922160000_AddVoucherDeliveryTracking")]
    public partial class AddVoucherDeliveryTracking : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // None of the columns has a default, so existing vouchers read NULL in all seven.
            // DeliveryStatus is a plain int, and the three date columns hold dates without a time
            // of day. The text columns use nvarchar(max), so they have no declared length limit
            // below the storage maximum.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.Vouchers', N'DeliveryStatus') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [DeliveryStatus] int NULL;

IF COL_LENGTH(N'dbo.Vouchers', N'TrackingNumber') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [TrackingNumber] nvarchar(max) NULL;

IF COL_LENGTH(N'dbo.Vouchers', N'CourierName') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [CourierName] nvarchar(max) NULL;

IF COL_LENGTH(N'dbo.Vouchers', N'ExpectedDeliveryDate') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [ExpectedDeliveryDate] date NULL;

IF COL_LENGTH(N'dbo.Vouchers', N'DispatchedDate') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [DispatchedDate] date NULL;

IF COL_LENGTH(N'dbo.Vouchers', N'DeliveredDate') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [DeliveredDate] date NULL;

IF COL_LENGTH(N'dbo.Vouchers', N'DeliveryNotes') IS NULL
    ALTER TABLE [dbo].[Vouchers] ADD [DeliveryNotes] nvarchar(max) NULL;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
