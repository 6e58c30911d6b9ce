/*
 * Creates the Salesmen master table for per-company salespeople, with a name, an optional code,
 * contact fields and an active flag, plus a unique index on company and name. Nothing runs if a
 * table named Salesmen already exists.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260925100000_AddSalesmenMaster")]
    /// <inheritdoc />
    public partial class AddSalesmenMaster : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IsActive defaults to 1 and IsDeleted to 0, so an insert that omits them produces an
            // active, live salesman. The foreign key has no ON DELETE clause, which SQL Server
            // treats as NO ACTION. The unique index also covers soft-deleted rows, so two salesmen
            // in one company cannot share a name even if one is deleted. Code has no uniqueness
            // rule.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'Salesmen')
BEGIN
    CREATE TABLE [dbo].[Salesmen] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [Name] NVARCHAR(200) NOT NULL,
        [Code] NVARCHAR(50) NULL,
        [PhoneNumber] NVARCHAR(50) NULL,
        [Email] NVARCHAR(200) NULL,
        [IsActive] BIT NOT NULL CONSTRAINT [DF_Salesmen_IsActive] DEFAULT (1),
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_Salesmen_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_Salesmen_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_Salesmen] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_Salesmen_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_Salesmen_CompanyId_Name] ON [dbo].[Salesmen] ([CompanyId], [Name]);
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
