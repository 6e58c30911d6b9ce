/*
 * Brings the SQL Server schema in line with the model. It adds columns to MonthlyTargets,
 * MonthlyTargetItems and TallySyncConfigurations, each behind a COL_LENGTH check, and then
 * converts SyncMethod from int to text if it is still int. Each step is its own Sql batch that
 * checks the catalog first, so running it again changes nothing.
 */
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260919120000_ReconcileTallySyncScheduleAndTargetColumns")]
    public partial class ReconcileTallySyncScheduleAndTargetColumns : Migration
    {
        /// <summary>
        /// For SyncMethod, the bound default constraint is dropped before ALTER COLUMN. The UPDATE
        /// then runs through EXEC as a separate batch after the type change. A stored 1 becomes
        /// HotFolder, 2 becomes Both, and any other value, such as 0, becomes DirectHttp.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Adds the monthly-target and Tally-sync-config columns only where they are missing.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.MonthlyTargets', N'CustomOverheadsJson') IS NULL
    ALTER TABLE [dbo].[MonthlyTargets] ADD [CustomOverheadsJson] nvarchar(max) NULL;
");
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.MonthlyTargets', N'ElectricityLedgerId') IS NULL
    ALTER TABLE [dbo].[MonthlyTargets] ADD [ElectricityLedgerId] uniqueidentifier NULL;
");
            // The named default fills existing rows with 0, which lets a NOT NULL column be added
            // to a table that already has rows.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.MonthlyTargetItems', N'AvgCostRate') IS NULL
    ALTER TABLE [dbo].[MonthlyTargetItems] ADD [AvgCostRate] decimal(18,4) NOT NULL CONSTRAINT [DF_MonthlyTargetItems_AvgCostRate] DEFAULT (0);
");
            // Existing rows read Interval after this, while DailySyncTime below stays NULL for
            // them.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.TallySyncConfigurations', N'SyncScheduleType') IS NULL
    ALTER TABLE [dbo].[TallySyncConfigurations] ADD [SyncScheduleType] nvarchar(20) NOT NULL CONSTRAINT [DF_TallySyncConfigurations_SyncScheduleType] DEFAULT (N'Interval');
");
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.TallySyncConfigurations', N'DailySyncTime') IS NULL
    ALTER TABLE [dbo].[TallySyncConfigurations] ADD [DailySyncTime] nvarchar(10) NULL;
");
            // Converts an int SyncMethod column to text and maps the old numbers.
            migrationBuilder.Sql(@"
IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.TallySyncConfigurations') AND name = N'SyncMethod' AND system_type_id = TYPE_ID(N'int'))
BEGIN
    DECLARE @df sysname;
    SELECT @df = d.name FROM sys.default_constraints d
        JOIN sys.columns c ON c.object_id = d.parent_object_id AND c.column_id = d.parent_column_id
        WHERE d.parent_object_id = OBJECT_ID(N'dbo.TallySyncConfigurations') AND c.name = N'SyncMethod';
    IF @df IS NOT NULL EXEC(N'ALTER TABLE [dbo].[TallySyncConfigurations] DROP CONSTRAINT [' + @df + N']');
    ALTER TABLE [dbo].[TallySyncConfigurations] ALTER COLUMN [SyncMethod] nvarchar(50) NOT NULL;
    EXEC(N'UPDATE [dbo].[TallySyncConfigurations] SET [SyncMethod] = CASE [SyncMethod] WHEN N''1'' THEN N''HotFolder'' WHEN N''2'' THEN N''Both'' ELSE N''DirectHttp'' END');
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
