using BranoRel.Domain.Entities.Pos;

namespace BranoRel.Application.Features.Pos.Dtos;

/// <summary>
/// List / detail projection of a cashier shift. Totals are
/// inlined as flat columns.
/// </summary>
public record CashierShiftDto(
    Guid   Id,
    Guid   CompanyId,
    DateOnly   Date,
    string     ShiftNumber,
    string     ShiftName,
    string     CounterNumber,
    string?    CashierId,
    string?    CashierName,
    ShiftStatus Status,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    decimal    OpeningFloat,
    decimal    CashSales,
    decimal    CardSales,
    decimal    UpiSales,
    decimal    OtherSales,
    decimal    TotalSales,
    decimal    CashRefunds,
    decimal    CashPaidIn,
    decimal    CashPaidOut,
    decimal    ExpectedCash,
    decimal ActualCash,
    decimal Difference,
    int BillCount,
    int Notes2000, int Notes500, int Notes200, int Notes100, int Notes50,
    int Notes20,   int Notes10,  int Notes5,
    int Coins2,    int Coins1,
    string? SupervisorName,
    string? ClosingRemarks);
