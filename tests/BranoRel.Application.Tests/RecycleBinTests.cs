/*
 * Soft-deleted ledgers and vouchers are listed in a company's recycle bin, restored, purged or
 * emptied, and each outcome is checked through the bin query, the normal lookups and raw database
 * reads. Items reach the bin through the ordinary delete commands. The recycle-bin commands then
 * act only on what is binned. Each test creates its own company, directly or through SalesBooks,
 * so tests sharing the ErpServer fixture do not see each other's bins. Reads that must prove a row
 * is really gone use IgnoreQueryFilters, so a row that a global query filter merely hides would
 * still be counted.
 */
using BranoRel.Application.Features.AccountGroups.Queries;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Queries;
using BranoRel.Application.Features.RecycleBin;
using BranoRel.Application.Features.RecycleBin.Commands;
using BranoRel.Application.Features.RecycleBin.Queries;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

/// <summary>
/// Classes in the same xUnit collection share one ErpServer fixture and do not run in parallel with
/// each other.
/// </summary>
[Collection(ErpServer.Collection)]
public class RecycleBinTests(ErpServer server)
{
    [Fact]
    public async Task Deleted_ledger_appears_in_the_recycle_bin_and_is_restored()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        // Single throws unless the new company has exactly one group with this name.
        var debtors = (await server.SendAsync(new GetAccountGroupsQuery(company.Id), owner)).Single(g => g.Name == "Sundry Debtors");
        // The 500 debit opening balance lets the binned entry be checked for its opening balance
        // further down.
        var ledger = await server.SendAsync(new CreateLedgerCommand(company.Id, "Ravi Traders", debtors.Id, 500m, BalanceType.Debit,
            false, false, null, null, null, GstRegistrationType.Unregistered, "Maharashtra", null, null, null), owner);

        await server.SendAsync(new DeleteLedgerCommand(company.Id, ledger.Id), owner);

        var bin = await server.SendAsync(new GetRecycleBinQuery(company.Id), owner);
        var binned = Assert.Single(bin.Ledgers);
        Assert.Equal("Ravi Traders", binned.Name);
        Assert.Equal("Sundry Debtors", binned.AccountGroupName);
        Assert.Equal(500m, binned.OpeningBalance);
        // Once binned, the ledger is invisible to the normal by-id lookup, which throws
        // NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => server.SendAsync(new GetLedgerByIdQuery(company.Id, ledger.Id), owner));

        // For this ledger an unacknowledged restore is enough, unlike the voucher in the next
        // test.
        var restored = await server.SendAsync(new RestoreLedgerCommand(company.Id, ledger.Id, AcknowledgeWarnings: false), owner);

