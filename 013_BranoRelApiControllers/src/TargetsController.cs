using BranoRel.Api.Controllers;
using BranoRel.Application.Features.AddOns.Targets.Commands;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Application.Features.AddOns.Targets.Queries;
using BranoRel.Domain.Entities.AddOns;
using Asp.Versioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>Sales &amp; purchase targets — setup + vs-actual dashboards.</summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/targets")]
[Authorize(Policy = "InternalStaff")]
public class TargetsController : BaseApiController
{
    // ---- Setup --------------------------------------------------------------

    /// <summary>Monthly target for the period at the requested granularity. Gated via InternalStaff policy.</summary>
    [HttpGet("setup")]
    public async Task<ActionResult<MonthlyTargetSetupDto>> GetSetup(
        [FromQuery] Guid companyId,
        [FromQuery] int year,
        [FromQuery] int month,
        [FromQuery] TargetGranularity granularity = TargetGranularity.Monthly,
        CancellationToken ct = default)
    {
        // The handler receives companyId, year, month and granularity unchanged; month and year
        // are not range-checked here, and granularity defaults to Monthly when omitted.
        var result = await Mediator.Send(new GetMonthlyTargetSetupQuery(companyId, year, month, granularity), ct);
        return Ok(result);
    }

    /// <summary>The targets of a whole financial year at the requested granularity.</summary>
    [HttpGet("setup/annual")]
    public async Task<ActionResult<AnnualTargetSetupDto>> GetAnnualSetup(
        [FromQuery] Guid companyId,
        [FromQuery] int financialYearStart,
        [FromQuery] TargetGranularity granularity = TargetGranularity.Monthly,
        CancellationToken ct = default)
    {
        // financialYearStart is passed through as given, so its meaning as a year number is set by
        // the query handler, not by this action.
        var result = await Mediator.Send(new GetAnnualTargetSetupQuery(companyId, financialYearStart, granularity), ct);
        return Ok(result);
    }

    /// <summary>Save one period's target.</summary>
    [HttpPost("setup")]
    public async Task<ActionResult<MonthlyTargetSetupDto>> SaveSetup(
        [FromBody] SaveMonthlyTargetCommand command, CancellationToken ct = default)
    {
        // The body is forwarded as-is with no route parameters, so the company and period come
        // only from the command itself.
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>Save a whole FY of targets in one go.</summary>
    [HttpPost("setup/batch")]
    public async Task<ActionResult<bool>> SaveAnnualBatch(
        [FromBody] SaveAnnualTargetBatchCommand command, CancellationToken ct = default)
    { return Ok(await Mediator.Send(command, ct)); }

    // ---- Manual Actual overrides (edit actuals captured manually on the Setup grid) ----

    /// <summary>Update the manually-entered ACTUAL purchases / other-expenses on stored target rows.</summary>
    [HttpPut("actual-expenses")]
    public async Task<ActionResult<bool>> UpdateActualExpenses(
        [FromBody] UpdateMonthlyActualExpensesCommand command, CancellationToken ct = default)
    {
        // These edits touch manually entered actuals on stored target rows, separate from the
        // targets saved through the setup endpoints.
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    /// <summary>Link/unlink an electricity ledger to a target row.</summary>
    [HttpPut("link-electricity-ledger")]
    public async Task<ActionResult<bool>> LinkElectricityLedger(
        [FromBody] LinkElectricityLedgerCommand command, CancellationToken ct = default)
    {
        // Linking and unlinking share this one PUT; which of the two happens is decided by the
        // command contents in the handler.
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    // ---- Performance dashboard ---------------------------------------------

    /// <summary>Target-vs-actual dashboard; optional date range, stock group and electricity ledger filters.</summary>
    [HttpGet("dashboard")]
    public async Task<ActionResult<TargetPerformanceDashboardDto>> GetDashboard(
        [FromQuery] Guid companyId,
        [FromQuery] DateOnly? asOnDate = null,
        [FromQuery] DateOnly? fromDate = null,
        [FromQuery] DateOnly? toDate = null,
        [FromQuery] Guid? stockGroupId = null,
        [FromQuery] Guid? electricityLedgerId = null,
        CancellationToken ct = default)
    {
        // All filters are optional and go through as nulls when absent; how a null date range or
        // asOnDate is resolved is left to the query handler.
        var result = await Mediator.Send(
            new GetTargetPerformanceDashboardQuery(companyId, asOnDate, fromDate, toDate, stockGroupId, electricityLedgerId), ct);
        return Ok(result);
    }
}
