/*
 * Creates the CashDenominations table, holding for each company and date a count per note and coin
 * value, stored TotalAmount, ClosingCash and Difference amounts, remarks, and audit and
 * soft-delete columns. Up creates the table only when it is absent. Down drops it only when it is
 * present, so either can run against a database already in the target state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261006153000_AddCashDenominations")]
    public class AddCashDenominations : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The UNIQUE (CompanyId, Date) constraint is not filtered on IsDeleted, so a
            // soft-deleted row still blocks a second row for the same company and date. Id has no
            // default, so every insert must supply it, while counts and amounts fall back to 0
            // when omitted. ON DELETE CASCADE removes a company's rows when that company row is
            // deleted. The nonclustered index is inside the same BEGIN block, so it is created
            // only together with the table.
            migrationBuilder.Sql("""
                IF OBJECT_ID(N'dbo.CashDenominations', N'U') IS NULL
                BEGIN
                    CREATE TABLE [dbo].[CashDenominations] (
                        [Id] uniqueidentifier NOT NULL PRIMARY KEY,
                        [CompanyId] uniqueidentifier NOT NULL,
                        [Date] date NOT NULL,
                        [Notes2000] int NOT NULL DEFAULT 0,
                        [Notes500] int NOT NULL DEFAULT 0,
                        [Notes200] int NOT NULL DEFAULT 0,
                        [Notes100] int NOT NULL DEFAULT 0,
                        [Notes50] int NOT NULL DEFAULT 0,
                        [Notes20] int NOT NULL DEFAULT 0,
                        [Notes10] int NOT NULL DEFAULT 0,
                        [Notes5] int NOT NULL DEFAULT 0,
                        [Coins2] int NOT NULL DEFAULT 0,
                        [Coins1] int NOT NULL DEFAULT 0,
                        [TotalAmount] decimal(18,2) NOT NULL DEFAULT 0,
                        [ClosingCash] decimal(18,2) NOT NULL DEFAULT 0,
                        [Difference] decimal(18,2) NOT NULL DEFAULT 0,
                        [Remarks] nvarchar(500) NULL,
                        [CreatedAtUtc] datetimeoffset NOT NULL DEFAULT SYSUTCDATETIME(),
                        [LastModifiedAtUtc] datetimeoffset NULL,
                        [CreatedByUserId] uniqueidentifier NULL,
                        [LastModifiedByUserId] uniqueidentifier NULL,
                        [IsDeleted] bit NOT NULL DEFAULT 0,
                        [DeletedAtUtc] datetimeoffset NULL,
                        [DeletedByUserId] uniqueidentifier NULL,
                        CONSTRAINT [UQ_CashDenominations_Company_Date] UNIQUE ([CompanyId], [Date]),
                        CONSTRAINT [FK_CashDenominations_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id]) ON DELETE CASCADE
                    );

                    CREATE NONCLUSTERED INDEX [IX_CashDenominations_CompanyId_Date] ON [dbo].[CashDenominations] ([CompanyId], [Date]);
                END
                """);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("""
                IF OBJECT_ID(N'dbo.CashDenominations', N'U') IS NOT NULL
                    DROP TABLE [dbo].[CashDenominations];
                """);
        }
    }
}
