/*
 * Checks that creating a company seeds its default account groups, ledgers and voucher types. It
 * also checks that a new account group lands under its chosen parent and that a second group whose
 * name differs only in letter case is refused with a conflict.
 */
using BranoRel.Application.Features.AccountGroups.Commands;
using BranoRel.Application.Features.AccountGroups.Queries;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class CompaniesTests(ErpServer server)
{
    [Fact]
    public async Task New_company_gets_its_groups_ledgers_and_voucher_types()
    {
        var company = await server.CreateCompanyAsync();

        // One QueryAsync call reads all three name lists through the same database context and
        // returns them as a tuple.
        var (groups, ledgers, types) = await server.QueryAsync(async db => (
            await db.AccountGroups.Where(g => g.CompanyId == company.Id).Select(g => g.Name).ToListAsync(),
            await db.Ledgers.Where(l => l.CompanyId == company.Id).Select(l => l.Name).ToListAsync(),
            await db.VoucherTypes.Where(t => t.CompanyId == company.Id).Select(t => t.Name).ToListAsync()));

        // Only a few known names are checked with Contains, so adding more seeded defaults does
        // not break the test.
        Assert.Contains("Sundry Debtors", groups);
        Assert.Contains("Duties & Taxes", groups);
        Assert.Contains("Cash", ledgers);
        Assert.Contains("Sales Account", ledgers);
        Assert.Contains("Sales", types);
        Assert.Contains("Receipt", types);
    }

    [Fact]
    public async Task Account_group_is_created_under_its_parent_and_a_second_of_that_name_is_refused()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var groups = await server.SendAsync(new GetAccountGroupsQuery(company.Id), owner);
        var debtors = groups.Single(g => g.Name == "Sundry Debtors");

        var created = await server.SendAsync(new CreateAccountGroupCommand(
            company.Id, "Retail Debtors", debtors.Id, GroupNature.Asset, BalanceType.Debit, false), owner);

        Assert.Equal(debtors.Id, created.ParentGroupId);
        // The new group must also appear in the list query, not only in the create result.
        Assert.Contains(await server.SendAsync(new GetAccountGroupsQuery(company.Id), owner), g => g.Id == created.Id);
        // "retail debtors" in lower case still clashes with "Retail Debtors", so group names are
        // compared without regard to case.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new CreateAccountGroupCommand(
            company.Id, "retail debtors", debtors.Id, GroupNature.Asset, BalanceType.Debit, false), owner));
    }
}
