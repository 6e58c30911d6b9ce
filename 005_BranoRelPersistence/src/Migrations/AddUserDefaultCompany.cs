/*
 * Adds a nullable DefaultCompanyId column to Users when that table exists and the column is not
 * yet present.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BranoRel.Persistence.Context;

#nullable disable

namespace BranoRel.Persistence.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261029150000_AddUserDefaultCompany")]
    /// <inheritdoc />
    public class AddUserDefaultCompany : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column has no foreign key or default, so existing users get NULL and the
            // database does not check that a stored ID names a company row.
            migrationBuilder.Sql(
                """
                IF OBJECT_ID(N'[dbo].[Users]', N'U') IS NOT NULL
                   AND COL_LENGTH(N'dbo.Users', N'DefaultCompanyId') IS NULL
                BEGIN
                    ALTER TABLE [dbo].[Users] ADD [DefaultCompanyId] UNIQUEIDENTIFIER NULL;
                END
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
