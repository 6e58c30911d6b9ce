using Asp.Versioning;
using BranoRel.Application.Features.Pos.Commands;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Application.Features.Pos.Queries;
using BranoRel.Domain.Entities.Pos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Cashier shift management and day close operations for the POS module.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/pos-shifts")]
[Authorize(Policy = "InternalStaff")]
public class PosShiftsController : BaseApiController
{
    // ------------------------------------------------------------------ --
    // Shifts
    // ------------------------------------------------------------------ --

    /// <summary>Gets the current open shift for a specific counter and/or cashier.
    /// Pass counterNumber to check whether a shift is already active at that counter
    /// before opening a new one.</summary>
    [HttpGet("active")]
    [ProducesResponseType(typeof(CashierShiftDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashierShiftDto>> GetActiveShift(
        Guid companyId,
        [FromQuery] string? counterNumber,
        [FromQuery] string? cashierName,
        CancellationToken ct)
    {
        // Both filters are optional and may be sent together or not at all. The handler decides
        // what counts as the active shift when the filters match none or several.
        var result = await Mediator.Send(new GetActiveCashierShiftQuery(companyId, counterNumber, cashierName), ct);
        return Ok(result);
    }

    /// <summary>Lists shifts with optional filters by date, counter, and status.</summary>
    [HttpGet]
    [ProducesResponseType(typeof(IReadOnlyList<CashierShiftDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<CashierShiftDto>>> GetShifts(
        Guid companyId,
        [FromQuery] DateOnly? date,
        [FromQuery] string? counterNumber,
        [FromQuery] ShiftStatus? status,
        CancellationToken ct)
    {
        // Status binds to the ShiftStatus enum, so a value that cannot be bound to it fails model
        // binding before this line runs.
        var result = await Mediator.Send(new GetCashierShiftsQuery(companyId, date, counterNumber, status), ct);
        return Ok(result);
    }

    /// <summary>Gets a shift by ID.</summary>
    [HttpGet("{shiftId:guid}")]
    [ProducesResponseType(typeof(CashierShiftDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashierShiftDto>> GetShiftById(
        Guid companyId,
        Guid shiftId,
        CancellationToken ct)
    {
        // The company id from the route goes in with the shift id, so the lookup is scoped to the
        // company in the path and not just to the shift id.
        var result = await Mediator.Send(new GetCashierShiftByIdQuery(companyId, shiftId), ct);
        return Ok(result);
    }

    /// <summary>Opens a new cashier shift, capturing the opening float.</summary>
    [HttpPost("start")]
    [ProducesResponseType(typeof(CashierShiftDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashierShiftDto>> StartShift(
        Guid companyId,
        [FromBody] StartShiftApiRequest body,
        CancellationToken ct)
    {
        // The request body is mapped field by field, so the command's positional order has to stay
        // in step with StartShiftApiRequest. CashierId is optional and passes through as null when
        // the client leaves it out.
        var result = await Mediator.Send(new StartCashierShiftCommand(
            companyId,
            body.Date,
            body.ShiftName,
            body.CounterNumber,
            body.CashierName,
            body.OpeningFloat,
            body.CashierId), ct);

        return Ok(result);
    }

    /// <summary>Closes a cashier shift by entering physical denomination counts.</summary>
    [HttpPost("{shiftId:guid}/close")]
    [ProducesResponseType(typeof(CashierShiftDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashierShiftDto>> CloseShift(
        Guid companyId,
        Guid shiftId,
        [FromBody] CloseShiftApiRequest body,
        CancellationToken ct)
    {
        // Each denomination is sent as a separate count, and ActualCash is passed alongside them
        // rather than worked out here. If the note counts were 3 × 500 and 2 × 100, they would
        // total 1700. This controller never checks ActualCash against that sum, so any rule
        // relating the two belongs to the command handler.
        var result = await Mediator.Send(new CloseCashierShiftCommand(
            companyId,
            shiftId,
            body.ActualCash,
            body.Notes2000,
            body.Notes500,
            body.Notes200,
            body.Notes100,
            body.Notes50,
            body.Notes20,
            body.Notes10,
            body.Notes5,
            body.Coins2,
            body.Coins1,
            body.SupervisorName,
            body.ClosingRemarks), ct);

        return Ok(result);
    }

    // ------------------------------------------------------------------ --
    // Day close
    // ------------------------------------------------------------------ --

    /// <summary>
    /// Returns the daily cash movement summary for a given date.
    /// </summary>
    [HttpGet("day-close/summary")]
    [ProducesResponseType(typeof(DayCloseSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DayCloseSummaryDto>> GetDayCloseSummary(
        Guid companyId,
        [FromQuery] DateOnly date,
        CancellationToken ct)
    {
        // The date is a required query value, not nullable as it is in the listing and history
        // endpoints. The command receives whatever date the caller supplies.
        var result = await Mediator.Send(
            new GetDayCloseSummaryQuery(companyId, date), ct);

        return Ok(result);
    }

    /// <summary>
    /// Executes day close for a given date.
    /// </summary>
    [HttpPost("day-close/execute")]
    [ProducesResponseType(typeof(CashDayCloseDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashDayCloseDto>> ExecuteDayClose(
        Guid companyId,
        [FromBody] ExecuteDayCloseApiRequest body,
        CancellationToken ct)
    {
        // The handover or deposit amount and the carried-forward amount are both supplied by the
        // caller and forwarded unchanged. Nothing here compares them with the summary returned by
        // the day-close summary endpoint.
        var result = await Mediator.Send(new ExecuteDayCloseCommand(
            companyId,
            body.Date,
            body.ClosedBy,
            body.CashHandoverOrBankDeposit,
            body.ClosingCashCarriedForward,
            body.Remarks), ct);

        return Ok(result);
    }

    /// <summary>
    /// Returns day close records for a date range.
    /// </summary>
    [HttpGet("day-close/history")]
    [ProducesResponseType(typeof(IReadOnlyList<CashDayCloseDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<CashDayCloseDto>>> GetDayCloseHistory(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        CancellationToken ct)
    {
        // Either end of the range may be null. How an open-ended range is interpreted is up to the
        // query handler.
        var result = await Mediator.Send(
            new GetDayCloseHistoryQuery(companyId, fromDate, toDate), ct);

        return Ok(result);
    }

    /// <summary>
    /// Gets a specific day close record by ID.
    /// </summary>
    [HttpGet("day-close/{dayCloseId:guid}")]
    [ProducesResponseType(typeof(CashDayCloseDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashDayCloseDto>> GetDayCloseById(
        Guid companyId,
        Guid dayCloseId,
        CancellationToken ct)
    {
        // As with shifts, the company id from the route is included so the day-close lookup is
        // limited to that company.
        var result = await Mediator.Send(
            new GetDayCloseByIdQuery(companyId, dayCloseId), ct);

        return Ok(result);
    }

    // ------------------------------------------------------------------ --
    // Request records
    // ------------------------------------------------------------------ --

    /// <summary>Request body for opening a cashier shift.</summary>
    public record StartShiftApiRequest(
        DateOnly Date,
        string ShiftName,
        string CounterNumber,
        string CashierName,
        decimal OpeningFloat,
        string? CashierId = null);

    /// <summary>Request body for closing a cashier shift.</summary>
    public record CloseShiftApiRequest(
        decimal ActualCash,
        int Notes2000 = 0,
        int Notes500 = 0,
        int Notes200 = 0,
        int Notes100 = 0,
        int Notes50 = 0,
        int Notes20 = 0,
        int Notes10 = 0,
        int Notes5 = 0,
        int Coins2 = 0,
        int Coins1 = 0,
        string? SupervisorName = null,
        string? ClosingRemarks = null);

    /// <summary>Request body for executing day close via the API.</summary>
    public record ExecuteDayCloseApiRequest(
        DateOnly Date,
        string ClosedBy,
        decimal CashHandoverOrBankDeposit,
        decimal ClosingCashCarriedForward,
        string? Remarks = null);
}
