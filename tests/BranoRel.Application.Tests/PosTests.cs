/*
 * Tests the cashier shift and day-close flow. A shift starts with an opening float, a cash bill is
 * posted against it, the shift is closed with the counted cash, and then the day is closed. Day
 * close is refused while a shift is open and can run only once per date. CashBill builds the
 * balanced sales voucher a counter would post.
 */
using BranoRel.Application.Features.Pos.Commands;
using BranoRel.Application.Features.Pos.Queries;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Pos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class PosTests(ErpServer server)
{
    [Fact]
    public async Task Shift_is_started_billed_in_cash_closed_and_the_day_closed()
    {
        var books = await SalesBooks.OpenAsync(server);
        var companyId = books.Company.Id;

        // Opens the first shift of the day on counter "Counter 01" with 500 of opening cash.
        var shift = await server.SendAsync(new StartCashierShiftCommand(companyId, SalesBooks.Date, "Morning", "Counter 01", "Meena", 500m), books.Owner);
        await server.SendAsync(CashBill(books, shift.Id, 2, 100m), books.Owner);
        var active = await server.SendAsync(new GetActiveCashierShiftQuery(companyId, "Counter 01"), books.Owner);
        // The cashier counts 700 in the drawer at close.
        var closed = await server.SendAsync(new CloseCashierShiftCommand(companyId, shift.Id, 700m), books.Owner);
        var day = await server.SendAsync(new ExecuteDayCloseCommand(companyId, SalesBooks.Date, "Manager", 736m, 0m), books.Owner);

        // The first shift of the day gets the sequence 01 after the date.
        Assert.Equal($"SH-{SalesBooks.Date:yyyy-MM-dd}-01", shift.ShiftNumber);
        Assert.Equal(shift.Id, active?.Id);
        Assert.Equal(ShiftStatus.Closed, closed.Status);
        // 2 × 100 = 200 taxable + 18 CGST + 18 SGST = 236 of cash sales from the single bill.
        Assert.Equal(236m, closed.CashSales);
        Assert.Equal(1, closed.BillCount);
        // Expected cash = 500 opening + 236 sales = 736, and 700 counted − 736 = −36 short.
        Assert.Equal(736m, closed.ExpectedCash);
        Assert.Equal(-36m, closed.Difference);
        Assert.Equal($"DC-{SalesBooks.Date:yyyy-MM-dd}-01", day.DayCloseNumber);
        Assert.Equal(1, day.TotalShiftsCount);
        Assert.Equal(236m, day.TotalCashSales);
        // The total actual cash is the shift's counted 700, not the 736 passed to the day-close
        // command.
        Assert.Equal(700m, day.TotalActualCash);
    }

    [Fact]
    public async Task Day_close_is_refused_while_a_shift_is_open_and_done_only_once()
    {
        var books = await SalesBooks.OpenAsync(server);
        var companyId = books.Company.Id;
        var shift = await server.SendAsync(new StartCashierShiftCommand(companyId, SalesBooks.Date, "Morning", "Counter 01", "Meena", 0m), books.Owner);
        // The same command is sent for all three attempts below.
        var close = new ExecuteDayCloseCommand(companyId, SalesBooks.Date, "Manager", 0m, 0m);

        // The shift is still open, so the day close conflicts.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(close, books.Owner));
        await server.SendAsync(new CloseCashierShiftCommand(companyId, shift.Id, 0m), books.Owner);
        await server.SendAsync(close, books.Owner);
        // A second day close for the same date conflicts.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(close, books.Owner));
    }

    /// <summary>
    /// Builds a cash sale tied to a shift. The debit equals taxable + 2 × halfTax, so both sides
    /// balance. Worked for 2 × 100: taxable 200, halfTax round(200 × 0.09, 2) = 18, so Cash is
    /// debited 236.
    /// </summary>
    private static CreateVoucherCommand CashBill(SalesBooks books, Guid shiftId, decimal quantity, decimal rate)
    {
        var taxable = quantity * rate;
        var halfTax = Math.Round(taxable * 0.09m, 2);
        return new CreateVoucherCommand(books.Company.Id, books.SalesTypeId, SalesBooks.Date, "POS", null, null, Guid.NewGuid(),
            [
                new(books.Ledgers["Cash"], BalanceType.Debit, taxable + 2 * halfTax, null),
                new(books.Ledgers["Sales Account"], BalanceType.Credit, taxable, null),
                new(books.Ledgers["CGST"], BalanceType.Credit, halfTax, null),
                new(books.Ledgers["SGST"], BalanceType.Credit, halfTax, null),
            ],
            [new(books.ItemId, quantity, rate, taxable, "Fans", IsInward: false)],
            CashierShiftId: shiftId, CashierName: "Meena");
    }
}
