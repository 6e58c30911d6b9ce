/*
 * Sets up a bank ledger and an order paid by staff UPI with a known UTR. The first test checks
 * that importing a statement matches the credit carrying that UTR, skips debit rows and repeated
 * rows, and posts a contra voucher into the bank. The second test checks that a line of a
 * different amount cannot be matched by hand and that a payment cannot be marked credited twice.
 * PaidOrderAsync is the shared setup; both tests feed the bank ledger id and payment id it returns
 * back into the commands.
 */
using BranoRel.Application.Features.BankReconciliation;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class BankReconciliationTests(ErpServer server)
{
    /// <summary>
    /// Statement lines fall the day after the payment, so the contra voucher asserted below takes
    /// the statement line's date, not the payment's.
    /// </summary>
    private static readonly DateOnly CreditDay = SalesBooks.Date.AddDays(1);

    [Fact]
    public async Task Imported_bank_credit_with_the_utr_is_matched_and_the_upi_box_cleared_into_the_bank()
    {
        var (books, bank, paymentId) = await PaidOrderAsync("UTR5544332211");

        // The file name is padded with spaces here and plain in the second import, yet the second
        // import still reports its row as a duplicate.
        var import = await server.SendAsync(new ImportBankStatementCommand(books.Company.Id, " june.csv ",
        [
            new(CreditDay, "UPI/UTR5544332211/RAVI TRADERS", null, null, 1180m, 50000m),
            new(CreditDay, "NEFT charges", null, 20m, null, 49980m),
        ], bank), books.Owner);
        var again = await server.SendAsync(new ImportBankStatementCommand(books.Company.Id, "june.csv",
            [new(CreditDay, "UPI/UTR5544332211/RAVI TRADERS", null, null, 1180m, 50000m)], bank), books.Owner);

        // Of the two rows, the 1,180 credit is stored and matched by its UTR. The charges row has
        // only a debit of 20, so it is counted as non-credit and skipped.
        Assert.Equal((2, 1, 0, 1, 1), (import.TotalRows, import.CreditsStored, import.DuplicatesSkipped, import.NonCreditSkipped, import.AutoMatched));
        Assert.Equal((0, 1), (again.CreditsStored, again.DuplicatesSkipped));
        var recon = await server.SendAsync(new GetReconPaymentsQuery(books.Company.Id, "credited", null), books.Owner);
        var row = Assert.Single(recon.Payments);
        Assert.Equal(("Credited", 1180m), (row.ReconStatus, row.MatchedLine?.Credit));
        Assert.Equal((0, 1, 0), (recon.Summary.AwaitingCount, recon.Summary.CreditedCount, recon.Summary.UnmatchedLineCount));
        // The only voucher touching the bank ledger is the one the auto-match posted, so
        // SingleAsync finds that contra entry.
        var contra = await server.QueryAsync(db => db.Vouchers.Include(v => v.Lines)
            .SingleAsync(v => v.CompanyId == books.Company.Id && v.Lines.Any(l => l.LedgerId == bank)));
        Assert.Equal(CreditDay, contra.VoucherDate);
        Assert.Contains(contra.Lines, l => l.LedgerId == bank && l.Side == BalanceType.Debit && l.Amount == 1180m);
    }

    [Fact]
    public async Task Line_of_another_amount_is_not_matched_by_hand_and_a_credited_payment_not_twice()
    {
        var (books, bank, paymentId) = await PaidOrderAsync("UTR9988776655");
        // The line carries the payment's UTR but credits 1,170 against a 1,180 payment, so it
        // stays unmatched and the "Unmatched" filter returns it.
        await server.SendAsync(new ImportBankStatementCommand(books.Company.Id, "june.csv",
            [new(CreditDay, "UPI UTR9988776655", null, null, 1170m, null)], bank), books.Owner);
        var line = Assert.Single(await server.SendAsync(new GetBankLinesQuery(books.Company.Id, "Unmatched", null), books.Owner));

        // Matching that line by hand fails validation keyed on StatementLineId. The next call
        // marks the payment credited with only a note and no line, and the third call then
        // conflicts because the payment is already credited.
        var wrong = await Assert.ThrowsAsync<ValidationAppException>(() => server.SendAsync(
            new MarkPaymentCreditedCommand(books.Company.Id, paymentId, line.Id, bank, null), books.Owner));
        await server.SendAsync(new MarkPaymentCreditedCommand(books.Company.Id, paymentId, null, null, "fee netted"), books.Owner);
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(
            new MarkPaymentCreditedCommand(books.Company.Id, paymentId, null, null, null), books.Owner));

        Assert.Contains("StatementLineId", wrong.Errors.Keys);
    }

    /// <summary>
    /// Creates the bank ledger under the company's "Bank Accounts" group and books an order of 10
    /// at 100. It then records a 1,180 staff UPI payment with the given UTR and returns the id of
    /// the first payment in the result.
    /// </summary>
    private async Task<(SalesBooks Books, Guid Bank, Guid PaymentId)> PaidOrderAsync(string utr)
    {
        var books = await SalesBooks.OpenAsync(server);
        var banks = await server.QueryAsync(db => db.AccountGroups.SingleAsync(g => g.CompanyId == books.Company.Id && g.Name == "Bank Accounts"));
        var bank = await server.SendAsync(new CreateLedgerCommand(books.Company.Id, "HDFC Bank", banks.Id, 0m, BalanceType.Debit, false, false,
            null, null, null, GstRegistrationType.Unregistered, "Maharashtra", "Pune", null, null), books.Owner);
        var order = await OrderBooks.OrderAsync(server, books, 10, 100m);
        // The using declaration holds the test clock at SalesBooks.Date until the method returns,
        // so the payment is stamped on that day.
        using var day = server.Clock.At(SalesBooks.Date);
        var paid = await server.SendAsync(new RecordStaffUpiPaymentCommand(books.Company.Id, order, 1180m, utr), books.Owner);
        return (books, bank.Id, paid.Payments[0].Id);
    }
}
