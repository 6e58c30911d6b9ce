/*
 * Creates the HqBranchVouchers table, which holds one voucher payload per company and voucher,
 * with its branch, checksum, revision and delivery state, plus two indexes. The whole block is
 * skipped if the table already exists, and the indexes are only created together with the table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261108120000_AddHqBranchVouchers")]
    /// <inheritdoc />
    public class AddHqBranchVouchers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Revision starts at 1 and Attempts at 0 when an insert leaves them out. Amount is
            // decimal(18,2), so SQL Server rounds a value such as 12.345 to 12.35 when it is
            // stored. PayloadJson is nvarchar(max) and NOT NULL, so every row must carry a
            // payload, even an empty string.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[HqBranchVouchers]', N'U') IS NULL
                BEGIN
                    CREATE TABLE [dbo].[HqBranchVouchers] (
                        [Id] uniqueidentifier NOT NULL,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [BranchId] uniqueidentifier NOT NULL,
                        [VoucherId] uniqueidentifier NOT NULL,
                        [VoucherNumber] nvarchar(100) NOT NULL,
                        [VoucherTypeName] nvarchar(150) NOT NULL,
                        [VoucherDate] date NOT NULL,
                        [Amount] decimal(18,2) NOT NULL,
                        [PayloadJson] nvarchar(max) NOT NULL,
                        [ChecksumSha256] nvarchar(100) NOT NULL,
                        [Revision] int NOT NULL CONSTRAINT [DF_HqBranchVouchers_Revision] DEFAULT 1,
                        [Status] nvarchar(20) NOT NULL,
                        [Attempts] int NOT NULL CONSTRAINT [DF_HqBranchVouchers_Attempts] DEFAULT 0,
                        [LastError] nvarchar(2000) NULL,
                        [DeliveredAtUtc] datetimeoffset NULL,
                        [AppliedAtUtc] datetimeoffset NULL,
                        [BranchVoucherNumber] nvarchar(100) NULL,
                        [CreatedAtUtc] datetimeoffset NOT NULL,
                        [CreatedByUserId] uniqueidentifier NULL,
                        [LastModifiedAtUtc] datetimeoffset NULL,
                        [LastModifiedByUserId] uniqueidentifier NULL,
                        [IsDeleted] bit NOT NULL CONSTRAINT [DF_HqBranchVouchers_IsDeleted] DEFAULT 0,
                        [DeletedAtUtc] datetimeoffset NULL,
                        [DeletedByUserId] uniqueidentifier NULL,
                        CONSTRAINT [PK_HqBranchVouchers] PRIMARY KEY CLUSTERED ([Id] ASC)
                    );
                    CREATE UNIQUE NONCLUSTERED INDEX [IX_HqBranchVouchers_CompanyId_VoucherId] ON [dbo].[HqBranchVouchers] ([CompanyId], [VoucherId]);
                    CREATE NONCLUSTERED INDEX [IX_HqBranchVouchers_CompanyId_BranchId_Status] ON [dbo].[HqBranchVouchers] ([CompanyId], [BranchId], [Status]);
                END
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
