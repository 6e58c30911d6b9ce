/*
 * Creates the NetworkStockSnapshots table when it is missing and drops it on Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261123150000_AddNetworkStockSnapshots")]
    public class AddNetworkStockSnapshots : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique index on CompanyId allows a single snapshot row per company, so storing a
            // newer snapshot means updating that row or deleting it first. PayloadJson is
            // nvarchar(max), with no length limit. GeneratedAtUtc and ReceivedAtUtc have no
            // defaults and must be set on insert.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[NetworkStockSnapshots]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[NetworkStockSnapshots] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [PayloadJson] nvarchar(max) NOT NULL,
        [GeneratedAtUtc] datetime2 NOT NULL,
        [ReceivedAtUtc] datetime2 NOT NULL,
        CONSTRAINT [PK_NetworkStockSnapshots] PRIMARY KEY CLUSTERED ([Id] ASC)
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_NetworkStockSnapshots_CompanyId] ON [dbo].[NetworkStockSnapshots] ([CompanyId]);
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"IF OBJECT_ID(N'[dbo].[NetworkStockSnapshots]', N'U') IS NOT NULL DROP TABLE [dbo].[NetworkStockSnapshots];");
        }
    }
}
