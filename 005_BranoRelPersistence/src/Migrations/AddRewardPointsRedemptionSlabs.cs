/*
 * Creates the RewardPointsRedemptionSlabs table, which maps a company's MinPoints threshold to a
 * RupeesPerPoint rate. It is guarded so the CREATE is skipped when the table already exists.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261002160000_AddRewardPointsRedemptionSlabs")]
    public class AddRewardPointsRedemptionSlabs : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MinPoints is INT, so thresholds are whole points. The unique (CompanyId, MinPoints)
            // index lets each company hold one slab per threshold, and soft-deleted rows still
            // count. RupeesPerPoint keeps four decimal places, so 0.25 is stored as 0.2500.
            migrationBuilder.Sql(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = N'RewardPointsRedemptionSlabs')
BEGIN
    CREATE TABLE [dbo].[RewardPointsRedemptionSlabs] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
        [MinPoints] INT NOT NULL,
        [RupeesPerPoint] DECIMAL(18,4) NOT NULL,
        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_RewardPointsRedemptionSlabs_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_RewardPointsRedemptionSlabs_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] DATETIMEOFFSET NULL,
        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
        CONSTRAINT [PK_RewardPointsRedemptionSlabs] PRIMARY KEY CLUSTERED ([Id]),
        CONSTRAINT [FK_RewardPointsRedemptionSlabs_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [Companies] ([Id]) ON DELETE NO ACTION
    );
    CREATE UNIQUE NONCLUSTERED INDEX [IX_RewardPointsRedemptionSlabs_CompanyId_MinPoints] ON [dbo].[RewardPointsRedemptionSlabs] ([CompanyId], [MinPoints]);
END
");
        }

        /// <summary>
        /// Down leaves the table and its slabs in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
