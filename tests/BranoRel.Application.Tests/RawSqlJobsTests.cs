/*
 * Tests the jobs that delete through raw SQL: purging a voucher from the recycle bin and deleting
 * a whole company. Both must also remove the voucher's lines and bill allocations. SellOnBillAsync
 * posts a sale whose party line carries a bill allocation, so the joined deletes have dependent
 * rows to remove.
 */
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.RecycleBin.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

/// <summary>The jobs that run raw SQL (joined deletes), on the PostgreSQL stand-in.</summary>
[Collection(ErpServer.Collection)]
public class RawSqlJobsTests(ErpServer server)
{
    [Fact]
    public async Task Voucher_in_the_recycle_bin_is_purged_with_its_lines_and_bill_allocations()
    {
        var books = await SalesBooks.OpenAsync(server);
        var sale = await SellOnBillAsync(books);
        // Deleting first moves the voucher into the recycle bin, where the purge acts on it.
        await server.SendAsync(new DeleteVoucherCommand(books.Company.Id, sale.Id), books.Owner);

        var purged = await server.SendAsync(new PurgeVoucherCommand(books.Company.Id, sale.Id), books.Owner);

        Assert.True(purged.Success);
        // The line ids come from the returned DTO because the rows no longer exist after the
        // purge.
        var lineIds = sale.Lines.Select(l => l.Id).ToList();
        // IgnoreQueryFilters also counts rows that the query filters would hide, so zero means the
        // rows are gone.
        Assert.Equal((0, 0, 0), await server.QueryAsync(async db => (
            await db.Vouchers.IgnoreQueryFilters().CountAsync(v => v.Id == sale.Id),
            await db.VoucherLines.IgnoreQueryFilters().CountAsync(l => l.VoucherId == sale.Id),
            await db.BillAllocations.CountAsync(b => lineIds.Contains(b.VoucherLineId)))));
    }

    [Fact]
    public async Task Company_is_deleted_with_its_vouchers_lines_and_bill_allocations()
    {
        var books = await SalesBooks.OpenAsync(server);
        var sale = await SellOnBillAsync(books);
        var companyId = books.Company.Id;

        // The delete is confirmed with the owner's email and password and the backup-downloaded
        // flag.
        var result = await server.SendAsync(new DeleteCompanyCommand(
            companyId, ErpServer.OwnerEmail, ErpServer.OwnerPassword, ConfirmedBackupDownloaded: true), books.Owner);

        Assert.True(result.Success);
        var lineIds = sale.Lines.Select(l => l.Id).ToList();
        // The company, its vouchers, item lines, bill allocations and ledgers must all be gone.
        Assert.Equal((0, 0, 0, 0, 0), await server.QueryAsync(async db => (
            await db.Companies.CountAsync(c => c.Id == companyId),
            await db.Vouchers.IgnoreQueryFilters().CountAsync(v => v.CompanyId == companyId),
            await db.VoucherItemLines.CountAsync(l => l.VoucherId == sale.Id),
            await db.BillAllocations.CountAsync(b => lineIds.Contains(b.VoucherLineId)),
            await db.Ledgers.IgnoreQueryFilters().CountAsync(l => l.CompanyId == companyId))));
    }

    /// <summary>A sale whose party line is allocated to a new bill, so the joined deletes have rows to remove.</summary>
    private async Task<Features.Vouchers.Dtos.VoucherDto> SellOnBillAsync(SalesBooks books)
    {
        // A sale of 2 × 100. The first line is taken as the party line that receives the bill
        // allocation.
        var command = books.SaleCommand(2, 100m);
        var party = command.Lines[0];
        // Replaces only the first line, adding a new-reference bill "INV-1" for that line's full
        // amount; the spread keeps the remaining lines as they were.
        var sale = await server.SendAsync(command with
        {
            Lines = [party with { BillAllocations = [new(BillRefType.NewReference, "INV-1", party.Amount)] }, .. command.Lines.Skip(1)],
        }, books.Owner);
        var lineIds = sale.Lines.Select(l => l.Id).ToList();
        // Checks the setup: exactly one allocation exists, so the zero counts in the tests come
        // from the deletes.
        Assert.Equal(1, await server.QueryAsync(db => db.BillAllocations.CountAsync(b => lineIds.Contains(b.VoucherLineId))));
        return sale;
    }
}
