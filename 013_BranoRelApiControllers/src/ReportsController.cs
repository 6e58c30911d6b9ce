/*
 * Serves the company-scoped reports API under api/v{version}/companies/{companyId}/reports. Every
 * action takes the company id from the route, packs it with route and query values into one query
 * or command object, sends that through the inherited Mediator, and wraps the reply, nearly always
 * as 200 OK. The class-level Authorize and Reports.View permission attributes sit over every
 * action, and many actions stack a report-access or extra permission attribute on top. The static
 * category-to-register-key table is the only field and is read only by VoucherRegister. A few
 * actions fill in defaults, inspect reportKey claims, or parse a raw JSON body themselves before
 * sending.
 */
using Asp.Versioning;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Compliance.Dtos;
using BranoRel.Application.Features.Compliance.Queries;
using BranoRel.Application.Features.Reports.Commands;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Reports.SalesTaxRegister;
using BranoRel.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>Read-only financial reports.</summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/reports")]
[Authorize]
[HasPermission("Reports.View")]
public class ReportsController : BaseApiController
{
    /// <summary>Voucher category → register report key the user must hold to view that register.</summary>
    private static readonly Dictionary<VoucherCategory, string> VoucherRegisterReportKeys = new()
    {
        [VoucherCategory.Sales] = "sales-register",
        [VoucherCategory.PosInvoice] = "pos-register",
        [VoucherCategory.Purchase] = "purchase-register",
        [VoucherCategory.Contra] = "contra-register",
        [VoucherCategory.Payment] = "payment-register",
        [VoucherCategory.Receipt] = "receipt-register",
        [VoucherCategory.Journal] = "journal-register",
        [VoucherCategory.DebitNote] = "debit-note-register",
        [VoucherCategory.CreditNote] = "credit-note-register",
        [VoucherCategory.ManufacturingJournal] = "mfg-journal-register",
        [VoucherCategory.StockJournal] = "stock-transfer-register",
        [VoucherCategory.PhysicalStock] = "physical-stock-register"
    };

