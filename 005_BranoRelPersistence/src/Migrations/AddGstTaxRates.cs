/*
 * Creates the GstTaxRates table when it is missing, tied to Companies by a foreign key, and drops
 * it on Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Adds the GST slabs a company trades in, one rate percent per company among the rows not deleted.</summary>
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261127090000_AddGstTaxRates")]
    public class AddGstTaxRates : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The filtered unique index covers only rows with IsDeleted = 0. A company therefore
            // cannot hold two live rows with the same RatePercent, yet a soft-deleted 18.00 does
            // not block adding 18.00 again. IsActive is outside the filter, so an inactive live
            // row still blocks a duplicate. decimal(5,2) holds values up to 999.99. IsActive and
            // IsDeleted default to 1 and 0 when an insert leaves them out.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[GstTaxRates]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[GstTaxRates] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [RatePercent] decimal(5,2) NOT NULL,
        [Description] nvarchar(100) NULL,
        [IsActive] bit NOT NULL CONSTRAINT [DF_GstTaxRates_IsActive] DEFAULT (1),
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_GstTaxRates_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_GstTaxRates] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_GstTaxRates_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE UNIQUE NONCLUSTERED INDEX [UX_GstTaxRates_CompanyId_RatePercent] ON [dbo].[GstTaxRates] ([CompanyId], [RatePercent]) WHERE [IsDeleted] = 0;
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes the filtered index and the foreign key with it.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'[dbo].[GstTaxRates]', N'U') IS NOT NULL DROP TABLE [dbo].[GstTaxRates];");
        }
    }
}
