/*
 * Creates the PrintLayouts and CustomReports tables, each only if it is missing. Both are tied to
 * Companies by a foreign key and are soft-deletable through IsDeleted, which defaults to 0 in the
 * database. Layout and query definitions are stored whole as nvarchar(max) JSON, so the database
 * checks nothing inside them. Down drops CustomReports first, then PrintLayouts; neither table
 * references the other, so the order carries no dependency.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    /// <summary>Adds the two masters the visual print designer and the query builder work over. PrintLayout carries a layout of a given kind, CustomReport a saved query whose definition is JSON.</summary>
    [DbContext(typeof(BranoRel.Persistence.Context.ApplicationDbContext))]
    [Migration("20261127180000_AddPrintLayoutsAndCustomReports")]
    public class AddPrintLayoutsAndCustomReports : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The PrintLayouts index on CompanyId and Kind serves lookups of one company's layouts
            // of a given kind. It is not unique, so several layouts may share a kind, and
            // DefaultFor is plain text that the database ties to no other row. The CustomReports
            // index on CompanyId and Name is not unique either, so two reports of one company may
            // carry the same name, whether deleted or not.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[PrintLayouts]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[PrintLayouts] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Name] nvarchar(120) NOT NULL,
        [Kind] nvarchar(20) NOT NULL,
        [DefaultFor] nvarchar(400) NULL,
        [LayoutJson] nvarchar(max) NOT NULL,
        [IsActive] bit NOT NULL CONSTRAINT [DF_PrintLayouts_IsActive] DEFAULT (1),
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_PrintLayouts_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_PrintLayouts] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_PrintLayouts_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE NONCLUSTERED INDEX [IX_PrintLayouts_CompanyId_Kind] ON [dbo].[PrintLayouts] ([CompanyId], [Kind]);
END
IF OBJECT_ID(N'[dbo].[CustomReports]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[CustomReports] (
        [Id] uniqueidentifier NOT NULL,
        [CompanyId] uniqueidentifier NOT NULL,
        [Name] nvarchar(120) NOT NULL,
        [Source] nvarchar(40) NOT NULL,
        [Description] nvarchar(500) NULL,
        [DefinitionJson] nvarchar(max) NOT NULL,
        [CreatedAtUtc] datetimeoffset NOT NULL,
        [CreatedByUserId] uniqueidentifier NULL,
        [LastModifiedAtUtc] datetimeoffset NULL,
        [LastModifiedByUserId] uniqueidentifier NULL,
        [IsDeleted] bit NOT NULL CONSTRAINT [DF_CustomReports_IsDeleted] DEFAULT (0),
        [DeletedAtUtc] datetimeoffset NULL,
        [DeletedByUserId] uniqueidentifier NULL,
        CONSTRAINT [PK_CustomReports] PRIMARY KEY CLUSTERED ([Id] ASC),
        CONSTRAINT [FK_CustomReports_Companies_CompanyId] FOREIGN KEY ([CompanyId]) REFERENCES [dbo].[Companies] ([Id])
    );
    CREATE NONCLUSTERED INDEX [IX_CustomReports_CompanyId_Name] ON [dbo].[CustomReports] ([CompanyId], [Name]);
END
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both drops are guarded, so Down also runs after an Up that created only one of the
            // tables.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[CustomReports]', N'U') IS NOT NULL DROP TABLE [dbo].[CustomReports];
IF OBJECT_ID(N'[dbo].[PrintLayouts]', N'U') IS NOT NULL DROP TABLE [dbo].[PrintLayouts];
");
        }
    }
}
