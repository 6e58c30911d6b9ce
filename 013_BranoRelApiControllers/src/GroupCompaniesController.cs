/*
 * Exposes HTTP endpoints for company groups: listing, reading and updating a group, a set of
 * group-level report endpoints, and bulk approval or rejection of payment proposals. Each action
 * copies route, query-string and body values into a query or command object, sends it through the
 * Mediator inherited from BaseApiController with the request's cancellation token, and returns the
 * handler's result as a 200 response. The controller holds no state and does no validation or
 * calculation of its own. Defaults for missing dates, not-found cases and business rules are
 * therefore left to the handlers.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.GroupCompanies;
using BranoRel.Domain.Entities.Payments;
using BranoRel.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The route template has the API version as a path segment, and ApiVersion declares 1.0 for the
/// whole controller. Authorize applies to every action, and each action also names the permission
/// it needs in its own HasPermission attribute.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/group-companies")]
[Authorize]
public class GroupCompaniesController : BaseApiController
{
    [HttpGet]
    [HasPermission("Companies.View")]
    [ProducesResponseType(typeof(IReadOnlyList<GroupCompanySummaryDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<GroupCompanySummaryDto>>> List(CancellationToken ct)
    {
        // The query carries no filter or paging arguments, so whatever the handler returns is sent
        // back as the full list.
        var result = await Mediator.Send(new GetGroupCompaniesQuery(), ct);
        return Ok(result);
    }

    /// <summary>
    /// The guid constraint means a path such as group-companies/abc does not match this route at
    /// all, so such a request never reaches the action.
    /// </summary>
    [HttpGet("{id:guid}")]
    [HasPermission("Companies.View")]
    [ProducesResponseType(typeof(GroupCompanyDetailDto), 200)]
    public async Task<ActionResult<GroupCompanyDetailDto>> Get(Guid id, CancellationToken ct)
    {
        // Ok wraps whatever the handler returns, so any not-found or access result for an unknown
        // id has to come from the handler.
        var result = await Mediator.Send(new GetGroupCompanyQuery(id), ct);
        return Ok(result);
    }

    [HttpPut("{id:guid}")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(GroupCompanyDetailDto), 200)]
    public async Task<ActionResult<GroupCompanyDetailDto>> Update(Guid id, [FromBody] SaveGroupCompanyRequest request, CancellationToken ct)
    {
        // The id comes from the route, not the body. Only Name and CompanyIds are copied out of
        // the request, so the command sees nothing else the body may carry.
        var result = await Mediator.Send(new UpdateGroupCompanyCommand(id, request.Name, request.CompanyIds), ct);
        return Ok(result);
    }

    // --- Group Reports ---

    [HttpGet("{id:guid}/reports/dashboard")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupDashboardDto), 200)]
    public async Task<ActionResult<GroupDashboardDto>> Dashboard(Guid id, [FromQuery] DateOnly? asOnDate, CancellationToken ct)
    {
        // asOnDate is optional; when the query string omits it, null is passed through and the
        // handler decides which date applies.
        var result = await Mediator.Send(new GetGroupDashboardQuery(id, asOnDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/trial-balance")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupTrialBalanceDto), 200)]
    public async Task<ActionResult<GroupTrialBalanceDto>> TrialBalance(Guid id, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
    {
        // fromDate and toDate bind independently and either may be null. Nothing here checks that
        // fromDate is not after toDate.
        var result = await Mediator.Send(new GetGroupTrialBalanceQuery(id, fromDate, toDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/profit-and-loss")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupStatementDto), 200)]
    public async Task<ActionResult<GroupStatementDto>> ProfitAndLoss(Guid id, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
    {
        // Binds the same pair of optional period dates as the trial balance, so callers can reuse
        // one date range across both reports.
        var result = await Mediator.Send(new GetGroupProfitAndLossQuery(id, fromDate, toDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/balance-sheet")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupStatementDto), 200)]
    public async Task<ActionResult<GroupStatementDto>> BalanceSheet(Guid id, [FromQuery] DateOnly? asOfDate, CancellationToken ct)
    {
        // The balance sheet takes a single point-in-time date rather than a range.
        var result = await Mediator.Send(new GetGroupBalanceSheetQuery(id, asOfDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/ratios")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupRatiosDto), 200)]
    public async Task<ActionResult<GroupRatiosDto>> Ratios(Guid id, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? asOnDate, CancellationToken ct)
    {
        // Ratios mix a period start (fromDate) with a point-in-time end (asOnDate), so the two
        // values reach the query under different parameter names.
        var result = await Mediator.Send(new GetGroupRatiosQuery(id, fromDate, asOnDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/cash-bank")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupCashBankDto), 200)]
    public async Task<ActionResult<GroupCashBankDto>> CashBank(Guid id, [FromQuery] DateOnly? asOfDate, CancellationToken ct)
    {
        // Takes the same single optional asOfDate as the balance sheet.
        var result = await Mediator.Send(new GetGroupCashBankQuery(id, asOfDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/sales-purchase")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupSalesPurchaseDto), 200)]
    public async Task<ActionResult<GroupSalesPurchaseDto>> SalesPurchase(Guid id, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
    {
        // Forwards the optional fromDate and toDate range unchanged.
        var result = await Mediator.Send(new GetGroupSalesPurchaseQuery(id, fromDate, toDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/outstanding")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupOutstandingDto), 200)]
    public async Task<ActionResult<GroupOutstandingDto>> Outstanding(Guid id, [FromQuery] DateOnly? asOfDate, CancellationToken ct)
    {
        // Takes a single optional asOfDate.
        var result = await Mediator.Send(new GetGroupOutstandingQuery(id, asOfDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/stock-summary")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupStockSummaryDto), 200)]
    public async Task<ActionResult<GroupStockSummaryDto>> StockSummary(Guid id, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
    {
        // Forwards the optional fromDate and toDate range unchanged.
        var result = await Mediator.Send(new GetGroupStockSummaryQuery(id, fromDate, toDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/targets")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupTargetsDto), 200)]
    public async Task<ActionResult<GroupTargetsDto>> Targets(Guid id, [FromQuery] DateOnly? asOnDate, CancellationToken ct)
    {
        // Takes a single optional asOnDate.
        var result = await Mediator.Send(new GetGroupTargetsQuery(id, asOnDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/lists/{listKey}")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupRankedListDto), 200)]
    public async Task<ActionResult<GroupRankedListDto>> RankedList(Guid id, string listKey, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
    {
        // listKey is any string taken from the path and is forwarded unchecked. For example,
        // reports/lists/xyz reaches the handler with "xyz", so unknown keys must be handled there.
        var result = await Mediator.Send(new GetGroupRankedListQuery(id, listKey, fromDate, toDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/cash-daybook")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupStatementDto), 200)]
    public async Task<ActionResult<GroupStatementDto>> CashDaybook(Guid id, [FromQuery] DateOnly? date, CancellationToken ct)
    {
        // This report binds a query parameter named date for a single day, unlike the
        // fromDate/toDate names used by the range reports.
        var result = await Mediator.Send(new GetGroupCashDaybookQuery(id, date), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/profit-fund-movement")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupStatementDto), 200)]
    public async Task<ActionResult<GroupStatementDto>> ProfitFundMovement(Guid id, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
    {
        // Forwards the optional fromDate and toDate range unchanged.
        var result = await Mediator.Send(new GetGroupProfitFundMovementQuery(id, fromDate, toDate), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}/reports/gp-pl")]
    [HasPermission("Reports.View")]
    [ProducesResponseType(typeof(GroupStatementDto), 200)]
    public async Task<ActionResult<GroupStatementDto>> GpPl(Guid id, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
    {
        // Forwards the optional fromDate and toDate range unchanged.
        var result = await Mediator.Send(new GetGroupGpPlQuery(id, fromDate, toDate), ct);
        return Ok(result);
    }

    // ===== Group payment approval =================
    // List the group's payment proposals, optionally filtered by status.
    [HttpGet("{id:guid}/payment-approvals")]
    [HasPermission("PaymentApprovals.View")]
    [ProducesResponseType(typeof(GroupPaymentProposalsDto), 200)]
    public async Task<ActionResult<GroupPaymentProposalsDto>> PaymentProposals(
        Guid id, [FromQuery] PaymentProposalStatus? status, CancellationToken ct)
    {
        // When status is absent from the query string it binds to null, and the handler decides
        // how to treat a missing status.
        var result = await Mediator.Send(new GetGroupPaymentProposalsQuery(id, status), ct);
        return Ok(result);
    }

    // Approve many proposals across the group.
    [HttpPost("{id:guid}/payment-approvals/approve")]
    [HasPermission("PaymentApprovals.Approve")]
    [ProducesResponseType(typeof(IReadOnlyList<GroupPaymentActionResultDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<GroupPaymentActionResultDto>>> ApprovePayments(
        Guid id, [FromBody] ApproveGroupPaymentsRequest request, CancellationToken ct)
    {
        // Items and Remarks go to the command as they are, together with the group id from the
        // route. The declared response is a list of GroupPaymentActionResultDto, so the outcome
        // comes back as entries built by the handler.
        var result = await Mediator.Send(
            new ApproveGroupPaymentProposalsCommand(id, request.Items, request.Remarks), ct);
        return Ok(result);
    }

    /// <summary>
    /// Rejecting requires the same PaymentApprovals.Approve permission as approving, so any caller
    /// allowed to approve is also allowed to reject.
    /// </summary>
    [HttpPost("{id:guid}/payment-approvals/reject")]
    [HasPermission("PaymentApprovals.Approve")]
    [ProducesResponseType(typeof(IReadOnlyList<GroupPaymentActionResultDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<GroupPaymentActionResultDto>>> RejectPayments(
        Guid id, [FromBody] RejectGroupPaymentsRequest request, CancellationToken ct)
    {
        // This mirrors the approve call, except that the body supplies Reason instead of Remarks.
        var result = await Mediator.Send(
            new RejectGroupPaymentProposalsCommand(id, request.Items, request.Reason), ct);
        return Ok(result);
    }
}
