/*
 * Adds optional number prefix and suffix columns to Branches and BranchSyncIdentities, then gives
 * branches a starting prefix built from their branch code. Each ALTER is guarded by a
 * table-existence check and a COL_LENGTH check, so reruns and partly migrated databases skip
 * whatever already exists. The backfill runs as a second SQL command after the columns are added.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261030180000_AddBranchNumberSeries")]
    /// <inheritdoc />
    public class AddBranchNumberSeries : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH returns NULL when the column is missing, and also when the table is
            // missing. The outer OBJECT_ID checks make each table's block a no-op on a database
            // without that table. All new columns are nullable, so existing rows get NULL and no
            // default is needed.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[Branches]', N'U') IS NOT NULL
                BEGIN
                    IF COL_LENGTH(N'dbo.Branches', N'NumberPrefix') IS NULL
                        ALTER TABLE [dbo].[Branches] ADD [NumberPrefix] nvarchar(20) NULL;
                    IF COL_LENGTH(N'dbo.Branches', N'NumberSuffix') IS NULL
                        ALTER TABLE [dbo].[Branches] ADD [NumberSuffix] nvarchar(20) NULL;
                END;

                IF OBJECT_ID(N'[dbo].[BranchSyncIdentities]', N'U') IS NOT NULL
                BEGIN
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'NumberPrefix') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [NumberPrefix] nvarchar(20) NULL;
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'NumberSuffix') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [NumberSuffix] nvarchar(20) NULL;
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'AppliedNumberPrefix') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [AppliedNumberPrefix] nvarchar(20) NULL;
                    IF COL_LENGTH(N'dbo.BranchSyncIdentities', N'AppliedNumberSuffix') IS NULL
                        ALTER TABLE [dbo].[BranchSyncIdentities] ADD [AppliedNumberSuffix] nvarchar(20) NULL;
                END;
                """);

            // The UPDATE is passed to EXEC as a string, so it is compiled only after the guard
            // finds the column. Quotes inside it are doubled, and N''/'' yields '/'. Only
            // non-headquarters rows whose prefix and suffix are both NULL are changed, so values
            // that already exist are kept. Under binary collation, the NOT LIKE pattern rejects
            // any code holding a character outside A-Z, 0-9 and '-'. For example, code 'ab-12x9'
            // becomes 'AB-12X9', LEFT keeps 'AB-12X' and the prefix is 'AB-12X/'. A code
            // containing a space stays NULL.
            migrationBuilder.Sql(
                """
                IF COL_LENGTH(N'dbo.Branches', N'NumberPrefix') IS NOT NULL
                    EXEC(N'UPDATE [dbo].[Branches]
                           SET [NumberPrefix] = LEFT(UPPER([BranchCode]), 6) + N''/''
                           WHERE [IsHeadquarters] = 0 AND [NumberPrefix] IS NULL AND [NumberSuffix] IS NULL
                             AND LEN([BranchCode]) > 0 AND UPPER([BranchCode]) NOT LIKE N''%[^A-Z0-9-]%'' COLLATE Latin1_General_BIN;');
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
