/*
 * Exposes head-office HTTP endpoints scoped to one company, covering branch data-safe status,
 * sales, owner balances and aging, decision analyses, connectivity, branch stock, branch policies
 * and user branch access. Each action gathers the company id from the route plus query-string or
 * body values, fills in defaults for omitted values, and wraps them in a query or command record.
 * It sends that record through the inherited Mediator and wraps whatever comes back in a 200
 * response. The actions share no state and can be called in any order. Reads require
 * Branches.View, policy updates require Branches.Manage, and user branch access requires
 * Users.Manage.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.BranchSync.DataSafe;
using BranoRel.Application.Features.BranchSync.HqDashboard;
using BranoRel.Application.Features.BranchSync.Policy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Authorize and the route template apply to every action in the class. The guid constraint means a
/// request whose companyId segment is not a GUID matches no action here.
/// </summary>
[ApiVersion("1.0")]
[Authorize]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/hq")]
public class HqDashboardController : BaseApiController
{
    [HttpGet("data-safe")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(List<DataSafeOverviewRowDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<DataSafeOverviewRowDto>>> DataSafeOverview(Guid companyId, CancellationToken ct)
    {
        // Only the company id is sent, so the handler decides the scope of the overview rows.
        var result = await Mediator.Send(new GetDataSafeOverviewQuery(companyId), ct);
        return Ok(result);
    }

    [HttpGet("sales-pulse")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(BranchSalesPulseDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchSalesPulseDto>> SalesPulse(Guid companyId, [FromQuery] DateOnly? asOf, CancellationToken ct)
    {
        // An omitted asOf is passed on as null, and the handler chooses the effective date.
        var result = await Mediator.Send(new GetBranchSalesPulseQuery(companyId, asOf), ct);
        return Ok(result);
    }

    [HttpGet("branch-analysis")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(BranchSalesAnalysisDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchSalesAnalysisDto>> BranchAnalysis(
        Guid companyId,
        [FromQuery] DateOnly? from,
        [FromQuery] DateOnly? to,
        [FromQuery] string? measure,
        [FromQuery] string? by,
        [FromQuery] string? search,
        [FromQuery] List<Guid>? branchIds,
        [FromQuery] int top = 1000,
        CancellationToken ct = default)
    {
        // Omitted measure and by become "Sales" and "Item", and top falls back to 1000. For
        // example, a request with only by=Branch sends ("Sales", "Branch", top 1000), with the
        // other filters null.
        var result = await Mediator.Send(
            new GetBranchSalesAnalysisQuery(companyId, from, to, measure ?? "Sales", by ?? "Item", search, branchIds, top),
            ct);
        return Ok(result);
    }

    [HttpGet("owner-dashboard")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(OwnerDashboardDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<OwnerDashboardDto>> OwnerDashboard(
        Guid companyId, [FromQuery] DateOnly? asOf, [FromQuery] List<Guid>? branchIds, CancellationToken ct)
    {
        // The last query argument is fixed at null, so callers of this endpoint cannot set it.
        var result = await Mediator.Send(new GetOwnerDashboardQuery(companyId, asOf, branchIds, null), ct);
        return Ok(result);
    }

    [HttpGet("owner-dashboard/balances")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(OwnerBalancesDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<OwnerBalancesDto>> OwnerBalances(
        Guid companyId, [FromQuery] string kind, [FromQuery] DateOnly? asOf, [FromQuery] List<Guid>? branchIds, CancellationToken ct)
    {
        // kind has no default and is passed through unchanged, so validating its value is left to
        // the handler.
        var result = await Mediator.Send(new GetOwnerBalancesQuery(companyId, kind, asOf, branchIds), ct);
        return Ok(result);
    }

    [HttpGet("owner-dashboard/aging")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(OwnerAgingDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<OwnerAgingDto>> OwnerAging(
        Guid companyId, [FromQuery] string kind, [FromQuery] DateOnly? asOf,
        [FromQuery] List<Guid>? branchIds, [FromQuery] Guid? branchId,
        [FromQuery] List<int>? bucketDays, CancellationToken ct)
    {
        // Both a branchIds list and a single branchId can be sent together, and both reach the
        // query as given. Repeated bucketDays parameters bind as a list, so
        // bucketDays=30&bucketDays=60 arrives as [30, 60].
        var result = await Mediator.Send(
            new GetOwnerAgingQuery(companyId, kind, asOf, branchIds, branchId, bucketDays), ct);
        return Ok(result);
    }

    [HttpGet("owner-dashboard/vouchers")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(OwnerVouchersDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<OwnerVouchersDto>> OwnerVouchers(
        Guid companyId, [FromQuery] string measure, [FromQuery] DateOnly from, [FromQuery] DateOnly to,
        [FromQuery] Guid? branchId, CancellationToken ct)
    {
        // from and to are non-nullable here, unlike in the other owner endpoints. The final
        // argument is fixed at 2000 and cannot be changed from the query string.
        var result = await Mediator.Send(
            new GetOwnerVouchersQuery(companyId, measure, from, to, branchId, 2000), ct);
        return Ok(result);
    }

    [HttpGet("decision/abc")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(AbcAnalysisDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AbcAnalysisDto>> Abc(
        Guid companyId,
        [FromQuery] string dimension,
        [FromQuery] string? measure,
        [FromQuery] DateOnly from,
        [FromQuery] DateOnly to,
        [FromQuery] Guid? branchId,
        [FromQuery] decimal? a,
        [FromQuery] decimal? b,
        CancellationToken ct)
    {
        // An omitted measure becomes "value", and omitted a and b become 70m and 90m. A request
        // that supplies only b=85 therefore sends a=70 and b=85.
        var result = await Mediator.Send(
            new GetAbcAnalysisQuery(companyId, dimension, measure ?? "value", from, to, branchId,
                a ?? 70m, b ?? 90m),
            ct);
        return Ok(result);
    }

    [HttpGet("decision/stock-turnover")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(StockTurnoverDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockTurnoverDto>> StockTurnover(
        Guid companyId,
        [FromQuery] DateOnly from,
        [FromQuery] DateOnly to,
        [FromQuery] Guid? branchId,
        [FromQuery] int? fastDays,
        [FromQuery] int? slowDays,
        CancellationToken ct)
    {
        // Omitted fastDays and slowDays become 30 and 120. Each is defaulted independently, so
        // fastDays=14 alone sends (14, 120).
        var result = await Mediator.Send(
            new GetStockTurnoverQuery(companyId, from, to, branchId, fastDays ?? 30, slowDays ?? 120),
            ct);
        return Ok(result);
    }

    [HttpGet("decision/branch-performance")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(BranchPerformanceDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchPerformanceDto>> BranchPerformance(
        Guid companyId,
        [FromQuery] DateOnly from,
        [FromQuery] DateOnly to,
        [FromQuery] List<Guid>? branchIds,
        CancellationToken ct)
    {
        // An empty branchIds list is turned into null, so a request with no branchIds and one with
        // an empty list both reach the handler as null.
        var result = await Mediator.Send(
            new GetBranchPerformanceQuery(companyId, from, to, branchIds is { Count: > 0 } ? branchIds : null),
            ct);
        return Ok(result);
    }
    
    [HttpGet("connectivity")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(BranchConnectivitySummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchConnectivitySummaryDto>> Connectivity(Guid companyId, CancellationToken ct)
    {
        // Only the company id is sent, and the summary shape is decided by the handler.
        var result = await Mediator.Send(new GetBranchConnectivityQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// أرصدة الأصناف في الفروع المتصلة.
    /// </summary>
    [HttpGet("branch-stock")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(BranchStockDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchStockDto>> BranchStock(
        Guid companyId,
        [FromQuery] string? search,
        [FromQuery] bool onlyWithStock = false,
        [FromQuery] bool onlyShortages = false,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 100,
        CancellationToken ct = default)
    {
        // Both flags default to false, page defaults to 1 and pageSize to 100, and any range
        // checks on these values are left to the handler. The last query argument is fixed at null
        // and cannot be set through this endpoint.
        var result = await Mediator.Send(new GetBranchStockQuery(companyId, search, onlyWithStock, onlyShortages, page, pageSize, null), ct);
        return Ok(result);
    }

    [HttpGet("branch-policies")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(List<BranchPolicyDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<BranchPolicyDto>>> BranchPolicies(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetBranchPoliciesQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// This is the only policy endpoint that changes data, so it requires Branches.Manage rather
    /// than Branches.View. The branch id comes from the route and the policy object from the
    /// request body.
    /// </summary>
    [HttpPut("branch-policies/{branchId:guid}")]
    [HasPermission("Branches.Manage")]
    [ProducesResponseType(typeof(BranchPolicyDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchPolicyDto>> UpdateBranchPolicy(
        Guid companyId, Guid branchId, [FromBody] BranchPolicy policy, CancellationToken ct)
    {
        // The handler's returned policy DTO is sent back as the response body.
        var result = await Mediator.Send(new UpdateBranchPolicyCommand(companyId, branchId, policy), ct);
        return Ok(result);
    }

    /// <summary>
    /// Listing user branch access is guarded by Users.Manage, not a Branches permission.
    /// </summary>
    [HttpGet("user-branch-access")]
    [HasPermission("Users.Manage")]
    [ProducesResponseType(typeof(List<UserBranchAccessDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<UserBranchAccessDto>>> UserBranchAccess(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetUserBranchAccessQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPut("user-branch-access/{userId:guid}")]
    [HasPermission("Users.Manage")]
    [ProducesResponseType(typeof(UserBranchAccessDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<UserBranchAccessDto>> SetUserBranchAccess(
        Guid companyId, Guid userId, [FromBody] List<Guid> branchIds, CancellationToken ct)
    {
        // The body's branchIds list is forwarded exactly as received, with the target user taken
        // from the route. No empty-list conversion happens here, unlike BranchPerformance.
        var result = await Mediator.Send(new SetUserBranchAccessCommand(companyId, userId, branchIds), ct);
        return Ok(result);
    }
}
