/*
 * Creates the Drivers and Vehicles tables for a company, then adds their indexes. Up runs three
 * separate SQL commands in order: the two tables first, then the indexes. Each index command
 * checks that its table exists and that the index name is not yet in sys.indexes. If Companies is
 * missing, neither table is created, and the index command then finds no table and does nothing.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261029110000_AddDispatchVehiclesAndDrivers")]
    /// <inheritdoc />
    public class AddDispatchVehiclesAndDrivers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Drivers is created only if it is absent and Companies exists, because the foreign
            // key on CompanyId must reference Companies. Every driver row must therefore name an
            // existing company. IsActive defaults to 1 and IsDeleted to 0, and the server fills
            // CreatedAtUtc with SYSDATETIMEOFFSET() when an insert leaves it out.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[Drivers]', N'U') IS NULL
                   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
                BEGIN
                    CREATE TABLE [dbo].[Drivers] (
                        [Id] UNIQUEIDENTIFIER NOT NULL,
                        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
                        [Name] NVARCHAR(100) NOT NULL,
                        [PhoneNumber] NVARCHAR(20) NULL,
                        [LicenseNumber] NVARCHAR(30) NULL,
                        [IsActive] BIT NOT NULL CONSTRAINT [DF_Drivers_IsActive] DEFAULT (1),
                        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_Drivers_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
                        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
                        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
                        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
                        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_Drivers_IsDeleted] DEFAULT (0),
                        [DeletedAtUtc] DATETIMEOFFSET NULL,
                        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
                        CONSTRAINT [PK_Drivers] PRIMARY KEY CLUSTERED ([Id]),
                        CONSTRAINT [FK_Drivers_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
                    );
                END
                """);

            // Vehicles uses the same guard and Companies foreign key as Drivers. GpsEnabled
            // defaults to 0, so a vehicle has no tracking until a row sets it. The GPS and
            // tracking-URL columns are nullable, and a vehicle needs only a registration number of
            // up to 15 characters.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[Vehicles]', N'U') IS NULL
                   AND OBJECT_ID(N'[dbo].[Companies]', N'U') IS NOT NULL
                BEGIN
                    CREATE TABLE [dbo].[Vehicles] (
                        [Id] UNIQUEIDENTIFIER NOT NULL,
                        [CompanyId] UNIQUEIDENTIFIER NOT NULL,
                        [RegistrationNumber] NVARCHAR(15) NOT NULL,
                        [VehicleType] NVARCHAR(50) NULL,
                        [DefaultDriverId] UNIQUEIDENTIFIER NULL,
                        [IsActive] BIT NOT NULL CONSTRAINT [DF_Vehicles_IsActive] DEFAULT (1),
                        [GpsEnabled] BIT NOT NULL CONSTRAINT [DF_Vehicles_GpsEnabled] DEFAULT (0),
                        [GpsDeviceId] NVARCHAR(100) NULL,
                        [GpsProvider] NVARCHAR(100) NULL,
                        [TrackingUrlTemplate] NVARCHAR(500) NULL,
                        [CreatedAtUtc] DATETIMEOFFSET NOT NULL CONSTRAINT [DF_Vehicles_CreatedAtUtc] DEFAULT (SYSDATETIMEOFFSET()),
                        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
                        [LastModifiedAtUtc] DATETIMEOFFSET NULL,
                        [LastModifiedByUserId] UNIQUEIDENTIFIER NULL,
                        [IsDeleted] BIT NOT NULL CONSTRAINT [DF_Vehicles_IsDeleted] DEFAULT (0),
                        [DeletedAtUtc] DATETIMEOFFSET NULL,
                        [DeletedByUserId] UNIQUEIDENTIFIER NULL,
                        CONSTRAINT [PK_Vehicles] PRIMARY KEY CLUSTERED ([Id]),
                        CONSTRAINT [FK_Vehicles_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
                    );
                END
                """);

            // Each index is created only when sys.indexes has no index of that name on the table,
            // so a rerun adds only the missing ones. The vehicle index is unique but filtered to
            // IsDeleted = 0. For example, a company with a soft-deleted vehicle 'AB12' can add a
            // new active 'AB12', but a second active 'AB12' in the same company fails.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[Drivers]', N'U') IS NOT NULL
                   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Drivers_CompanyId' AND object_id = OBJECT_ID(N'[dbo].[Drivers]'))
                    CREATE NONCLUSTERED INDEX [IX_Drivers_CompanyId] ON [dbo].[Drivers] ([CompanyId]);
                IF OBJECT_ID(N'[dbo].[Vehicles]', N'U') IS NOT NULL
                   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_Vehicles_CompanyId_RegistrationNumber' AND object_id = OBJECT_ID(N'[dbo].[Vehicles]'))
                    EXEC sp_executesql N'CREATE UNIQUE NONCLUSTERED INDEX [UX_Vehicles_CompanyId_RegistrationNumber] ON [dbo].[Vehicles] ([CompanyId], [RegistrationNumber]) WHERE [IsDeleted] = 0';
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