    /// <summary>Trial balance as of a date.</summary>
    [HttpGet("trial-balance")]
    [HasReportAccess("trial-balance", "receivables-ledger-balances", "payables-ledger-balances")]
    [ProducesResponseType(typeof(TrialBalanceDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TrialBalanceDto>> TrialBalance(
        Guid companyId, [FromQuery] DateOnly? asOfDate, [FromQuery] DateOnly? fromDate, CancellationToken ct)
    {
        // asOfDate and fromDate are both optional and forwarded unchanged. An omitted value
        // reaches GetTrialBalanceQuery as null, and picking a date in its place is left to
        // whatever handles that query.
        var result = await Mediator.Send(new GetTrialBalanceQuery(companyId, asOfDate, fromDate), ct);
        // The result is returned as 200 OK with no null check. The voucher item-profitability
        // endpoint is different: it turns a null result into 204.
        return Ok(result);
    }

    /// <summary>Profit and loss between two dates.</summary>
    [HttpGet("profit-and-loss")]
    [HasReportAccess("profit-and-loss", "trading-pl")]
    [ProducesResponseType(typeof(ProfitAndLossDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ProfitAndLossDto>> ProfitAndLoss(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate, CancellationToken ct)
    {
        // Unlike the trial balance, both dates here are non-nullable DateOnly values, so this call
        // never sends null for them. When one is missing from the query string, binding leaves
        // DateOnly.MinValue. Nothing at this layer checks that fromDate comes before toDate.
        var result = await Mediator.Send(new GetProfitAndLossQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>Returns the closing-stock basis (stock ledger vs trading-group).</summary>
    [HttpGet("stock-basis")]
    [ProducesResponseType(typeof(StockBasisDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockBasisDto>> GetStockBasis(Guid companyId, CancellationToken ct)
    {
        // Reads the current closing-stock basis. There is no report-access attribute, so only the
        // class-level attributes guard it.
        var result = await Mediator.Send(new GetStockBasisQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>Switches the closing-stock basis between the stock ledger and the trading-group method.</summary>
    [HttpPut("stock-basis")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(StockBasisDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockBasisDto>> SetStockBasis(
        Guid companyId, [FromBody] StockBasisRequest request, CancellationToken ct)
    {
        // Only UseStockLedger is read from the body. It is a nullable bool, so a body that omits
        // it or sets it to null sends null to SetStockBasisCommand, and that command decides what
        // null means. This action carries the Companies.Manage permission attribute in addition to
        // the class-level Reports.View one.
        var result = await Mediator.Send(new SetStockBasisCommand(companyId, request.UseStockLedger), ct);
        // The PUT answers with a StockBasisDto, the same DTO type the GET on this route returns. A
        // client can therefore use either response the same way.
        return Ok(result);
    }

    /// <summary>Returns the stock valuation method.</summary>
    [HttpGet("stock-costing")]
    [ProducesResponseType(typeof(StockCostingDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockCostingDto>> GetStockCosting(Guid companyId, CancellationToken ct)
    {
        // Read side of the stock-costing pair. The PUT on the same route takes the method as a
        // plain string.
        var result = await Mediator.Send(new GetStockCostingQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>Sets the stock valuation method.</summary>
    [HttpPut("stock-costing")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(StockCostingDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockCostingDto>> SetStockCosting(
        Guid companyId, [FromBody] StockCostingRequest request, CancellationToken ct)
    {
        // request.Method is forwarded to SetStockCostingCommand exactly as received. The
        // controller does no checking against a list of allowed method names; any such check
        // belongs to the command.
        var result = await Mediator.Send(new SetStockCostingCommand(companyId, request.Method), ct);
        return Ok(result);
    }

    /// <summary>Returns the selected margin/costing mode for item-wise profitability.</summary>
    [HttpGet("margin-costing")]
    [ProducesResponseType(typeof(MarginCostingDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MarginCostingDto>> GetMarginCosting(
        Guid companyId, CancellationToken ct)
    {
        // The query type is written with its full namespace. That pins this call to the
        // Reports.Queries GetMarginCostingQuery, whatever the imported namespaces also contain.
        var result = await Mediator.Send(
            new BranoRel.Application.Features.Reports.Queries.GetMarginCostingQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>Sets the margin/costing mode, with an optional production cost.</summary>
    [HttpPut("margin-costing")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(MarginCostingDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MarginCostingDto>> SetMarginCosting(
        Guid companyId, [FromBody] MarginCostingRequest request, CancellationToken ct)
    {
        // Method and ProductionCost are both forwarded as strings. ProductionCost is nullable in
        // MarginCostingRequest, so leaving it out sends null. The command type lives in the
        // Reports.Queries namespace and is named in full here.
        var result = await Mediator.Send(
            new BranoRel.Application.Features.Reports.Queries.SetMarginCostingCommand(
                companyId, request.Method, request.ProductionCost), ct);
        return Ok(result);
    }

    /// <summary>
    /// Per-item margin calculation audit for a single stock item. Defaults to the
    /// current month up to today.
    /// </summary>
    [HttpGet("margin-explain/{stockItemId:guid}")]
    [ProducesResponseType(typeof(MarginExplainDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MarginExplainDto>> MarginExplain(
        Guid companyId,
        Guid stockItemId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        CancellationToken ct)
    {
        // Today is read once from BusinessClock and reused for both defaults. Both bounds
        // therefore come from the same day, even if the request straddles midnight.
        var today = BusinessClock.Today;
        // Each bound is defaulted on its own. With neither given and today being the 17th, the
        // range runs from the 1st of this month to the 17th. With only toDate given, fromDate
        // still becomes the 1st of the current month, so a toDate in an earlier month yields a
        // from later than the to; nothing here reorders or rejects that.
        var result = await Mediator.Send(
            new BranoRel.Application.Features.Reports.Queries.GetMarginExplainQuery(
                companyId, stockItemId,
                fromDate ?? new DateOnly(today.Year, today.Month, 1),
                toDate ?? today),
            ct);
        // The explain DTO is returned as produced. This drill-down has no report-access attribute,
        // only the class-level ones.
        return Ok(result);
    }

    /// <summary>Preview closing-stock valuation for selected costing modes.</summary>
    [HttpGet("stock-costing/compare")]
    [ProducesResponseType(typeof(StockCostingComparisonDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockCostingComparisonDto>> CompareStockCosting(
        Guid companyId,
        [FromQuery] DateOnly? asOfDate,
        CancellationToken ct)
    {
        // asOfDate stays nullable and is forwarded as-is. Choosing a comparison date when it is
        // absent is left to the CompareStockCostingQuery handler. This preview has no
        // report-access attribute.
        var result = await Mediator.Send(new CompareStockCostingQuery(companyId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>Balance sheet as of a date.</summary>
    [HttpGet("balance-sheet")]
    [HasReportAccess("balance-sheet")]
    [ProducesResponseType(typeof(BalanceSheetDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BalanceSheetDto>> BalanceSheet(
        Guid companyId, [FromQuery] DateOnly? asOfDate, CancellationToken ct)
    {
        // A missing asOfDate goes through as null. balance-sheet is the only report key listed on
        // this endpoint.
        var result = await Mediator.Send(new GetBalanceSheetQuery(companyId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>Running statement of one ledger.</summary>
    [HttpGet("ledger-statement/{ledgerId:guid}")]
    [ProducesResponseType(typeof(LedgerStatementDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerStatementDto>> LedgerStatement(
        Guid companyId, Guid ledgerId,
        [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate,
        [FromQuery] bool includeGrossProfit, CancellationToken ct)
    {
        // ledgerId comes from the route, and the guid constraint means a non-GUID segment never
        // matches this action. includeGrossProfit is a non-nullable bool, so omitting it binds
        // false and the statement is requested without gross profit.
        var result = await Mediator.Send(
            new GetLedgerStatementQuery(companyId, ledgerId, fromDate, toDate, includeGrossProfit), ct);
        return Ok(result);
    }

    /// <summary>Voucher register for a category, optionally with line-item profitability.
    /// For categories with a register report key the user must hold that key (or the
    /// admin key "*"), otherwise 403.</summary>
    [HttpGet("voucher-register")]
    [ProducesResponseType(typeof(VoucherRegisterDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    public async Task<ActionResult<VoucherRegisterDto>> VoucherRegister(
        Guid companyId,
        [FromQuery] VoucherCategory category,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] bool includeProfitability,
        CancellationToken ct)
    {
        // Admin report key "*" bypasses the check; otherwise the category's register key is required.
        if (VoucherRegisterReportKeys.TryGetValue(category, out var registerReportKey)
            && !User.HasClaim("reportKey", "*")
            && !User.HasClaim("reportKey", registerReportKey))
        {
            // Forbid returns a ForbidResult, which hands the response to the authentication
            // scheme's forbid handling; the 403 is declared above. Example: category Sales maps to
            // sales-register. A user whose only reportKey claim is purchase-register fails both
            // HasClaim checks and ends here, while a user holding either sales-register or * skips
            // this branch.
            return Forbid();
        }

        // For a category that is not in VoucherRegisterReportKeys, TryGetValue returns false and
        // the condition short-circuits. Such categories reach this query with no per-register
        // claim check. includeProfitability binds false when omitted.
        var result = await Mediator.Send(
            new GetVoucherRegisterQuery(companyId, category, fromDate, toDate, includeProfitability), ct);
        // The register DTO is returned whole. Any filtering of rows by the user's keys, beyond the
        // category gate above, is not done in this action.
        return Ok(result);
    }

    /// <summary>Line-item profitability of one voucher; 204 when there is no result.</summary>
    [HttpGet("vouchers/{voucherId:guid}/item-profitability")]
    [ProducesResponseType(typeof(VoucherItemProfitabilityDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<ActionResult<VoucherItemProfitabilityDto>> VoucherItemProfitability(
        Guid companyId, Guid voucherId, CancellationToken ct)
    {
        // The profitability query can yield null. The result is held in a local so it can be
        // tested before the response type is chosen.
        var dto = await Mediator.Send(
            new GetVoucherItemProfitabilityQuery(companyId, voucherId), ct);
        // A null result becomes 204 with no body rather than 200 with a null payload. Any non-null
        // DTO is returned as 200.
        return dto is null ? NoContent() : Ok(dto);
    }

    /// <summary>Receivables and payables bill outstanding.</summary>
    [HttpGet("outstanding-bills")]
    [HasReportAccess("outstanding-bills",
        "outstanding-receivables", "outstanding-payables",
        "outstanding-by-ledger", "outstanding-by-group",
        "overdue-receivables", "overdue-payables")]
    [ProducesResponseType(typeof(OutstandingBillsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<OutstandingBillsDto>> OutstandingBills(
        Guid companyId,
        [FromQuery] DateOnly? asOfDate,
        [FromQuery] UnreferencedSettlementMethod? method,
        CancellationToken ct)
    {
        // method is an optional enum. When it is absent, `?? default` substitutes the enum's zero
        // value, so the query always receives a concrete settlement method and never null.
        // asOfDate, by contrast, stays nullable. Seven report keys are listed on the attribute:
        // the receivable, payable, by-ledger, by-group and overdue variants.
        var result = await Mediator.Send(
            new GetOutstandingBillsQuery(companyId, asOfDate, method ?? default), ct);
        return Ok(result);
    }

    /// <summary>Balance ageing for the account groups under a root account group.</summary>
    [HttpGet("account-group-ageing")]
    [HasReportAccess("account-group-ageing")]
    [ProducesResponseType(typeof(AccountGroupAgeingDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AccountGroupAgeingDto>> AccountGroupAgeing(
        Guid companyId,
        [FromQuery] DateOnly? asOfDate,
        [FromQuery] Guid rootAccountGroupId,
        CancellationToken ct)
    {
        // rootAccountGroupId is a non-nullable Guid. If the query string omits it, binding leaves
        // Guid.Empty, and that is what the query receives. asOfDate is optional and may arrive as
        // null.
        var result = await Mediator.Send(new GetAccountGroupAgeingQuery(companyId, asOfDate, rootAccountGroupId), ct);
        return Ok(result);
    }

    /// <summary>Sales by salesman.</summary>
    [HttpGet("salesmen-performance")]
    [HasReportAccess("salesmen-performance")]
    [ProducesResponseType(typeof(SalesmanPerformanceReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SalesmanPerformanceReportDto>> SalesmenPerformance(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        CancellationToken ct)
    {
        // Both dates are optional and forwarded nullable. This endpoint and the counter-salesmen
        // one below build their queries the same way but carry separate report keys.
        var result = await Mediator.Send(new GetSalesmenPerformanceQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>Counter-salesman performance.</summary>
    [HttpGet("counter-salesmen-performance")]
    [HasReportAccess("counter-salesmen-performance")]
    [ProducesResponseType(typeof(CounterSalesmanPerformanceReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CounterSalesmanPerformanceReportDto>> CounterSalesmenPerformance(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        CancellationToken ct)
    {
        // Same nullable-date pass-through as salesmen-performance. The report key is
        // counter-salesmen-performance.
        var result = await Mediator.Send(new GetCounterSalesmenPerformanceQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>Receivables from customers, grouped by salesman.</summary>
    [HttpGet("salesmen-receivables")]
    [HasReportAccess("salesmen-receivable")]
    [ProducesResponseType(typeof(SalesmanReceivablesDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SalesmanReceivablesDto>> SalesmenReceivables(
        Guid companyId, [FromQuery] DateOnly? asOfDate, CancellationToken ct)
    {
        // The report key is salesmen-receivable, singular, while the route segment is
        // salesmen-receivables. The two strings are independent, so renaming one does not rename
        // the other.
        var result = await Mediator.Send(new GetSalesmenReceivablesQuery(companyId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>Overdue receivables, grouped by salesman.</summary>
    [HttpGet("salesmen-overdue")]
    [HasReportAccess("salesmen-overdue")]
    [ProducesResponseType(typeof(SalesmanOverdueReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SalesmanOverdueReportDto>> SalesmenOverdue(
        Guid companyId, [FromQuery] DateOnly? asOfDate, CancellationToken ct)
    {
        // Only an as-of date is taken. Unlike bad-debtors, no days threshold or minimum amount is
        // accepted here.
        var result = await Mediator.Send(new GetSalesmenOverdueQuery(companyId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>Cash flow statement between two dates.</summary>
    [HttpGet("cash-flow")]
    [HasReportAccess("cash-flow")]
    [ProducesResponseType(typeof(CashFlowDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashFlowDto>> CashFlow(
        Guid companyId, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
    {
        // The full statement takes nullable dates and carries the cash-flow report key. The
        // summary endpoint below requires both dates by type and has no report-access attribute.
        var result = await Mediator.Send(new BranoRel.Application.Features.Reports.Queries.GetCashFlowQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>Compact cash-flow outcome — operating / investing / financing.</summary>
    [HttpGet("cash-flow-summary")]
    [ProducesResponseType(typeof(CashFlowSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashFlowSummaryDto>> CashFlowSummary(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate, CancellationToken ct)
    {
        // Both dates are non-nullable here. A request missing either still builds a query, using
        // DateOnly.MinValue for that bound instead of null.
        var result = await Mediator.Send(
            new BranoRel.Application.Features.Reports.Queries.GetCashFlowSummaryQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>Funds flow statement — structural inflow/outflow of funds between two dates.</summary>
    [HttpGet("funds-flow")]
    [HasReportAccess("funds-flow")]
    [ProducesResponseType(typeof(FundsFlowDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<FundsFlowDto>> FundsFlow(
        Guid companyId, [FromQuery] DateOnly? fromDate, [FromQuery] DateOnly? toDate, CancellationToken ct)
    {
        // Same shape as cash-flow: nullable dates passed through, with the funds-flow report key
        // on the attribute.
        var result = await Mediator.Send(new BranoRel.Application.Features.Reports.Queries.GetFundsFlowQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>Compact funds-flow outcome between two dates.</summary>
    [HttpGet("funds-flow-summary")]
    [ProducesResponseType(typeof(FundsFlowSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<FundsFlowSummaryDto>> FundsFlowSummary(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate, CancellationToken ct)
    {
        // Mirrors the cash-flow summary: dates are non-nullable and there is no report-access
        // attribute, so only the class-level attributes guard it.
        var result = await Mediator.Send(
            new BranoRel.Application.Features.Reports.Queries.GetFundsFlowSummaryQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>Cash &amp; Bank position — total liquidity and per-account balances.</summary>
    [HttpGet("cash-bank-summary")]
    [HasReportAccess("cash-bank-summary")]
    [ProducesResponseType(typeof(CashBankSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashBankSummaryDto>> CashBankSummary(
        Guid companyId, [FromQuery] DateOnly? asOfDate, CancellationToken ct)
    {
        // A single optional as-of date drives the whole liquidity position. With none given, the
        // query receives null.
        var result = await Mediator.Send(new GetCashBankSummaryQuery(companyId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>Account-group drill-down report.</summary>
    [HttpGet("account-group-summary")]
    [HasReportAccess("account-group-summary")]
    [ProducesResponseType(typeof(AccountGroupSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AccountGroupSummaryDto>> AccountGroupSummary(
        Guid companyId,
        [FromQuery] DateOnly? asOfDate,
        CancellationToken ct)
    {
        // asOfDate is the only filter. The drill-down into a chosen group's vouchers is the
        // separate group-vouchers route below.
        var result = await Mediator.Send(new GetAccountGroupSummaryQuery(companyId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>Account-group vouchers register.</summary>
    [HttpGet("group-vouchers/{groupId:guid}")]
    [HasReportAccess("group-vouchers")]
    [ProducesResponseType(typeof(GroupVouchersDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GroupVouchersDto>> GroupVouchers(
        Guid companyId,
        Guid groupId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        CancellationToken ct)
    {
        // groupId is a route GUID, and both dates are required by type. The account-group summary
        // above has no such route parameter, so this endpoint is where one group is picked.
        var result = await Mediator.Send(new GetGroupVouchersQuery(companyId, groupId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>All ledgers with a negative closing balance, regardless of group.</summary>
    [HttpGet("negative-ledgers")]
    [HasReportAccess("negative-ledgers")]
    [ProducesResponseType(typeof(NegativeLedgersDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<NegativeLedgersDto>> NegativeLedgers(
        Guid companyId,
        [FromQuery] DateOnly? asOfDate,
        CancellationToken ct)
    {
        // Only an as-of date is passed. Deciding which closing balances count as negative is up to
        // GetNegativeLedgersQuery.
        var result = await Mediator.Send(new GetNegativeLedgersQuery(companyId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>Financial ratio analysis (liquidity, leverage, profitability, activity).</summary>
    [HttpGet("ratio-analysis")]
    [HasReportAccess("ratio-analysis")]
    [ProducesResponseType(typeof(RatioAnalysisDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RatioAnalysisDto>> RatioAnalysis(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? asOfDate,
        CancellationToken ct)
    {
        // The parameters are fromDate and asOfDate, not fromDate and toDate, and they go to the
        // query in that order. Either one may be null.
        var result = await Mediator.Send(new GetRatioAnalysisQuery(companyId, fromDate, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>Item-wise profitability of sales over a date range.</summary>
    [HttpGet("item-profitability")]
    [HasReportAccess("gross-profit-item-wise")]
    [ProducesResponseType(typeof(ItemProfitabilityDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ItemProfitabilityDto>> ItemProfitability(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate, CancellationToken ct)
    {
        // The route says item-profitability while the report key is gross-profit-item-wise. Both
        // dates are non-nullable.
        var result = await Mediator.Send(new GetItemProfitabilityQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>
    /// Top moving stock items by quantity for the selected period.
    /// </summary>
    [HttpGet("top-moving-items")]
    [HasReportAccess("top-moving-products-month")]
    [ProducesResponseType(typeof(TopMovingStockItemsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TopMovingStockItemsDto>> TopMovingItems(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] int take = 10,
        CancellationToken ct = default)
    {
        // This endpoint pins the query to all item groups and to the SalesOnly scope, with take
        // defaulting to 10. Like top-moving-stock-items, it requires the same report key
        // as well as Reports.View.
        var r = await Mediator.Send(new GetTopMovingStockItemsQuery(
            companyId,
            FromDate: fromDate,
            ToDate: toDate,
            Take: take,
            ItemGroupId: null,
            Scope: BranoRel.Application.Features.Reports.Queries.TopCustomersScope.Month), ct);
        // Compared with top-moving-stock-items further down, this action requires both dates,
        // always sends ItemGroupId null, and always sends TopCustomersScope.Month. take still
        // falls back to 10 when omitted and is forwarded without bounds checks, so take=0 or a
        // negative value reaches the query unchanged.
        return Ok(r);
    }

    /// <summary>Group-wise profitability of sales over a date range.</summary>
    [HttpGet("item-group-profitability")]
    [HasReportAccess("group-profitability")]
    [ProducesResponseType(typeof(ItemGroupProfitabilityDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ItemGroupProfitabilityDto>> ItemGroupProfitability(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate, CancellationToken ct)
    {
        // Group-level counterpart of item-profitability, with required dates and its own
        // group-profitability key.
        var result = await Mediator.Send(new GetItemGroupProfitabilityQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>
    /// Sales Order vs Dispatch quantity comparison per SO line.
    /// </summary>
    [HttpGet("sales-order-fulfilment")]
    [HasReportAccess("sales-order-fulfilment")]
    [ProducesResponseType(typeof(BranoRel.Application.Features.Reports.Queries.SalesOrderFulfilmentDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranoRel.Application.Features.Reports.Queries.SalesOrderFulfilmentDto>> SalesOrderVsDispatch(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] Guid? partyLedgerId,
        [FromQuery] Guid? stockItemId,
        CancellationToken ct)
    {
        // partyLedgerId and stockItemId are optional and go through as null when omitted; applying
        // them is the query's job. The action is named SalesOrderVsDispatch while its route is
        // sales-order-fulfilment, so the names cannot be searched interchangeably.
        var dto = await Mediator.Send(
            new BranoRel.Application.Features.Reports.Queries.GetSalesOrderFulfilmentQuery(
                companyId, fromDate, toDate, partyLedgerId, stockItemId), ct);
        return Ok(dto);
    }

    /// <summary>Item-wise stock ageing as of a date.</summary>
    [HttpGet("stock-ageing")]
    [HasReportAccess("stock-ageing")]
    [ProducesResponseType(typeof(StockAgeingDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockAgeingDto>> StockAgeing(
        Guid companyId, [FromQuery] DateOnly? asOfDate, CancellationToken ct)
    {
        // A missing asOfDate is forwarded as null to GetStockAgeingQuery.
        var result = await Mediator.Send(new GetStockAgeingQuery(companyId, asOfDate), ct);
        return Ok(result);
    }

    /// <summary>Stock movement (inward/outward/movement) per item over a date range.</summary>
    [HttpGet("stock-movement")]
    [HasReportAccess("stock-summary", "movement-item-wise")]
    [ProducesResponseType(typeof(StockMovementDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockMovementDto>> StockMovement(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate, CancellationToken ct)
    {
        // Two report keys are listed, stock-summary and movement-item-wise. Both dates are
        // required by type.
        var result = await Mediator.Send(new GetStockMovementQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>
    /// Inward/outward/closing movement analysis, with optional item, stock group
    /// and stock category filters narrowing the item subset.
    /// </summary>
    [HttpGet("movement-analysis")]
    [HasReportAccess("movement-item-wise",
        "stock-group-analysis", "movement-item-category-wise")]
    [ProducesResponseType(typeof(MovementAnalysisDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MovementAnalysisDto>> MovementAnalysis(
        Guid companyId,
        [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate,
        [FromQuery] Guid? stockItemId, [FromQuery] Guid? stockGroupId,
        [FromQuery] Guid? stockCategoryId,
        CancellationToken ct)
    {
        // All three filters are optional Guids, sent in the order item, stock group, stock
        // category. Any combination, including none of them, builds the query object.
        var result = await Mediator.Send(
            new GetMovementAnalysisQuery(companyId, fromDate, toDate,
                stockItemId, stockGroupId, stockCategoryId), ct);
        return Ok(result);
    }

    /// <summary>GST summary (rate-wise taxable/CGST/SGST/IGST) over a date range.</summary>
    [HttpGet("gst-summary")]
    [HasReportAccess("gst-summary")]
    [ProducesResponseType(typeof(GstSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GstSummaryDto>> GstSummary(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate,
        [FromQuery] string? gstin, CancellationToken ct)
    {
        // gstin is an optional string passed through with no trimming or case change, so the
        // handler sees exactly what arrived in the query string.
        var result = await Mediator.Send(new GetGstSummaryQuery(companyId, fromDate, toDate, gstin), ct);
        return Ok(result);
    }

    /// <summary>Active company GSTINs (filter-dropdown data source).</summary>
    [HttpGet("gstins")]
    [ProducesResponseType(typeof(List<GstinOptionDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<GstinOptionDto>>> Gstins(Guid companyId, CancellationToken ct)
    {
        // The namespace is written relative to BranoRel, as Application.Features..., which
        // resolves because this file's namespace sits under BranoRel. The list is returned as-is,
        // and the action has no report-access attribute.
        var result = await Mediator.Send(new Application.Features.Reports.Common.GetCompanyGstinsQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>HSN / SAC summary (quantity, taxable, GST components) over a date range.</summary>
    [HttpGet("hsn-summary")]
    [HasReportAccess("hsn-summary")]
    [ProducesResponseType(typeof(HsnSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<HsnSummaryDto>> HsnSummary(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate,
        [FromQuery] string? gstin, CancellationToken ct)
    {
        // Same parameter shape as gst-summary: required dates and an optional gstin forwarded
        // unchanged.
        var result = await Mediator.Send(new GetHsnSummaryQuery(companyId, fromDate, toDate, gstin), ct);
        return Ok(result);
    }

    /// <summary>Ledger movement (debit/credit/change/closing) per ledger over a date range.</summary>
    [HttpGet("ledger-movement")]
    [HasReportAccess("ledger-movement")]
    [ProducesResponseType(typeof(LedgerMovementDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LedgerMovementDto>> LedgerMovement(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] Guid?    ledgerId,
        [FromQuery] Guid?    accountGroupId,
        CancellationToken ct)
    {
        // ledgerId and accountGroupId are both optional. This query takes ledger before group,
        // while GetAccountMovementAnalysisQuery takes group before ledger, so the positional order
        // differs between the two calls.
        var result = await Mediator.Send(
            new GetLedgerMovementQuery(companyId, fromDate, toDate, ledgerId, accountGroupId), ct);
        return Ok(result);
    }

    /// <summary>Account-group movement (debit/credit/change/closing) per group over a date range.</summary>
    [HttpGet("group-movement")]
    [HasReportAccess("group-movement")]
    [ProducesResponseType(typeof(GroupMovementDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GroupMovementDto>> GroupMovement(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] Guid? accountGroupId,
        CancellationToken ct)
    {
        // Only an account-group filter applies here, not a ledger filter, unlike ledger-movement
        // and account-movement-analysis.
        var result = await Mediator.Send(
            new GetGroupMovementQuery(companyId, fromDate, toDate, accountGroupId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Combined inward / outward / net movement across both the Ledger
    /// tree and the Account-Group tree, produced in one call.
    /// </summary>
    [HttpGet("account-movement-analysis")]
    [HasReportAccess("ledger-movement", "group-movement")]
    [ProducesResponseType(typeof(AccountMovementAnalysisDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<AccountMovementAnalysisDto>> AccountMovementAnalysis(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] Guid? accountGroupId,
        [FromQuery] Guid? ledgerId,
        CancellationToken ct)
    {
        // The attribute lists ledger-movement and group-movement, the keys of the two separate
        // movement reports above. Both optional filters are forwarded, group first and then
        // ledger.
        var result = await Mediator.Send(
            new GetAccountMovementAnalysisQuery(
                companyId, fromDate, toDate, accountGroupId, ledgerId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Inward, outward and net movement per stock category over a date range, optionally limited to
    /// one stockCategoryId. It reuses the movement-item-category-wise key that movement-analysis
    /// also lists.
    /// </summary>
    [HttpGet("item-category-movement")]
    [HasReportAccess("movement-item-category-wise")]
    [ProducesResponseType(typeof(ItemCategoryMovementDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ItemCategoryMovementDto>> ItemCategoryMovement(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] Guid? stockCategoryId,
        CancellationToken ct)
    {
        // A null stockCategoryId is forwarded as null, leaving the category scope to the query.
        var result = await Mediator.Send(
            new GetItemCategoryMovementQuery(companyId, fromDate, toDate, stockCategoryId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Stock-group movement over a date range, with optional stock-group, account-group and ledger
    /// filters. It carries the stock-group-analysis key that movement-analysis also lists.
    /// </summary>
    [HttpGet("stock-group-movement")]
    [HasReportAccess("stock-group-analysis")]
    [ProducesResponseType(typeof(StockGroupMovementDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockGroupMovementDto>> StockGroupMovement(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] Guid? stockGroupId,
        [FromQuery] Guid? accountGroupId,
        [FromQuery] Guid? ledgerId,
        CancellationToken ct)
    {
        // The three filters go in the order stock group, account group, ledger. Stock-side and
        // account-side filters can be combined in one request.
        var result = await Mediator.Send(
            new GetStockGroupMovementQuery(companyId, fromDate, toDate,
                stockGroupId, accountGroupId, ledgerId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Voucher drill-down for a single stock item — the inward or
    /// outward voucher lines that contributed to the item's movement
    /// during the period, optionally scoped to an account chain.
    /// </summary>
    [HttpGet("stock-movement-vouchers/{stockItemId:guid}")]
    [ProducesResponseType(typeof(StockMovementVouchersDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockMovementVouchersDto>> StockMovementVouchers(
        Guid companyId,
        Guid stockItemId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] bool isInward,
        [FromQuery] Guid? accountGroupId,
        [FromQuery] Guid? ledgerId,
        CancellationToken ct)
    {
        // isInward binds false when omitted, so a request without it asks for the outward side.
        // accountGroupId and ledgerId are forwarded as null when absent. This drill-down has no
        // report-access attribute.
        var result = await Mediator.Send(
            new GetStockMovementVouchersQuery(
                companyId, stockItemId, fromDate, toDate,
                isInward, accountGroupId, ledgerId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Sales study — ledger-wise and account-group-wise sales revenue
    /// summaries.
    /// </summary>
    [HttpGet("sales-study")]
    [HasReportAccess("sales-study-ledgerwise", "sales-study-groupwise")]
    [ProducesResponseType(typeof(SalesStudyDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SalesStudyDto>> SalesStudy(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        CancellationToken ct)
    {
        // One query returns both the ledger-wise and the group-wise summaries, and the attribute
        // lists both sales-study keys.
        var result = await Mediator.Send(
            new GetSalesStudyQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>GSTR-1 outward-supply return data.</summary>
    [HttpGet("gstr1")]
    [ProducesResponseType(typeof(Gstr1Dto), StatusCodes.Status200OK)]
    public async Task<ActionResult<Gstr1Dto>> Gstr1(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] string? gstin,
        CancellationToken ct)
    {
        // The GSTR-1 endpoints have no report-access attribute, so only the class-level attributes
        // guard them. gstin is optional and forwarded as received.
        var result = await Mediator.Send(
            new GetGstr1ReturnQuery(companyId, fromDate, toDate, gstin), ct);
        return Ok(result);
    }

    /// <summary>GSTR-1 as GSTN portal JSON.</summary>
    [HttpGet("gstr1/portal-json")]
    [ProducesResponseType(typeof(Gstr1PortalPayloadDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<Gstr1PortalPayloadDto>> Gstr1PortalJson(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] string? gstin,
        CancellationToken ct)
    {
        // Takes the same inputs as the GSTR-1 data endpoint; only the query type changes, yielding
        // the portal payload DTO.
        var result = await Mediator.Send(
            new GetGstr1PortalJsonQuery(companyId, fromDate, toDate, gstin), ct);
        return Ok(result);
    }

    /// <summary>Sales tax register, optionally filtered by rate and GSTIN.</summary>
    [HttpGet("sales-tax-register")]
    [ProducesResponseType(typeof(SalesTaxRegisterDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SalesTaxRegisterDto>> SalesTaxRegister(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] decimal? ratePercent,
        [FromQuery] string? gstin,
        CancellationToken ct)
    {
        // ratePercent is an optional decimal. Null sends no rate value, and a given value such as
        // 18 goes through without range checks. gstin is optional in the same way.
        var result = await Mediator.Send(
            new GetSalesTaxRegisterQuery(companyId, fromDate, toDate, ratePercent, gstin), ct);
        return Ok(result);
    }

    /// <summary>GSTR-1 offline-utility CSV downloads (zip).</summary>
    [HttpGet("gstr1/offline-csv")]
    [Produces("application/zip")]
    public async Task<IActionResult> Gstr1OfflineCsv(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] string? gstin,
        CancellationToken ct)
    {
        // The query returns a file object whose Content, ContentType and FileName are handed to
        // File(...). Because a download name is passed, the response is sent as an attachment.
        var file = await Mediator.Send(
            new BranoRel.Application.Features.Reports.Queries.GetGstr1OfflineCsvQuery(companyId, fromDate, toDate, gstin), ct);
        // The response Content-Type header comes from file.ContentType. The Produces attribute
        // declares application/zip for the API metadata.
        return File(file.Content, file.ContentType, file.FileName);
    }

    /// <summary>GSTR-3B summary as CSV.</summary>
    [HttpGet("gstr3b/csv")]
    [Produces("text/csv")]
    public async Task<IActionResult> Gstr3bCsv(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] string? gstin,
        CancellationToken ct)
    {
        // Same file flow as the GSTR-1 zip endpoint: the query builds the content, type and name,
        // and this action only relays them.
        var file = await Mediator.Send(
            new BranoRel.Application.Features.Reports.Queries.GetGstr3bCsvQuery(companyId, fromDate, toDate, gstin), ct);
        // The header again takes file.ContentType, with text/csv declared by the Produces
        // attribute above.
        return File(file.Content, file.ContentType, file.FileName);
    }

    /// <summary>GSTR-3B summary statement.</summary>
    [HttpGet("gstr3b")]
    [ProducesResponseType(typeof(Gstr3bDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<Gstr3bDto>> Gstr3b(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] string? gstin,
        CancellationToken ct)
    {
        // GSTR-3B statement data for the range, with an optional gstin forwarded as-is.
        var result = await Mediator.Send(
            new GetGstr3bReturnQuery(companyId, fromDate, toDate, gstin), ct);
        return Ok(result);
    }

    /// <summary>GSTR-3B as GSTN portal JSON.</summary>
    [HttpGet("gstr3b/portal-json")]
    [ProducesResponseType(typeof(Gstr3bPortalPayloadDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<Gstr3bPortalPayloadDto>> Gstr3bPortalJson(
        Guid companyId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] string? gstin,
        CancellationToken ct)
    {
        // Same inputs as the GSTR-3B data endpoint; only the query type differs, producing the
        // portal payload DTO.
        var result = await Mediator.Send(
            new GetGstr3bPortalJsonQuery(companyId, fromDate, toDate, gstin), ct);
        return Ok(result);
    }

    /// <summary>
    /// Reconciles the company's purchase data for a period against GSTR-2B
    /// entries supplied from the portal.
    /// </summary>
    [HttpPost("gstr2b-reconciliation")]
    [ProducesResponseType(typeof(Gstr2bReconciliationResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<Gstr2bReconciliationResultDto>> Gstr2bReconciliation(
        Guid companyId,
        Gstr2bReconciliationRequest request,
        CancellationToken ct)
    {
        // FromDate, ToDate, PortalEntries and Gstin are unpacked positionally from the body into
        // ReconcileGstr2bCommand. The record gives Gstin a default of null. PortalEntries is
        // passed on as received, with no emptiness check here.
        var result = await Mediator.Send(
            new ReconcileGstr2bCommand(companyId, request.FromDate, request.ToDate, request.PortalEntries, request.Gstin), ct);
        // The reconciliation result is returned as 200. This POST carries no permission or
        // report-access attribute of its own, only the class-level ones.
        return Ok(result);
    }

    /// <summary>TDS / TCS summary over a date range.</summary>
    [HttpGet("tds-tcs")]
    [ProducesResponseType(typeof(TdsTcsReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TdsTcsReportDto>> TdsTcs(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate, CancellationToken ct)
    {
        // Dates are required by type, and there is no report-access attribute on this summary.
        var result = await Mediator.Send(new GetTdsTcsReportQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>e-Invoice register over a date range.</summary>
    [HttpGet("e-invoice-register")]
    [ProducesResponseType(typeof(EInvoiceRegisterDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<EInvoiceRegisterDto>> EInvoiceRegister(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate, CancellationToken ct)
    {
        // Same shape as the TDS/TCS endpoint: required dates and only the class-level attributes.
        var result = await Mediator.Send(new GetEInvoiceRegisterQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>e-Way Bill register over a date range.</summary>
    [HttpGet("e-way-bill-register")]
    [ProducesResponseType(typeof(EWayBillRegisterDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<EWayBillRegisterDto>> EWayBillRegister(
        Guid companyId, [FromQuery] DateOnly fromDate, [FromQuery] DateOnly toDate, CancellationToken ct)
    {
        // Same shape as the e-invoice register: required dates and only the class-level
        // attributes.
        var result = await Mediator.Send(new GetEWayBillRegisterQuery(companyId, fromDate, toDate), ct);
        return Ok(result);
    }

    /// <summary>Detailed dashboard snapshot for a company; top defaults to 10.</summary>
    [HttpGet("detailed-dashboard")]
    [HasReportAccess("business-dashboard")]
    [ProducesResponseType(typeof(DetailedDashboardSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DetailedDashboardSummaryDto>> DetailedDashboard(
        Guid companyId, [FromQuery] DateOnly? asOfDate, [FromQuery] int? top, CancellationToken ct)
    {
        // top is declared int? rather than int = 10, so the fallback happens in this line. An
        // omitted top becomes 10, while an explicit value, including 0 or a negative number, goes
        // through unchanged.
        var result = await Mediator.Send(
            new GetDetailedDashboardSummaryQuery(companyId, asOfDate, top ?? 10), ct);
        return Ok(result);
    }

    /// <summary>Executive dashboard summary, optionally scoped to an item group.</summary>
    [HttpGet("executive-summary")]
    [ProducesResponseType(typeof(ExecutiveDashboardSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ExecutiveDashboardSummaryDto>> ExecutiveSummary(
        Guid companyId,
        [FromQuery] DateOnly? asOfDate,
        [FromQuery] Guid? itemGroupId,
        CancellationToken ct)
    {
        // itemGroupId is optional and passed as null when absent. This summary has no
        // report-access attribute.
        var result = await Mediator.Send(
            new GetExecutiveDashboardSummaryQuery(companyId, asOfDate, itemGroupId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Owner-glance KPIs for the company.
    /// </summary>
    [HttpGet("quick-highlights")]
    [HasReportAccess("quick-highlights")]
    [ProducesResponseType(typeof(QuickHighlightsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<QuickHighlightsDto>> QuickHighlights(Guid companyId, CancellationToken ct)
    {
        // Only the company is passed, so the query alone decides which period the highlights
        // cover.
        var dto = await Mediator.Send(new GetQuickHighlightsQuery(companyId), ct);
        return Ok(dto);
    }

    /// <summary>Top customers over a date range.</summary>
    [HttpGet("top-customers")]
    [ProducesResponseType(typeof(TopCustomersDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TopCustomersDto>> TopCustomers(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] int limit = 10,
        [FromQuery] TopCustomersScope scope = TopCustomersScope.Month,
        CancellationToken ct = default)
    {
        // limit and scope fall back to 10 and TopCustomersScope.Month when absent. The enum binds
        // from its member name or its numeric value. There is no report-access attribute.
        var dto = await Mediator.Send(
            new GetTopCustomersQuery(companyId, fromDate, toDate, limit, scope), ct);
        return Ok(dto);
    }

    /// <summary>Top customers for this month and this year.</summary>
    [HttpGet("top-customers-month-and-year")]
    [HasReportAccess("top-customers-month-year")]
    [ProducesResponseType(typeof(TopCustomersMonthAndYearDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TopCustomersMonthAndYearDto>> TopCustomersMonthAndYear(
        Guid companyId,
        [FromQuery] int limit = 10,
        [FromQuery] Guid? accountGroupId = null,
        CancellationToken ct = default)
    {
        // No dates are taken; the month and year periods come from the query. limit defaults to 10
        // and accountGroupId to null.
        var dto = await Mediator.Send(
            new GetTopCustomersMonthAndYearQuery(companyId, limit, accountGroupId), ct);
        return Ok(dto);
    }

    /// <summary>N-month business trend, bucketed by month.</summary>
    [HttpGet("monthwise-business-trend")]
    [HasReportAccess("monthwise-business-trend")]
    [ProducesResponseType(typeof(MonthwiseBusinessTrendDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MonthwiseBusinessTrendDto>> MonthwiseBusinessTrend(
        Guid companyId,
        [FromQuery] int months = 6,
        [FromQuery] DateOnly? fromDate = null,
        [FromQuery] DateOnly? toDate = null,
        CancellationToken ct = default)
    {
        // months defaults to 6 and both dates to null, and all three go to the query together.
        // Which one takes precedence when months and dates are both given is decided there.
        var dto = await Mediator.Send(
            new GetMonthwiseBusinessTrendQuery(companyId, months, fromDate, toDate), ct);
        return Ok(dto);
    }

    /// <summary>Top moving stock items over a date range, optionally scoped to an item group.</summary>
    [HttpGet("top-moving-stock-items")]
    [HasReportAccess("top-moving-products-month")]
    [ProducesResponseType(typeof(TopMovingStockItemsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TopMovingStockItemsDto>> TopMovingStockItems(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] int take = 10,
        [FromQuery] Guid? itemGroupId = null,
        [FromQuery] TopCustomersScope scope = TopCustomersScope.Month,
        CancellationToken ct = default)
    {
        // Unlike top-moving-items, every parameter here is optional: dates are nullable, take
        // defaults to 10, itemGroupId to null and scope to Month, all forwarded unchanged. Both
        // routes carry the top-moving-products-month key.
        var dto = await Mediator.Send(
            new GetTopMovingStockItemsQuery(companyId, fromDate, toDate, take, itemGroupId, scope), ct);
        return Ok(dto);
    }

    /// <summary>Customers with the highest outstanding receivable.</summary>
    [HttpGet("top-receivables")]
    [HasReportAccess("top-receivables-debtor-balances")]
    [ProducesResponseType(typeof(TopReceivablesReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TopReceivablesReportDto>> TopReceivables(
        Guid companyId,
        [FromQuery] int limit = 10,
        [FromQuery] DateOnly? asOfDate = null,
        [FromQuery] Guid? accountGroupId = null,
        CancellationToken ct = default)
    {
        // The query constructor takes limit before asOfDate, matching this action's own parameter
        // order. A missing asOfDate is passed as null.
        var dto = await Mediator.Send(
            new GetTopReceivablesReportQuery(companyId, limit, asOfDate, accountGroupId), ct);
        return Ok(dto);
    }

    /// <summary>
    /// Customers flagged as "bad debtors" — overdue beyond an optional
    /// days-threshold, optionally filtered by account group and
    /// minimum exposure.
    /// </summary>
    [HttpGet("bad-debtors")]
    [HasReportAccess("bad-debtor")]
    [ProducesResponseType(typeof(BadDebtorReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BadDebtorReportDto>> BadDebtors(
        Guid companyId,
        [FromQuery] DateOnly? asOfDate = null,
        [FromQuery] int? daysThreshold = null,
        [FromQuery] Guid? accountGroupId = null,
        [FromQuery] decimal? minAmount = null,
        CancellationToken ct = default)
    {
        // All four filters are optional and go through as null when absent. No default days
        // threshold or minimum amount is filled in at this layer.
        var dto = await Mediator.Send(
            new GetBadDebtorReportQuery(companyId, asOfDate, daysThreshold, accountGroupId, minAmount), ct);
        return Ok(dto);
    }

    /// <summary>Cash daybook + denomination note for the chosen date.</summary>
    [HttpGet("cash-daybook")]
    [HasReportAccess("cash-daybook")]
    [ProducesResponseType(typeof(CashDaybookDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashDaybookDto>> CashDaybook(
        Guid companyId,
        [FromQuery] DateOnly? date = null,
        CancellationToken ct = default)
    {
        // date is nullable and forwarded as-is. The same cash-daybook key guards the POST below
        // that saves the denomination note.
        var dto = await Mediator.Send(new GetCashDaybookQuery(companyId, date), ct);
        return Ok(dto);
    }

    /// <summary>
    /// Business Flash Report — day-level business summary. The sales-study part is
    /// included only for users holding the admin or business-dashboard report key.
    /// </summary>
    [HttpGet("business-flash")]
    [HasReportAccess("business-flash")]
    [ProducesResponseType(typeof(BusinessFlashDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BusinessFlashDto>> BusinessFlash(
        Guid companyId,
        [FromQuery] DateOnly? fromDate = null,
        [FromQuery] DateOnly? toDate = null,
        CancellationToken ct = default)
    {
        // ShowCosts is worked out per request from the caller's reportKey claims: true for a user
        // holding * or business-dashboard, false otherwise. A user whose only reportKey claim is
        // business-flash therefore gets ShowCosts false.
        var dto = await Mediator.Send(
            new GetBusinessFlashQuery(
                companyId, fromDate, toDate,
                ShowCosts: User.HasClaim("reportKey", "*")
                                   || User.HasClaim("reportKey", "business-dashboard")),
            ct);
        // The flash DTO is returned as built by the query, already shaped by the ShowCosts flag.
        return Ok(dto);
    }

    /// <summary>Save the cash denomination note for the given date.</summary>
    [HttpPost("cash-daybook/denominations")]
    [HasReportAccess("cash-daybook")]
    [ProducesResponseType(typeof(CashDenominationDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CashDenominationDto>> SaveCashDenomination(
        Guid companyId,
        [FromBody] SaveCashDenominationDto dto,
        CancellationToken ct = default)
    {
        // The body DTO is handed to the command whole, alongside companyId from the route. The
        // reply is the saved denomination as a CashDenominationDto.
        var result = await Mediator.Send(new SaveCashDenominationCommand(companyId, dto), ct);
        return Ok(result);
    }

    /// <summary>High-moving stock items.</summary>
    [HttpGet("high-moving-items")]
    [HasReportAccess("high-moving-items")]
    [ProducesResponseType(typeof(HighMovingItemsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<HighMovingItemsDto>> HighMovingItems(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? stockGroupId,
        CancellationToken ct)
    {
        // The three item lists here (high-moving, high-margin, non-moving) take the same optional
        // dates and stockGroupId and differ only in query type and report key.
        var dto = await Mediator.Send(new GetHighMovingItemsQuery(companyId, fromDate, toDate, stockGroupId), ct);
        return Ok(dto);
    }

    /// <summary>High-margin stock items.</summary>
    [HttpGet("high-margin-items")]
    [HasReportAccess("high-margin-items")]
    [ProducesResponseType(typeof(HighMarginItemsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<HighMarginItemsDto>> HighMarginItems(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? stockGroupId,
        CancellationToken ct)
    {
        // Same inputs as high-moving-items, sent to GetHighMarginItemsQuery under the
        // high-margin-items key.
        var dto = await Mediator.Send(new GetHighMarginItemsQuery(companyId, fromDate, toDate, stockGroupId), ct);
        return Ok(dto);
    }

    /// <summary>Non-moving stock items.</summary>
    [HttpGet("non-moving-items")]
    [HasReportAccess("non-moving-items")]
    [ProducesResponseType(typeof(NonMovingItemsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<NonMovingItemsDto>> NonMovingItems(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? stockGroupId,
        CancellationToken ct)
    {
        // Same inputs again, sent to GetNonMovingItemsQuery. A null stockGroupId is forwarded
        // unchanged.
        var dto = await Mediator.Send(new GetNonMovingItemsQuery(companyId, fromDate, toDate, stockGroupId), ct);
        return Ok(dto);
    }

    /// <summary>Top customer list — period-aware.</summary>
    [HttpGet("top-customer-list")]
    [HasReportAccess("top-customer-list")]
    [ProducesResponseType(typeof(TopCustomerListDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TopCustomerListDto>> TopCustomerList(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? accountGroupId,
        CancellationToken ct)
    {
        // The customer and supplier lists share one parameter shape: nullable dates and an
        // optional accountGroupId, forwarded in that order.
        var dto = await Mediator.Send(new GetTopCustomerListQuery(companyId, fromDate, toDate, accountGroupId), ct);
        return Ok(dto);
    }

    /// <summary>Top supplier list — period-aware.</summary>
    [HttpGet("top-supplier-list")]
    [HasReportAccess("top-supplier-list")]
    [ProducesResponseType(typeof(TopSupplierListDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TopSupplierListDto>> TopSupplierList(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? accountGroupId,
        CancellationToken ct)
    {
        // Supplier-side twin of top-customer-list, with its own top-supplier-list key.
        var dto = await Mediator.Send(new GetTopSupplierListQuery(companyId, fromDate, toDate, accountGroupId), ct);
        return Ok(dto);
    }

    /// <summary>Key material supplier list — per-material supplier volumes.</summary>
    [HttpGet("key-material-supplier")]
    [HasReportAccess("key-material-supplier")]
    [ProducesResponseType(typeof(KeyMaterialSupplierReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<KeyMaterialSupplierReportDto>> KeyMaterialSupplier(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? itemGroupId,
        CancellationToken ct)
    {
        // This report filters by itemGroupId, not stockGroupId like the item lists above. A null
        // value is forwarded as null.
        var result = await Mediator.Send(
            new GetKeyMaterialSupplierReportQuery(companyId, fromDate, toDate, itemGroupId), ct);
        return Ok(result);
    }

    /// <summary>Top sales GP customer list — period-aware.</summary>
    [HttpGet("top-gp-customers")]
    [HasReportAccess("top-gp-customers")]
    [ProducesResponseType(typeof(TopGpCustomersDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TopGpCustomersDto>> TopGpCustomers(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? accountGroupId,
        CancellationToken ct)
    {
        // Same optional dates and account group as the customer list, sent to the GP-ranked query
        // under the top-gp-customers key.
        var dto = await Mediator.Send(new GetTopGpCustomersQuery(companyId, fromDate, toDate, accountGroupId), ct);
        return Ok(dto);
    }

    /// <summary>
    /// Dealer x item-group quantity sales analysis with a target growth
    /// percentage (default 15).
    /// </summary>
    [HttpGet("dealer-qty-sales-analysis")]
    [HasReportAccess("dealer-qty-sales-analysis")]
    [ProducesResponseType(typeof(DealerQtySalesAnalysisDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DealerQtySalesAnalysisDto>> DealerQtySalesAnalysis(
        Guid companyId,
        [FromQuery] Guid accountGroupId,
        [FromQuery] Guid itemGroupId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] decimal growthPercent = 15,
        CancellationToken ct = default)
    {
        // accountGroupId and itemGroupId are non-nullable, so a missing one binds Guid.Empty.
        // growthPercent falls back to 15 when omitted and is forwarded as given.
        var dto = await Mediator.Send(new GetDealerQtySalesAnalysisQuery(
            companyId, accountGroupId, itemGroupId, fromDate, toDate, growthPercent), ct);
        return Ok(dto);
    }

    /// <summary>Per-item voucher register for the Top Moving Products item drill-down popup.</summary>
    [HttpGet("stock-item-vouchers/{stockItemId:guid}")]
    [ProducesResponseType(typeof(StockItemVouchersDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockItemVouchersDto>> StockItemVouchers(
        Guid companyId,
        Guid stockItemId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        CancellationToken ct)
    {
        // Both dates are required by type, and there is no report-access attribute on this
        // drill-down.
        var dto = await Mediator.Send(
            new GetStockItemVouchersQuery(companyId, stockItemId, fromDate, toDate), ct);
        return Ok(dto);
    }

    /// <summary>
    /// Per-(material, supplier) voucher drill-down — the inventory side
    /// of a Key Material Supplier row.
    /// </summary>
    [HttpGet("key-material-supplier/{stockItemId:guid}/vouchers/{supplierLedgerId:guid}")]
    [ProducesResponseType(typeof(KeyMaterialSupplierVouchersDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<KeyMaterialSupplierVouchersDto>> KeyMaterialSupplierVouchers(
        Guid companyId,
        Guid stockItemId,
        Guid supplierLedgerId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        CancellationToken ct)
    {
        // stockItemId and supplierLedgerId both come from route segments with guid constraints, so
        // a malformed id fails route matching and never reaches the query.
        var dto = await Mediator.Send(
            new GetKeyMaterialSupplierVouchersQuery(
                companyId, stockItemId, supplierLedgerId, fromDate, toDate), ct);
        return Ok(dto);
    }

    /// <summary>Reward points report — customer-wise.</summary>
    [HttpGet("reward-points")]
    [HasReportAccess("reward-points")]
    [ProducesResponseType(typeof(RewardPointsReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RewardPointsReportDto>> RewardPointsReport(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        CancellationToken ct)
    {
        // Customer-wise summary with nullable dates forwarded unchanged.
        var r = await Mediator.Send(new GetRewardPointsReportQuery(companyId, fromDate, toDate), ct);
        return Ok(r);
    }

    /// <summary>
    /// Lists reward-point vouchers for the one customer ledger in the route, over required dates.
    /// Unlike the reward-points report above, it has no report-access attribute.
    /// </summary>
    [HttpGet("reward-points/{ledgerId:guid}/vouchers")]
    [ProducesResponseType(typeof(RewardPointsCustomerVouchersDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RewardPointsCustomerVouchersDto>> RewardPointsCustomerVouchers(
        Guid companyId,
        Guid ledgerId,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        CancellationToken ct)
    {
        // ledgerId comes from the route, and the two dates are non-nullable.
        var r = await Mediator.Send(
            new GetRewardPointsCustomerVouchersQuery(companyId, ledgerId, fromDate, toDate), ct);
        return Ok(r);
    }

    /// <summary>
    /// Company statistics for a date range.
    /// </summary>
    [HttpGet("statistics")]
    [HasReportAccess("statistics")]
    [ProducesResponseType(typeof(StatisticsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StatisticsDto>> Statistics(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        CancellationToken ct = default)
    {
        // Both dates are optional and forwarded as null when absent.
        var r = await Mediator.Send(new GetStatisticsQuery(companyId, fromDate, toDate), ct);
        return Ok(r);
    }

    /// <summary>
    /// Profit and fund movement for the period.
    /// </summary>
    [HttpGet("profit-fund-movement")]
    [HasReportAccess("profit-fund-movement")]
    [ProducesResponseType(typeof(ProfitFundMovementDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ProfitFundMovementDto>> ProfitFundMovement(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        CancellationToken ct)
    {
        // Same nullable-date pass-through, under the profit-fund-movement key.
        var r = await Mediator.Send(new GetProfitFundMovementQuery(companyId, fromDate, toDate), ct);
        return Ok(r);
    }

    /// <summary>
    /// Loan-account details, optionally filtered by account group or ledger.
    /// </summary>
    [HttpGet("loan-details")]
    [HasReportAccess("loan-details")]
    [ProducesResponseType(typeof(LoanDetailsReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<LoanDetailsReportDto>> LoanDetails(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? accountGroupId,
        [FromQuery] Guid? ledgerId,
        CancellationToken ct = default)
    {
        // accountGroupId and ledgerId are independent optional filters, passed group first and
        // then ledger.
        var r = await Mediator.Send(
            new GetLoanDetailsReportQuery(companyId, fromDate, toDate, accountGroupId, ledgerId), ct);
        return Ok(r);
    }

    /// <summary>Company's gross profit + profit &amp; loss subtotals, optionally scoped to an item group.</summary>
    [HttpGet("gp-pl")]
    [HasReportAccess("gp-pl")]
    [ProducesResponseType(typeof(GpPlReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GpPlReportDto>> GpPlReport(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] bool? useStockLedger,
        [FromQuery] Guid? itemGroupId,
        CancellationToken ct = default)
    {
        // useStockLedger is a nullable bool, so an omitted value sends null rather than false.
        // This keeps "not given" distinct from an explicit false when the query is built.
        var r = await Mediator.Send(new GetGpPlReportQuery(companyId, fromDate, toDate, useStockLedger, itemGroupId), ct);
        return Ok(r);
    }

    /// <summary>Stock valuation history, optionally for one ledger.</summary>
    [HttpGet("stock-valuation-history")]
    [ProducesResponseType(typeof(StockValuationHistoryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<StockValuationHistoryDto>> StockValuationHistory(
        Guid companyId,
        [FromQuery] Guid? ledgerId,
        CancellationToken ct = default)
    {
        // ledgerId is optional. There is no report-access attribute on the valuation history.
        var r = await Mediator.Send(new GetStockValuationHistoryQuery(companyId, ledgerId), ct);
        return Ok(r);
    }

    /// <summary>
    /// Drill-down for the company's gross profit / P&amp;L summary for the
    /// selected head and period.
    /// </summary>
    [HttpGet("gp-pl/drill-down")]
    [HasReportAccess("gp-pl")]
    [ProducesResponseType(typeof(GpPlDrillDownDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GpPlDrillDownDto>> GpPlDrillDown(
        Guid companyId,
        [FromQuery] string headKey,
        [FromQuery] DateOnly fromDate,
        [FromQuery] DateOnly toDate,
        [FromQuery] string? periodLabel,
        [FromQuery] DateOnly? reportFromDate,
        [FromQuery] DateOnly? reportToDate,
        [FromQuery] bool? useStockLedger,
        [FromQuery] Guid? itemGroupId,
        CancellationToken ct = default)
    {
        // Nine values are passed positionally, including two same-typed date pairs:
        // fromDate/toDate and reportFromDate/reportToDate. Reordering the query's constructor
        // without updating this call would silently swap them. headKey is a non-nullable string,
        // while periodLabel, the report dates, useStockLedger and itemGroupId are optional.
        var r = await Mediator.Send(new GetGpPlDrillDownQuery(
            companyId, headKey, fromDate, toDate, periodLabel,
            reportFromDate, reportToDate, useStockLedger, itemGroupId), ct);
        return Ok(r);
    }

    /// <summary>Current GP/PL formula configuration.</summary>
    [HttpGet("gp-pl/config")]
    [HasReportAccess("gp-pl")]
    [ProducesResponseType(typeof(IReadOnlyList<GpPlHeadConfigDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<GpPlHeadConfigDto>>> GpPlConfig(
        Guid companyId, CancellationToken ct = default)
    {
        // Read side of the GP/PL configuration, under the gp-pl key. The PUT on the same route
        // carries the Reports.Manage permission attribute instead.
        var r = await Mediator.Send(new GetGpPlConfigQuery(companyId), ct);
        return Ok(r);
    }

    /// <summary>
    /// Trading P&amp;L group cost basis per stock group.
    /// </summary>
    [HttpGet("trading-pl/group-cost")]
    [HasReportAccess("trading-pl", "gp-pl")]
    [ProducesResponseType(typeof(TradingPlGroupCostDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TradingPlGroupCostDto>> TradingPlGroupCost(
        Guid companyId, CancellationToken ct = default)
    {
        // Only the company is passed. The attribute lists both trading-pl and gp-pl.
        var r = await Mediator.Send(new GetTradingPlGroupCostQuery(companyId), ct);
        return Ok(r);
    }

    /// <summary>
    /// Replaces the GP/PL head configuration in one shot. The body may be a bare
    /// array or an object with a <c>configurations</c> array.
    /// </summary>
    [HttpPut("gp-pl/config")]
    [HasPermission("Reports.Manage")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> UpdateGpPlConfig(
        Guid companyId,
        [FromBody] System.Text.Json.JsonElement body,
        CancellationToken ct = default)
    {
        // Accept either a bare array or { configurations: [...] } wrapper.
        List<UpdateGpPlHeadConfigRequest>? configs = null;
        // Case-insensitive matching applies to the property names inside each configuration item.
        // The configurations wrapper is found with TryGetProperty, which matches that name
        // exactly, so a wrapper spelled Configurations falls through to the empty-list case.
        var opts = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };
        // First accepted shape: the body itself is a JSON array such as [{...},{...}], read
        // directly as the list.
        if (body.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // GetRawText returns the element's JSON text so it can be deserialised with the
            // options above. An element whose contents do not fit UpdateGpPlHeadConfigRequest
            // makes Deserialize throw.
            configs = System.Text.Json.JsonSerializer.Deserialize<List<UpdateGpPlHeadConfigRequest>>(
                body.GetRawText(), opts);
        }
        else if (body.ValueKind == System.Text.Json.JsonValueKind.Object
                 && body.TryGetProperty("configurations", out var confEl))
        {
            // Second accepted shape: an object such as {"configurations":[...]}. If that
            // property's value is JSON null, Deserialize returns null and the fallback below
            // applies; a non-array value makes it throw. Any other body (a string, a number, null,
            // or an object without that property) matches neither branch and leaves configs null.
            configs = System.Text.Json.JsonSerializer.Deserialize<List<UpdateGpPlHeadConfigRequest>>(
                confEl.GetRawText(), opts);
        }
        // null ⇒ empty list.
        configs ??= [];
        // After the fallback, the command always receives a non-null list, possibly empty. The
        // cast to IReadOnlyList changes only the static type, since List already implements it.
        var ok = await Mediator.Send(new UpdateGpPlConfigCommand(
            companyId, (IReadOnlyList<UpdateGpPlHeadConfigRequest>)configs), ct);
        // The bool from the command is returned as 200 either way. A false result is not turned
        // into an error status here.
        return Ok(ok);
    }

    /// <summary>Request body for setting the closing-stock basis.</summary>
    public record StockBasisRequest(bool? UseStockLedger);

    /// <summary>Request body for setting the stock costing method.</summary>
    public record StockCostingRequest(string Method);

    /// <summary>Request body for setting the margin-costing method (+ optional production cost).</summary>
    public record MarginCostingRequest(string Method, string? ProductionCost);

    /// <summary>Body of POST /reports/gstr2b-reconciliation.</summary>
    public record Gstr2bReconciliationRequest(
        DateOnly FromDate, DateOnly ToDate,
        IReadOnlyList<Gstr2bEntryDto> PortalEntries,
        string? Gstin = null);

    /// <summary>
    /// Consolidated financial report for a company. Pass <c>branchId</c> to
    /// restrict the report to a single branch.
    /// </summary>
    [HttpGet("consolidated-financial")]
    [HasReportAccess("consolidated-financial", "profit-and-loss", "trial-balance")]
    [ProducesResponseType(typeof(ConsolidatedFinancialReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ConsolidatedFinancialReportDto>> GetConsolidatedFinancial(
        Guid companyId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] Guid? branchId,
        CancellationToken ct)
    {
        // branchId is optional, and a null value leaves the report unrestricted to a branch as far
        // as this call is concerned. The attribute lists three keys: consolidated-financial,
        // profit-and-loss and trial-balance.
        var result = await Mediator.Send(
            new GetConsolidatedFinancialReportQuery(companyId, fromDate, toDate, branchId), ct);
        // The consolidated DTO is returned unchanged as 200.
        return Ok(result);
    }
}
