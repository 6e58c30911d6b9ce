/*
 * Maps point-of-sale shift and day-close domain entities onto their transfer objects through two
 * extension methods, each copying every listed field straight across with no calculation, rounding
 * or validation. Totals such as expected cash and difference are taken as already stored on the
 * entity, not recomputed here.
 */
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;

namespace BranoRel.Application.Features.Pos.Common;

public static class PosShiftMappers
{
    public static CashierShiftDto ToDto(this CashierShift s)
    {
        // Arguments bind by position, so this order must match the constructor's parameter order.
        // Swapping two adjacent decimals such as CardSales and UpiSales would still compile but
        // would put each value in the other's field.
        return new CashierShiftDto(
            s.Id,
            s.CompanyId,
            s.Date,
            s.ShiftNumber,
            s.ShiftName,
            s.CounterNumber,
            s.CashierId,
            s.CashierName,
            s.Status,
            s.OpenedAtUtc,
            s.ClosedAtUtc,
            s.OpeningFloat,
            s.CashSales,
            s.CardSales,
            s.UpiSales,
            s.OtherSales,
            s.TotalSales,
            s.CashRefunds,
            s.CashPaidIn,
            s.CashPaidOut,
            s.ExpectedCash,
            s.ActualCash,
            s.Difference,
            s.BillCount,
            s.Notes2000,
            s.Notes500,
            s.Notes200,
            s.Notes100,
            s.Notes50,
            s.Notes20,
            s.Notes10,
            s.Notes5,
            s.Coins2,
            s.Coins1,
            s.SupervisorName,
            s.ClosingRemarks
        );
    }

    public static CashDayCloseDto ToDto(this CashDayClose c)
    {
        // This mapping also binds by position, so adding a field to either type needs a matching
        // insertion at the same place here.
        return new CashDayCloseDto(
            c.Id,
            c.CompanyId,
            c.Date,
            c.DayCloseNumber,
            c.ClosedAtUtc,
            c.ClosedBy,
            c.Status,
            c.TotalShiftsCount,
            c.TotalBillsCount,
            c.TotalOpeningFloat,
            c.TotalCashSales,
            c.TotalCardSales,
            c.TotalUpiSales,
            c.TotalOtherSales,
            c.TotalSales,
            c.TotalCashRefunds,
            c.TotalCashPaidIn,
            c.TotalCashPaidOut,
            c.TotalExpectedCash,
            c.TotalActualCash,
            c.TotalDifference,
            c.CashHandoverOrBankDeposit,
            c.ClosingCashCarriedForward,
            c.Remarks
        );
    }
}
