/*
 * Tests group companies, which are companies created with IsGroup set and a list of member
 * companies. Group reports combine the members: the trial balance merges ledgers by name and keeps
 * one amount per member, and the high-margin list ranks items by the members' gross profit.
 * Editing replaces both the name and the members, and validation refuses repeated members, a group
 * as a member, a name already in use, and group reports asked for an ordinary company.
 */
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.GroupCompanies;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class GroupCompaniesTests(ErpServer server)
{
    private static readonly DateOnly BooksFrom = new(2025, 4, 1);

    /// <summary>
    /// Creates the group as the owner through CreateCompanyCommand, with a random name and every
    /// feature flag off; members keep the order given.
    /// </summary>
    private async Task<Features.Companies.Dtos.CompanyDto> CreateGroupAsync(IReadOnlyList<Guid> members) =>
        await server.SendAsync(new CreateCompanyCommand("Group " + Guid.NewGuid().ToString("N")[..8], BooksFrom, BooksFrom,
            false, false, false, false, false, false, false, IsGroup: true, GroupMemberCompanyIds: members), await server.OwnerAsync());

    [Fact]
    public async Task Group_trial_balance_merges_the_members_ledgers_by_name()
    {
        var north = await SalesBooks.OpenAsync(server);
        var south = await SalesBooks.OpenAsync(server);
        await north.SellAsync(10, 100m);
        await south.SellAsync(1, 100m);
        // North sold 10 fans at 100 and south sold 1 at 100.
        var group = await CreateGroupAsync([north.Company.Id, south.Company.Id]);

        var tb = await server.SendAsync(new GetGroupTrialBalanceQuery(group.Id, BooksFrom, SalesBooks.Date), north.Owner);

        Assert.Equal([north.Company.Name, south.Company.Name], tb.Header.Companies.Select(c => c.Name));
        var ravi = tb.Lines.Single(l => l.LedgerName == "Ravi Traders");
        // One amount per member, in member order: 10 × 100 = 1000 with tax gives 1180 for north,
        // and 1 × 100 gives 118 for south; Debit is their sum, 1298.
        Assert.Equal([1180m, 118m], ravi.Amounts);
        Assert.Equal(1298m, ravi.Debit);
        // The sales ledger holds the amounts before tax, 1000 + 100 = 1100.
        Assert.Equal(1100m, tb.Lines.Single(l => l.LedgerName == "Sales Account").Credit);
        Assert.Equal(tb.TotalDebit, tb.TotalCredit);
    }

    [Fact]
    public async Task Group_high_margin_list_ranks_items_by_the_members_gross_profit()
    {
        var north = await SalesBooks.OpenAsync(server);
        var south = await SalesBooks.OpenAsync(server);
        await north.SellAsync(10, 100m);
        await south.SellAsync(2, 100m);
        var group = await CreateGroupAsync([north.Company.Id, south.Company.Id]);

        var list = await server.SendAsync(new GetGroupRankedListQuery(group.Id, GroupListKeys.HighMargin, BooksFrom, SalesBooks.Date), north.Owner);

        // Every member must be included; if one is not, its note is shown as the failure message.
        Assert.All(list.Header.Companies, c => Assert.True(c.Included, c.Note));
        var fan = Assert.Single(list.Rows);
        Assert.Equal("Ceiling Fan", fan.Name);
        // 200 over 10 fans and 40 over 2 fans both give a gross profit of 20 a fan, so the total
        // is 240.
        Assert.Equal([200m, 40m], fan.Amounts);
        Assert.Equal(240m, list.Total);
    }

    [Fact]
    public async Task Editing_a_group_renames_it_and_replaces_its_members_in_order()
    {
        var owner = await server.OwnerAsync();
        var a = await server.CreateCompanyAsync();
        var b = await server.CreateCompanyAsync();
        var c = await server.CreateCompanyAsync();
        var group = await CreateGroupAsync([a.Id, b.Id]);

        var edited = await server.SendAsync(new UpdateGroupCompanyCommand(group.Id, group.Name + " Renamed", [c.Id, a.Id]), owner);

        Assert.Equal(group.Name + " Renamed", edited.Name);
        // SortOrder follows the list sent, so c comes before a, and b is no longer a member.
        Assert.Equal([c.Id, a.Id], edited.Members.OrderBy(m => m.SortOrder).Select(m => m.CompanyId));
        var listed = (await server.SendAsync(new GetGroupCompaniesQuery(), owner)).Single(g => g.Id == group.Id);
        // The group list shows the new count of two members.
        Assert.Equal(2, listed.MemberCount);
    }

    [Fact]
    public async Task A_group_needs_two_ordinary_companies_and_a_free_name()
    {
        var owner = await server.OwnerAsync();
        var a = await server.CreateCompanyAsync();
        var b = await server.CreateCompanyAsync();
        var group = await CreateGroupAsync([a.Id, b.Id]);

        // The same company listed twice is refused.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() =>
            server.SendAsync(new UpdateGroupCompanyCommand(group.Id, group.Name, [a.Id, a.Id]), owner));
        // The group itself cannot be one of its own members.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() =>
            server.SendAsync(new UpdateGroupCompanyCommand(group.Id, group.Name, [a.Id, group.Id]), owner));
        // A group cannot be a member when creating a group either.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => CreateGroupAsync([a.Id, group.Id]));
        // The upper-cased name of an existing company still clashes, so names are compared without
        // regard to case.
        await Assert.ThrowsAsync<ConflictException>(() =>
            server.SendAsync(new UpdateGroupCompanyCommand(group.Id, a.Name.ToUpperInvariant(), [a.Id, b.Id]), owner));
        // A group trial balance for the ordinary company a is refused, even with no dates given.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() =>
            server.SendAsync(new GetGroupTrialBalanceQuery(a.Id, null, null), owner));
    }
}
