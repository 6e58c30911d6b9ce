/*
 * Adds a nullable EligibleAccountGroupId column to RewardPointsSettings when it is missing; no
 * foreign key or index is created for it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261001170000_AddRewardPointsAccountGroupFilter")]
    public class AddRewardPointsAccountGroupFilter : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.RewardPointsSettings', N'EligibleAccountGroupId') IS NULL
    ALTER TABLE [dbo].[RewardPointsSettings] ADD [EligibleAccountGroupId] uniqueidentifier NULL;
");
        }

        /// <summary>
        /// Rollback does nothing, so the column stays after Down.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
