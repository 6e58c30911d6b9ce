/*
 * Adds a Code column to StockItemGroups and three width columns to BarcodeGenerationSettings. It
 * then rewrites the codes of stock groups and categories into three-digit numbers that are unique
 * within each company. Finally it switches existing EAN-13 and Code-128 settings to the
 * Combination strategy. The column additions must run first, because the renumbering reads and
 * writes Code on StockItemGroups.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261122100000_NumericMasterCodesAndBarcodeWidths")]
    public class NumericMasterCodesAndBarcodeWidths : Migration
    {
        /// <summary>
        /// Builds one dynamic batch for a table and its code letters, run through EXEC so the
        /// statements are compiled only when executed; quotes inside are doubled for that reason.
        /// Five updates run in order. First, letter codes and then plain numbers are rewritten to
        /// three digits. Next, anything not three digits, and '000', becomes NULL; AND binds before
        /// OR in that filter. Then duplicates within a company lose their code, except the first by
        /// IsDeleted, Name and Id, so live rows keep theirs. Last, NULL codes get the company's
        /// highest code plus their row number.
        /// </summary>
        private static string RenumberSql(string table, string letters) => @"
EXEC(N'
-- Automatic codes of the first version (IG0007 / CAT0007) and plain numbers -> 3 digits.
UPDATE [dbo].[" + table + @"] SET [Code] = RIGHT(N''00'' + CAST(TRY_CAST(SUBSTRING(LTRIM(RTRIM([Code])), " + (letters.Length + 1) + @", 9) AS int) AS nvarchar(10)), 3)
WHERE LTRIM(RTRIM([Code])) LIKE N''" + letters + @"[0-9]%'' AND LTRIM(RTRIM([Code])) NOT LIKE N''" + letters + @"%[^0-9]%''
  AND TRY_CAST(SUBSTRING(LTRIM(RTRIM([Code])), " + (letters.Length + 1) + @", 9) AS int) BETWEEN 1 AND 999;

UPDATE [dbo].[" + table + @"] SET [Code] = RIGHT(N''00'' + CAST(TRY_CAST(LTRIM(RTRIM([Code])) AS int) AS nvarchar(10)), 3)
WHERE LTRIM(RTRIM([Code])) <> N'''' AND LTRIM(RTRIM([Code])) NOT LIKE N''%[^0-9]%'' AND LEN(LTRIM(RTRIM([Code]))) <= 9
  AND TRY_CAST(LTRIM(RTRIM([Code])) AS int) BETWEEN 1 AND 999;

-- Anything else is cleared, and so is a repeat of a code another master of the company already has.
UPDATE [dbo].[" + table + @"] SET [Code] = NULL WHERE [Code] IS NOT NULL AND [Code] NOT LIKE N''[0-9][0-9][0-9]'' OR [Code] = N''000'';

;WITH d AS (SELECT [Id], ROW_NUMBER() OVER (PARTITION BY [CompanyId], [Code] ORDER BY [IsDeleted], [Name], [Id]) AS [Rn]
            FROM [dbo].[" + table + @"] WHERE [Code] IS NOT NULL)
UPDATE t SET [Code] = NULL FROM [dbo].[" + table + @"] t JOIN d ON d.[Id] = t.[Id] WHERE d.[Rn] > 1;

-- The next free numbers for the rest.
;WITH mx AS (SELECT [CompanyId], MAX(CAST([Code] AS int)) AS [M] FROM [dbo].[" + table + @"] WHERE [Code] IS NOT NULL GROUP BY [CompanyId]),
n AS (SELECT t.[Id], ISNULL(mx.[M], 0) + ROW_NUMBER() OVER (PARTITION BY t.[CompanyId] ORDER BY t.[IsDeleted], t.[Name], t.[Id]) AS [V]
      FROM [dbo].[" + table + @"] t LEFT JOIN mx ON mx.[CompanyId] = t.[CompanyId] WHERE t.[Code] IS NULL)
UPDATE t SET [Code] = RIGHT(N''00'' + CAST(n.[V] AS nvarchar(10)), 3)
FROM [dbo].[" + table + @"] t JOIN n ON n.[Id] = t.[Id] WHERE n.[V] <= 999;
');
";

        /// <summary>
        /// Up runs three stages in order: columns, renumbering, then barcode settings. For EAN-13,
        /// the item width fills what is left of the 12 digits before the check digit, after the
        /// prefix and the two 3-digit codes. A 3-digit prefix leaves 3 and a 2-digit prefix leaves
        /// 4. Prefixes outside 2 to 5 characters keep their strategy, and Code-128 rows get an item
        /// width of 4.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each ADD runs only when its column is absent. The three width columns default to 3,
            // which fills existing settings rows.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.StockItemGroups', N'Code') IS NULL
    ALTER TABLE [dbo].[StockItemGroups] ADD [Code] nvarchar(50) NULL;
IF COL_LENGTH(N'dbo.BarcodeGenerationSettings', N'GroupCodeWidth') IS NULL
    ALTER TABLE [dbo].[BarcodeGenerationSettings] ADD [GroupCodeWidth] int NOT NULL CONSTRAINT [DF_BarcodeGenerationSettings_GroupCodeWidth] DEFAULT (3);
IF COL_LENGTH(N'dbo.BarcodeGenerationSettings', N'CategoryCodeWidth') IS NULL
    ALTER TABLE [dbo].[BarcodeGenerationSettings] ADD [CategoryCodeWidth] int NOT NULL CONSTRAINT [DF_BarcodeGenerationSettings_CategoryCodeWidth] DEFAULT (3);
IF COL_LENGTH(N'dbo.BarcodeGenerationSettings', N'ItemCodeWidth') IS NULL
    ALTER TABLE [dbo].[BarcodeGenerationSettings] ADD [ItemCodeWidth] int NOT NULL CONSTRAINT [DF_BarcodeGenerationSettings_ItemCodeWidth] DEFAULT (3);
");
            // Group codes lose the IG letters: for example, ' IG5 ' trims to 'IG5' and becomes
            // '005'. A code of 1000 or more falls outside 1 to 999 and is cleared. It is then
            // renumbered after the company's highest remaining code: if the highest is 012 and
            // three rows were cleared, they get 013, 014 and 015. Any number past 999 stays NULL.
            migrationBuilder.Sql(RenumberSql("StockItemGroups", "IG"));
            // Categories go through the same pass with CAT. StockCategories must already have a
            // Code column, since only StockItemGroups gets one added here.
            migrationBuilder.Sql(RenumberSql("StockCategories", "CAT"));

            // Existing EAN-13 and Code-128 settings move to the group-3, category-3, item combination.
            migrationBuilder.Sql(@"
EXEC(N'
UPDATE [dbo].[BarcodeGenerationSettings]
SET [Strategy] = N''Combination'', [GroupCodeWidth] = 3, [CategoryCodeWidth] = 3, [ItemCodeWidth] = 12 - LEN([Prefix]) - 6
WHERE [Symbology] = N''EAN-13'' AND [Strategy] <> N''Combination'' AND LEN([Prefix]) BETWEEN 2 AND 5;

UPDATE [dbo].[BarcodeGenerationSettings]
SET [Strategy] = N''Combination'', [GroupCodeWidth] = 3, [CategoryCodeWidth] = 3, [ItemCodeWidth] = 4
WHERE [Symbology] = N''Code-128'' AND [Strategy] <> N''Combination'';
');
");
        }

        /// <summary>
        /// Down is empty, so rolling back leaves the added columns, the rewritten codes and the
        /// changed strategies as they are.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
