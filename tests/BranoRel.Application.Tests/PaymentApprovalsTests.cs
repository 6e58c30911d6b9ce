/*
 * Tests maker-checker payment proposals. With the approval setting on, a batch creates one pending
 * proposal per line, paid from Cash. Approving a proposal posts a payment voucher, while rejecting
 * it posts nothing, and neither can be followed by an approval. A batch that names a ledger twice
 * or pays a ledger from itself fails validation. OpenAsync gives each test fresh books plus a
 * supplier under Sundry Creditors.
 */
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.PaymentApprovals.Commands;
using BranoRel.Domain.Entities.Payments;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class PaymentApprovalsTests(ErpServer server)
{
    [Fact]
    public async Task Approved_payment_proposal_posts_one_payment_voucher_and_cannot_be_approved_again()
    {
        var (books, supplier) = await OpenAsync();
        // Turns maker-checker on; the second test shows that proposals are refused while it is
        // off.
        await server.SendAsync(new UpdatePaymentApprovalSettingCommand(books.Company.Id, true), books.Owner);

        // A single line pays 2500 to the supplier from Cash, so the batch returns one proposal.
        var proposals = await server.SendAsync(new CreatePaymentProposalsBatchCommand(books.Company.Id, books.Ledgers["Cash"], SalesBooks.Date,
            "June bill", [new(supplier, 2500m)]), books.Owner);
        // The command is kept in a variable so the identical approval can be sent again at the
        // end.
        var approve = new ApprovePaymentProposalCommand(books.Company.Id, proposals[0].Id, "ok");
        var approved = await server.SendAsync(approve, books.Owner);

        // The proposal as returned by the batch is still pending, before any approval.
        Assert.Equal(PaymentProposalStatus.PendingApproval, proposals[0].Status);
        Assert.Equal(PaymentProposalStatus.Approved, approved.Status);
        var voucher = await server.QueryAsync(db => db.Vouchers.Include(v => v.Lines).SingleAsync(v => v.Id == approved.PostedVoucherId));
        Assert.Equal(approved.PostedVoucherNumber, voucher.VoucherNumber);
        Assert.Equal(VoucherStatus.Posted, voucher.Status);
        // The posted payment debits the supplier and credits Cash with the same 2500, so the
        // voucher balances.
        Assert.Contains(voucher.Lines, l => l.LedgerId == supplier && l.Side == BalanceType.Debit && l.Amount == 2500m);
        Assert.Contains(voucher.Lines, l => l.LedgerId == books.Ledgers["Cash"] && l.Side == BalanceType.Credit && l.Amount == 2500m);
        // Resending the same approval conflicts, so a proposal can post only one voucher.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(approve, books.Owner));
    }

    [Fact]
    public async Task Proposals_are_refused_while_maker_checker_is_off()
    {
        var (books, supplier) = await OpenAsync();

        // The approval setting is never switched on in this test, so creating the batch conflicts.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new CreatePaymentProposalsBatchCommand(books.Company.Id,
            books.Ledgers["Cash"], SalesBooks.Date, null, [new(supplier, 100m)]), books.Owner));
    }

    [Fact]
    public async Task Rejected_proposal_posts_nothing_and_cannot_then_be_approved()
    {
        var (books, supplier) = await OpenAsync();
        await server.SendAsync(new UpdatePaymentApprovalSettingCommand(books.Company.Id, true), books.Owner);
        var proposal = (await server.SendAsync(new CreatePaymentProposalsBatchCommand(books.Company.Id, books.Ledgers["Cash"], SalesBooks.Date,
            null, [new(supplier, 100m)]), books.Owner))[0];

        var rejected = await server.SendAsync(new RejectPaymentProposalCommand(books.Company.Id, proposal.Id, "Wrong supplier"), books.Owner);

        Assert.Equal(PaymentProposalStatus.Rejected, rejected.Status);
        Assert.Null(rejected.PostedVoucherId);
        // A rejected proposal can no longer be approved.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(new ApprovePaymentProposalCommand(books.Company.Id, proposal.Id, null), books.Owner));
        // No voucher exists for the company, so neither the rejection nor the refused approval
        // posted anything.
        Assert.Equal(0, await server.QueryAsync(db => db.Vouchers.CountAsync(v => v.CompanyId == books.Company.Id)));
    }

    /// <summary>
    /// The first case lists the supplier twice with Cash as payer; the second lists it once but
    /// also pays from the supplier itself.
    /// </summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task Batch_with_a_ledger_twice_or_paying_itself_is_refused(bool twice, bool payingItself)
    {
        var (books, supplier) = await OpenAsync();
        await server.SendAsync(new UpdatePaymentApprovalSettingCommand(books.Company.Id, true), books.Owner);
        var payFrom = payingItself ? supplier : books.Ledgers["Cash"];
        PaymentProposalLineInput[] lines = twice ? [new(supplier, 10m), new(supplier, 20m)] : [new(supplier, 10m)];

        // Both cases fail with FluentValidation's ValidationException, not the app's
        // ConflictException.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => server.SendAsync(
            new CreatePaymentProposalsBatchCommand(books.Company.Id, payFrom, SalesBooks.Date, null, lines), books.Owner));
    }

    /// <summary>
    /// Opens fresh sales books and adds the supplier "Shree Mills" under the company's "Sundry
    /// Creditors" group, returning both.
    /// </summary>
    private async Task<(SalesBooks Books, Guid Supplier)> OpenAsync()
    {
        var books = await SalesBooks.OpenAsync(server);
        var creditors = await server.QueryAsync(db => db.AccountGroups.SingleAsync(g => g.CompanyId == books.Company.Id && g.Name == "Sundry Creditors"));
        // The supplier has a zero opening balance on the credit side and is GST-unregistered.
        var supplier = await server.SendAsync(new CreateLedgerCommand(books.Company.Id, "Shree Mills", creditors.Id, 0m, BalanceType.Credit, false, false,
            null, null, null, GstRegistrationType.Unregistered, "Maharashtra", "Pune", null, null), books.Owner);
        return (books, supplier.Id);
    }
}
