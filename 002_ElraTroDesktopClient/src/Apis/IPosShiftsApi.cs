/*
 * Runs the cashier shift lifecycle and the day-close process for a company.
 */
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;

namespace ElraTro.Desktop.Client.Apis;

public interface IPosShiftsApi
{
    /// <summary>
    /// Returns a nullable shift, so a caller must handle the case where no active shift matches.
    /// </summary>
    Task<CashierShiftDto?> GetActiveShiftAsync(Guid companyId, string? counterNumber = null, string? cashierName = null, CancellationToken ct = default);
    /// <summary>
    /// Every filter is optional; status uses ShiftStatus from the domain entities.
    /// </summary>
    Task<IReadOnlyList<CashierShiftDto>> GetShiftsAsync(Guid companyId, DateOnly? date = null, string? counterNumber = null, ShiftStatus? status = null, CancellationToken ct = default);
    Task<CashierShiftDto> GetShiftByIdAsync(Guid companyId, Guid shiftId, CancellationToken ct = default);

    /// <summary>
    /// A shift is started from a StartShiftRequest and closed by its id with a CloseShiftRequest;
    /// both calls return the updated shift.
    /// </summary>
    Task<CashierShiftDto> StartShiftAsync(Guid companyId, StartShiftRequest request, CancellationToken ct = default);
    Task<CashierShiftDto> CloseShiftAsync(Guid companyId, Guid shiftId, CloseShiftRequest request, CancellationToken ct = default);

    /// <summary>
    /// Fetches the summary for a given date; ExecuteDayCloseAsync then takes its own request and
    /// returns a CashDayCloseDto record.
    /// </summary>
    Task<DayCloseSummaryDto> GetDayCloseSummaryAsync(Guid companyId, DateOnly date, CancellationToken ct = default);
    Task<CashDayCloseDto> ExecuteDayCloseAsync(Guid companyId, ExecuteDayCloseRequest request, CancellationToken ct = default);
    /// <summary>
    /// Both date bounds are optional.
    /// </summary>
    Task<IReadOnlyList<CashDayCloseDto>> GetDayCloseHistoryAsync(Guid companyId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken ct = default);
    Task<CashDayCloseDto> GetDayCloseByIdAsync(Guid companyId, Guid dayCloseId, CancellationToken ct = default);
}
