/*
 * Runs seeding and voucher numbering against a PostgreSQL database that the class fixture shares
 * across the class, with each test using its own DI scope and context. The seed test runs seeding
 * twice to show that roles are not duplicated. The numbering tests save a company and an
 * automatically numbered voucher type, then draw two numbers in a row.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Persistence.Context;
using BranoRel.Persistence.Seed;
using BranoRel.Shared.Constants;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BranoRel.Persistence.Tests;

/// <summary>
/// Every test in the class gets the same database, so each test makes its own company instead of
/// relying on empty tables.
/// </summary>
public class PersistenceOnPostgreSqlTests : IClassFixture<PostgreSqlDatabase>
{
    private readonly PostgreSqlDatabase _database;

    public PersistenceOnPostgreSqlTests(PostgreSqlDatabase database) => _database = database;

    [Fact]
    public async Task Seed_makes_the_system_roles_and_the_owner_with_the_first_password()
    {
        using var scope = _database.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var hasher = scope.ServiceProvider.GetRequiredService<IPasswordHasher>();

        // Seeding twice is deliberate: the distinct-count check below fails if the second pass
        // adds the roles again.
        await DbInitializer.SeedAsync(db, hasher);
        await DbInitializer.SeedAsync(db, hasher);

        var roles = await db.Roles.Select(r => r.Name).ToListAsync();
        Assert.Contains(SystemRoles.Owner, roles);
        Assert.Contains(SystemRoles.Administrator, roles);
        Assert.Equal(roles.Count, roles.Distinct().Count());

        // The owner is looked up by upper-case normalized email. It must hold the Owner role, be
        // flagged to reset its password, and verify against the first known default password.
        var owner = await db.Users.Include(u => u.UserRoles).SingleAsync(u => u.NormalizedEmail == "OWNER@BRANOREL.LOCAL");
        var ownerRole = await db.Roles.SingleAsync(r => r.Name == SystemRoles.Owner);
        Assert.Contains(owner.UserRoles, r => r.RoleId == ownerRole.Id);
        Assert.True(owner.MustResetPassword);
        // The IPasswordHasher in this container is the fixture's prefix hasher, so this checks
        // that the stored hash was made from that default.
        Assert.True(hasher.Verify(DefaultCredentials.KnownDefaults[0], owner.PasswordHash));
    }

    [Fact]
    public async Task Voucher_numbers_in_a_row_differ_by_one()
    {
        using var scope = _database.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var company = new Company("Numbering Co", new DateOnly(2026, 4, 1), new DateOnly(2026, 4, 1));
        var type = new VoucherType(company.Id, "Sales", VoucherCategory.Sales);
        type.ConfigureNumbering(VoucherNumberingMethod.Automatic, "", "", false);
        db.Companies.Add(company);
        db.VoucherTypes.Add(type);
        await db.SaveChangesAsync();

        var numbering = scope.ServiceProvider.GetRequiredService<IVoucherNumberingService>();
        // Numbers come back as strings; with an empty prefix and suffix they parse as plain
        // integers and can be compared arithmetically.
        var first = int.Parse(await numbering.GetNextVoucherNumberAsync(type.Id));
        var second = int.Parse(await numbering.GetNextVoucherNumberAsync(type.Id));

        Assert.Equal(first + 1, second);
    }

    [Fact]
    public async Task Voucher_numbers_do_not_repeat_while_the_counter_is_below_the_starting_number()
    {
        using var scope = _database.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var company = new Company("Starting Number Co", new DateOnly(2026, 4, 1), new DateOnly(2026, 4, 1));
        var type = new VoucherType(company.Id, "Sales", VoucherCategory.Sales);
        type.ConfigureNumbering(VoucherNumberingMethod.Automatic, "", "", false, startingNumber: 100);
        // A counter below the starting number, as a company restore sets it.
        typeof(VoucherType).GetProperty("CurrentNumber")!.SetValue(type, 0);
        db.Companies.Add(company);
        db.VoucherTypes.Add(type);
        await db.SaveChangesAsync();

        var numbering = scope.ServiceProvider.GetRequiredService<IVoucherNumberingService>();
        var first = await numbering.GetNextVoucherNumberAsync(type.Id);
        var second = await numbering.GetNextVoucherNumberAsync(type.Id);

        // Numbering must start at the starting number 100 rather than continue from the counter of
        // 0, and then step by one.
        Assert.Equal(("100", "101"), (first, second));
    }
}
