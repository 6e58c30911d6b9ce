/*
 * Exercises branch-to-HQ sync by sending IngestBranchSyncEventsCommand as an enrolled branch
 * device on the shared ErpServer, then reading the stored vouchers back through QueryAsync. Each
 * test opens fresh books and enrols its own branch devices, so tests in the collection do not see
 * each other's companies. Event builds one sales bill per call, and the tests vary only the
 * invoice id, the operation and the checksum to cover repeats, damaged payloads, deletes and the
 * wrong sender.
 */
using BranoRel.Application.Features.BranchSync.Commands;
using BranoRel.Application.Features.BranchSync.Dtos;
using BranoRel.Application.Features.BranchSync.Queries;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

/// <summary>A branch Sync Center pushing its bills to HQ, as the sync engine does after each sale.</summary>
[Collection(ErpServer.Collection)]
public class BranchSyncTests(ErpServer server)
{
    /// <summary>
    /// Builds one push event around a sales bill whose debit of 1180 equals its credits of 1000 +
    /// 90 + 90, so the voucher balances. Reusing an invoiceId reuses both VoucherId and
    /// IdempotencyKey, which is how later events reach the same bill.
    /// </summary>
    private static SyncPushEventDto Event(Guid invoiceId, string number, string operation = "Upsert", string? checksum = null)
    {
        var json = SyncJson.Serialize(new SyncVoucherPayload
        {
            Schema = SyncVoucherPayload.CurrentSchema,
            VoucherId = invoiceId,
            IdempotencyKey = invoiceId,
            VoucherNumber = number,
            VoucherDate = SalesBooks.Date,
            VoucherTypeName = "Sales",
            Category = VoucherCategory.Sales,
            Status = VoucherStatus.Posted,
            PartyLedgerName = "Ravi Traders",
            Lines =
            [
                new("Ravi Traders", "Sundry Debtors", BalanceType.Debit, 1180m, null),
                new("Sales Account", "Sales Accounts", BalanceType.Credit, 1000m, null),
                new("CGST", "Duties & Taxes", BalanceType.Credit, 90m, null),
                new("SGST", "Duties & Taxes", BalanceType.Credit, 90m, null),
            ],
            Statutory = new SyncStatutoryDetails(null, null, null, null, false, null, null, null, false),
        });
        // Each call gets a fresh event id and sequence 1. The checksum defaults to SyncJson.Sha256
        // of the exact serialized json, so any other value passed in no longer matches the
        // payload.
        return new SyncPushEventDto(Guid.NewGuid(), 1, "Voucher", invoiceId, operation, json, checksum ?? SyncJson.Sha256(json), DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Bill_pushed_by_a_branch_is_posted_at_hq_once()
    {
        var books = await SalesBooks.OpenAsync(server);
        var pune = await BranchDevice.EnrolAsync(server, books, "PUN");
        var push = Event(Guid.NewGuid(), "B-1");

        var first = await server.SendAsync(new IngestBranchSyncEventsCommand(books.Company.Id, pune.Branch.BranchId, [push]), pune.Device);
        // The identical event, same EventId included, is sent a second time to check that a repeat
        // is acknowledged again without posting the bill twice.
        var again = await server.SendAsync(new IngestBranchSyncEventsCommand(books.Company.Id, pune.Branch.BranchId, [push]), pune.Device);

        Assert.Equal([push.EventId], first.AcknowledgedEventIds);
        Assert.Empty(first.FailedEventIds);
        Assert.Empty(first.ApplyErrors!);
        Assert.Equal([push.EventId], again.AcknowledgedEventIds);
        // SingleAsync throws if the repeat created a second voucher, so this line also checks that
        // the bill was posted only once.
        var voucher = await server.QueryAsync(db => db.Vouchers.Include(v => v.Lines).SingleAsync(v => v.CompanyId == books.Company.Id));
        Assert.Equal(pune.Branch.BranchId, voucher.BranchId);
        Assert.Equal(books.Ledgers["Ravi Traders"], voucher.PartyLedgerId);
        Assert.Equal(1180m, voucher.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount));
        // Contains rather than Equal: the test only requires that the HQ voucher number carries
        // the branch's number.
        Assert.Contains("B-1", voucher.VoucherNumber);
    }

    [Fact]
    public async Task Damaged_events_are_refused_and_a_delete_from_the_branch_removes_the_bill()
    {
        var books = await SalesBooks.OpenAsync(server);
        var pune = await BranchDevice.EnrolAsync(server, books, "PUN");
        var invoice = Guid.NewGuid();
        var damaged = Event(invoice, "B-1", checksum: new string('0', 64));

        // The refused event does not post the bill, so the upsert that follows is what creates it,
        // and the delete then acts on that bill.
        var refused = await server.SendAsync(new IngestBranchSyncEventsCommand(books.Company.Id, pune.Branch.BranchId, [damaged]), pune.Device);
        await server.SendAsync(new IngestBranchSyncEventsCommand(books.Company.Id, pune.Branch.BranchId, [Event(invoice, "B-1")]), pune.Device);
        await server.SendAsync(new IngestBranchSyncEventsCommand(books.Company.Id, pune.Branch.BranchId, [Event(invoice, "B-1", "Delete")]), pune.Device);

        Assert.Contains(damaged.EventId, refused.FailedEventIds.Keys);
        Assert.Empty(refused.AcknowledgedEventIds);
        Assert.Equal(0, await server.QueryAsync(db => db.Vouchers.CountAsync(v => v.CompanyId == books.Company.Id)));
        // The default query filter hides the deleted bill, giving the count of 0 above, but
        // IgnoreQueryFilters finds it flagged IsDeleted: the delete keeps the row.
        Assert.Equal(1, await server.QueryAsync(db => db.Vouchers.IgnoreQueryFilters().CountAsync(v => v.CompanyId == books.Company.Id && v.IsDeleted)));
    }

    [Fact]
    public async Task Only_the_enrolled_device_of_that_branch_may_push()
    {
        var books = await SalesBooks.OpenAsync(server);
        var pune = await BranchDevice.EnrolAsync(server, books, "PUN");
        var nashik = await BranchDevice.EnrolAsync(server, books, "NSK");

        // A device enrolled for Nashik is refused when pushing for Pune, and the company owner,
        // who is a user and not a device, is refused as well.
        await Assert.ThrowsAsync<ForbiddenException>(() => server.SendAsync(
            new IngestBranchSyncEventsCommand(books.Company.Id, pune.Branch.BranchId, [Event(Guid.NewGuid(), "B-1")]), nashik.Device));
        await Assert.ThrowsAsync<ForbiddenException>(() => server.SendAsync(
            new IngestBranchSyncEventsCommand(books.Company.Id, pune.Branch.BranchId, [Event(Guid.NewGuid(), "B-1")]), books.Owner));
    }

    [Fact]
    public async Task Reconciliation_report_lists_the_latest_issues_of_a_branch()
    {
        var books = await SalesBooks.OpenAsync(server);
        var pune = await BranchDevice.EnrolAsync(server, books, "PUN");
        // 201 failed envelopes with sequences 1 to 201 are saved straight to the database,
        // skipping ingestion, and the assert checks that the newest, sequence 201, is among the
        // reported issues.
        var envelopes = Enumerable.Range(1, 201).Select(n => SyncIngestionEnvelope.Create(books.Company.Id, pune.Branch.BranchId,
            Guid.NewGuid(), n, "Voucher", Guid.NewGuid(), "Upsert", "{}", SyncEnvelopeStatus.Failed, $"error {n}")).ToList();
        await server.QueryAsync(async db => { db.SyncIngestionEnvelopes.AddRange(envelopes); return await db.SaveChangesAsync(); });

        var report = await server.SendAsync(new GetBranchReconciliationQuery(books.Company.Id, pune.Branch.BranchId), books.Owner);

        Assert.Contains(report.Issues!, i => i.EnvelopeId == envelopes[^1].Id);
    }
}
