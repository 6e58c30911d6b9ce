/*
 * Creates the RouteCollections table when it is missing and drops it on Down. One row holds a
 * collection's header, its hand-over fields and its lines, which are serialized into LinesJson.
 * Only CompanyId has a foreign key; the branch, route, load sheet, cash ledger and receipt voucher
 * ids are stored without database checks.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Route collection — customers' dues gathered along a route and handed to the cashier at the end of the day. The whole entity lands in one table; a narrower ReceiptVoucherNumber column is widened to nvarchar(50).</summary>
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261128120000_AddRouteCollections")]
    public class AddRouteCollections : Migration
    {
        /// <summary>
        /// Up runs two steps in order. The guarded CREATE TABLE comes first, then a width check on
        /// ReceiptVoucherNumber. The check runs whether or not the table was just created, so a
        /// table created earlier with a narrower column is brought up to nvarchar(50).
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Number is unique per company, so inserting a second collection with the same number
            // fails. COL_LENGTH returns bytes, two per nvarchar character. An nvarchar(30) column
            // gives 60, which is under 100, so it is altered; a freshly created nvarchar(50)
            // column gives exactly 100 and is left alone.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[RouteCollections]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[RouteCollections] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [BranchId] uniqueidentifier NULL,
        [Number] nvarchar(30) NOT NULL,
        [CollectionDate] date NOT NULL,
        [Status] int NOT NULL,
        [RouteId] uniqueidentifier NULL,
        [RouteName] nvarchar(100) NULL,
        [LoadSheetId] uniqueidentifier NULL,
        [LoadSheetNumber] nvarchar(30) NULL,
        [CollectorName] nvarchar(100) NOT NULL,
        [CollectorPhone] nvarchar(20) NULL,
        [Remarks] nvarchar(500) NULL,
        [CashLedgerId] uniqueidentifier NOT NULL,
        [ReceiptVoucherId] uniqueidentifier NULL,
        [ReceiptVoucherNumber] nvarchar(50) NULL,
        [CustomerCount] int NOT NULL,
        [TotalAmount] decimal(18,2) NOT NULL,
        [LinesJson] nvarchar(max) NOT NULL,
        [HandedOverAtUtc] datetimeoffset NULL,
        [HandedOverTo] nvarchar(100) NULL,
        [HandedOverAmount] decimal(18,2) NULL,
        [HandOverNote] nvarchar(500) NULL,
        [CancelReason] nvarchar(500) NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_RouteCollections_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_RouteCollections] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_RouteCollections_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE UNIQUE NONCLUSTERED INDEX [UX_RouteCollections_CompanyId_Number] ON [dbo].[RouteCollections] ([CompanyId], [Number]);
    CREATE NONCLUSTERED INDEX [IX_RouteCollections_CompanyId_CollectionDate] ON [dbo].[RouteCollections] ([CompanyId], [CollectionDate]);
END
IF COL_LENGTH(N'dbo.RouteCollections', N'ReceiptVoucherNumber') IS NOT NULL AND COL_LENGTH(N'dbo.RouteCollections', N'ReceiptVoucherNumber') < 100
    ALTER TABLE [dbo].[RouteCollections] ALTER COLUMN [ReceiptVoucherNumber] nvarchar(50) NULL;
");
        }

        /// <summary>
        /// Dropping the table removes both of its indexes and the foreign key.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("IF OBJECT_ID(N'[dbo].[RouteCollections]', N'U') IS NOT NULL DROP TABLE [dbo].[RouteCollections];");
        }
    }
}
