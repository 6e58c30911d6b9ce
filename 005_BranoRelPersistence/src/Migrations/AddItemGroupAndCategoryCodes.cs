/*
 * Adds a nullable Code column to StockItemGroups, then fills every null or blank group and
 * category code with a numbered code per company. Numbering continues after the highest existing
 * numeric code, so codes already in use are kept and new ones do not collide with them.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261121180000_AddItemGroupAndCategoryCodes")]
    public class AddItemGroupAndCategoryCodes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.StockItemGroups', N'Code') IS NULL
    ALTER TABLE [dbo].[StockItemGroups] ADD [Code] nvarchar(50) NULL;
");

            // EXEC compiles the inner statements only when they run, after the previous batch has
            // added Code. For each company, mx takes the largest number after the prefix: IG0005
            // gives 5, and IGX1 is skipped. Null or whitespace codes get that number plus their
            // position by Name, so with IG0005 present, groups Alpha and Beta become IG0006 and
            // IG0007. Numbers under 10000 are padded to four digits (123 gives 0123), and larger
            // ones print in full.
            migrationBuilder.Sql(@"
EXEC(N'
;WITH mx AS (
    SELECT [CompanyId], MAX(TRY_CAST(SUBSTRING([Code], 3, 9) AS int)) AS [M]
    FROM [dbo].[StockItemGroups]
    WHERE [Code] LIKE N''IG[0-9]%'' AND TRY_CAST(SUBSTRING([Code], 3, 9) AS int) IS NOT NULL
    GROUP BY [CompanyId]),
n AS (
    SELECT g.[Id], ISNULL(mx.[M], 0) + ROW_NUMBER() OVER (PARTITION BY g.[CompanyId] ORDER BY g.[Name]) AS [V]
    FROM [dbo].[StockItemGroups] g LEFT JOIN mx ON mx.[CompanyId] = g.[CompanyId]
    WHERE g.[Code] IS NULL OR LTRIM(RTRIM(g.[Code])) = N'''')
UPDATE g SET [Code] = N''IG'' + CASE WHEN n.[V] < 10000 THEN RIGHT(N''000'' + CAST(n.[V] AS nvarchar(10)), 4) ELSE CAST(n.[V] AS nvarchar(10)) END
FROM [dbo].[StockItemGroups] g JOIN n ON n.[Id] = g.[Id];

;WITH mx AS (
    SELECT [CompanyId], MAX(TRY_CAST(SUBSTRING([Code], 4, 9) AS int)) AS [M]
    FROM [dbo].[StockCategories]
    WHERE [Code] LIKE N''CAT[0-9]%'' AND TRY_CAST(SUBSTRING([Code], 4, 9) AS int) IS NOT NULL
    GROUP BY [CompanyId]),
n AS (
    SELECT c.[Id], ISNULL(mx.[M], 0) + ROW_NUMBER() OVER (PARTITION BY c.[CompanyId] ORDER BY c.[Name]) AS [V]
    FROM [dbo].[StockCategories] c LEFT JOIN mx ON mx.[CompanyId] = c.[CompanyId]
    WHERE c.[Code] IS NULL OR LTRIM(RTRIM(c.[Code])) = N'''')
UPDATE c SET [Code] = N''CAT'' + CASE WHEN n.[V] < 10000 THEN RIGHT(N''000'' + CAST(n.[V] AS nvarchar(10)), 4) ELSE CAST(n.[V] AS nvarchar(10)) END
FROM [dbo].[StockCategories] c JOIN n ON n.[Id] = c.[Id];
');
");
        }

        /// <summary>
        /// Only the group Code column is dropped, so StockCategories keeps the codes written by Up.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.StockItemGroups', N'Code') IS NOT NULL ALTER TABLE [dbo].[StockItemGroups] DROP COLUMN [Code];
");
        }
    }
}