        Assert.True(restored.Success);
        Assert.Empty((await server.SendAsync(new GetRecycleBinQuery(company.Id), owner)).Ledgers);
        Assert.Equal("Ravi Traders", (await server.SendAsync(new GetLedgerByIdQuery(company.Id, ledger.Id), owner)).Name);
        // Restore impact is only available for binned items, so asking it of the now live ledger
        // raises ConflictException.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new GetLedgerRestoreImpactQuery(company.Id, ledger.Id), owner));
    }

    [Fact]
    public async Task Deleted_voucher_is_restored_only_once_its_warnings_are_acknowledged()
    {
        // The sale is 2 × 100 plus 9% CGST and 9% SGST, so 200 + 18 + 18 = 236 is debited to Ravi
        // Traders, and it is the company's first invoice, INV/0001.
        var books = await SalesBooks.OpenAsync(server);
        var sale = await books.SellAsync(2, 100m);

        await server.SendAsync(new DeleteVoucherCommand(books.Company.Id, sale.Id), books.Owner);

        var binned = Assert.Single((await server.SendAsync(new GetRecycleBinQuery(books.Company.Id), books.Owner)).Vouchers);
        Assert.Equal(sale.Id, binned.Id);
        Assert.Equal("INV/0001", binned.VoucherNumber);
        Assert.Equal("Ravi Traders", binned.PartyLedgerName);
        Assert.Equal(VoucherCategory.Sales, binned.VoucherCategory);

        // The impact reports no blocking collision, yet a restore without acknowledgement is still
        // refused. Only the acknowledged restore below succeeds.
        var impact = await server.SendAsync(new GetVoucherRestoreImpactQuery(books.Company.Id, sale.Id), books.Owner);
        Assert.False(impact.HasBlockingCollision);
        await Assert.ThrowsAsync<ConflictException>(() =>
            server.SendAsync(new RestoreVoucherCommand(books.Company.Id, sale.Id, AcknowledgeWarnings: false), books.Owner));

        var restored = await server.SendAsync(new RestoreVoucherCommand(books.Company.Id, sale.Id, AcknowledgeWarnings: true), books.Owner);

        Assert.True(restored.Success);
        Assert.Empty((await server.SendAsync(new GetRecycleBinQuery(books.Company.Id), books.Owner)).Vouchers);
    }

    [Fact]
    public async Task Deleted_ledger_can_be_purged_for_good_but_a_live_one_cannot()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var debtors = (await server.SendAsync(new GetAccountGroupsQuery(company.Id), owner)).Single(g => g.Name == "Sundry Debtors");
        // The ledgers differ only in name and open at zero, so nothing but their deleted state
        // separates them.
        CreateLedgerCommand Ledger(string name) => new(company.Id, name, debtors.Id, 0m, BalanceType.Debit,
            false, false, null, null, null, GstRegistrationType.Unregistered, "Maharashtra", null, null, null);
        var gone = await server.SendAsync(Ledger("Old Party"), owner);
        var live = await server.SendAsync(Ledger("Live Party"), owner);
        await server.SendAsync(new DeleteLedgerCommand(company.Id, gone.Id), owner);

        // The "ledger" argument names the master kind. Purging a ledger that is not in the bin is
        // refused with ConflictException.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new PurgeMasterCommand(company.Id, "ledger", live.Id), owner));
        var purged = await server.SendAsync(new PurgeMasterCommand(company.Id, "ledger", gone.Id), owner);

        Assert.True(purged.Success);
        Assert.Empty((await server.SendAsync(new GetRecycleBinQuery(company.Id), owner)).Ledgers);
        // Counting with query filters ignored proves the row was removed from the table, not just
        // hidden.
        Assert.Equal(0, await server.QueryAsync(db => db.Ledgers.IgnoreQueryFilters().CountAsync(l => l.Id == gone.Id)));
    }

    [Fact]
    public async Task Emptying_the_recycle_bin_counts_first_then_removes_the_deleted_vouchers()
    {
        var books = await SalesBooks.OpenAsync(server);
        var gone = await books.SellAsync(1, 100m);
        var kept = await books.SellAsync(2, 100m);
        await server.SendAsync(new DeleteVoucherCommand(books.Company.Id, gone.Id), books.Owner);

        // A dry run reports how many vouchers would go without removing any, which is why the bin
        // still holds the voucher afterwards.
        var dry = await server.SendAsync(new EmptyRecycleBinCommand(books.Company.Id, DryRun: true), books.Owner);
        Assert.Equal(1, dry.VouchersRemoved);
        Assert.Single((await server.SendAsync(new GetRecycleBinQuery(books.Company.Id), books.Owner)).Vouchers);

        var emptied = await server.SendAsync(new EmptyRecycleBinCommand(books.Company.Id, DryRun: false), books.Owner);

        Assert.Equal(1, emptied.VouchersRemoved);
        Assert.Empty((await server.SendAsync(new GetRecycleBinQuery(books.Company.Id), books.Owner)).Vouchers);
        // Even with filters ignored, only the undeleted sale is left in the company, so emptying
        // removed the binned voucher itself.
        Assert.Equal([kept.Id], await server.QueryAsync(db => db.Vouchers.IgnoreQueryFilters()
            .Where(v => v.CompanyId == books.Company.Id).Select(v => v.Id).ToListAsync()));
    }
}
