/*
 * Fetches report data for one company from a versioned HTTP API, one GET request per report, and
 * turns each JSON reply into the matching report DTO. Every method follows the same path. It
 * builds a relative URL under the company's reports segment and appends query parameters for
 * whichever filters are set. It then sends the request on the shared HttpClient, awaits
 * ErpApi.EnsureSuccessAsync on the response, and deserializes the body with ReadErpJsonAsync. A
 * null deserialization result raises InvalidOperationException in every method except the trading
 * group-cost one, which substitutes an empty DTO. No state is kept between calls beyond the
 * injected client, so the methods can be called in any order.
 */
using System.Net.Http.Json;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>
/// Each public method maps one report endpoint. Values are formatted straight into the URL: dates
/// as yyyy-MM-dd, Guids in their default hyphenated form, ints as digits, and bools and enums
/// through ToString, so a false flag becomes False and an enum member becomes its name.
/// </summary>
public class ReportsApiClient : IReportsApi
{
    /// <summary>
    /// The URLs built below are relative, so GetAsync can only resolve them if this client has a
    /// BaseAddress. The class never disposes the client, which leaves its lifetime to whoever
    /// created it.
    /// </summary>
    private readonly HttpClient _http;

    public ReportsApiClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Both dates are optional and independent. The parameters are collected in a list first, so
    /// the first one gets "?" and the rest get "&amp;". With only fromDate set the URL ends in
    /// "trial-balance?fromDate=...", and with neither set no "?" is added at all.
    /// </summary>
    public async Task<TrialBalanceDto> GetTrialBalanceAsync(
        Guid companyId,
        DateOnly? asOfDate = null,
        DateOnly? fromDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/trial-balance";
        var queryParams = new List<string>();

        // asOfDate is added before fromDate, so with both set the query reads
        // "?asOfDate=...&fromDate=...".
        if (asOfDate.HasValue)
            queryParams.Add($"asOfDate={asOfDate.Value:yyyy-MM-dd}");
        if (fromDate.HasValue)
            queryParams.Add($"fromDate={fromDate.Value:yyyy-MM-dd}");

        // This guard keeps a bare trailing "?" off the URL when no filter was supplied.
        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        // The cancellation token is passed to the request and to the body read below, but not to
        // EnsureSuccessAsync.
        var response = await _http.GetAsync(url, ct);
        // The response goes through ErpApi.EnsureSuccessAsync before its content is touched, and
        // the body is only read once this call completes without throwing.
        await ErpApi.EnsureSuccessAsync(response);

        // A null result from ReadErpJsonAsync is turned into an InvalidOperationException instead
        // of being returned, so callers of this method get a non-null DTO or an exception.
        return await response.Content.ReadErpJsonAsync<TrialBalanceDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve trial balance");
    }

    /// <summary>
    /// Both ends of the range are required and go straight into the URL. Nothing here checks that
    /// fromDate is not after toDate.
    /// </summary>
    public async Task<ProfitAndLossDto> GetProfitAndLossAsync(
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/profit-and-loss?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<ProfitAndLossDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve profit and loss");
    }

    /// <summary>
    /// Takes no dates or filters, so the path alone is requested.
    /// </summary>
    public async Task<TradingPlGroupCostDto> GetTradingPlGroupCostAsync(
        Guid companyId,
        CancellationToken ct = default)
    {
        var response = await _http.GetAsync($"api/v1/companies/{companyId}/reports/trading-pl/group-cost", ct);
        await ErpApi.EnsureSuccessAsync(response);

        // Unlike every other method here, a null result is replaced by a DTO built from an empty
        // Guid array and false rather than throwing, so callers always receive an object.
        return await response.Content.ReadErpJsonAsync<TradingPlGroupCostDto>(ct)
            ?? new TradingPlGroupCostDto(Array.Empty<Guid>(), false);
    }

    /// <summary>
    /// asOfDate is the only possible parameter, so it opens the query with "?" directly. Without
    /// it, the bare path is requested.
    /// </summary>
    public async Task<BalanceSheetDto> GetBalanceSheetAsync(
        Guid companyId,
        DateOnly? asOfDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/balance-sheet";
        if (asOfDate.HasValue)
            url += $"?asOfDate={asOfDate.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<BalanceSheetDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve balance sheet");
    }

    /// <summary>
    /// Same required-range shape as profit and loss: both bounds are always sent, fromDate first.
    /// </summary>
    public async Task<StockMovementDto> GetStockMovementAsync(
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/stock-movement?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<StockMovementDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve stock movement report");
    }

    /// <summary>
    /// stockCategoryId is declared after the cancellation token, so callers reach it by name or by
    /// passing a token first.
    /// </summary>
    public async Task<MovementAnalysisDto> GetMovementAnalysisAsync(
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        Guid? stockItemId = null,
        Guid? stockGroupId = null,
        CancellationToken ct = default,
        Guid? stockCategoryId = null)
    {
        var url = $"api/v1/companies/{companyId}/reports/movement-analysis?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        // Each of the three filters is added only when it has a value that is not Guid.Empty. They
        // are independent, so an item, a group and a category can all be sent in one request, each
        // after the date range.
        if (stockItemId.HasValue && stockItemId.Value != Guid.Empty)
            url += $"&stockItemId={stockItemId.Value}";
        if (stockGroupId.HasValue && stockGroupId.Value != Guid.Empty)
            url += $"&stockGroupId={stockGroupId.Value}";
        if (stockCategoryId.HasValue && stockCategoryId.Value != Guid.Empty)
            url += $"&stockCategoryId={stockCategoryId.Value}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<MovementAnalysisDto>(ct)
            ?? throw new InvalidOperationException("Failed to retrieve the movement analysis");
    }

    /// <summary>
    /// ledgerId and accountGroupId have no defaults, so every caller must pass both, using null for
    /// the one it does not want.
    /// </summary>
    public async Task<AccountMovementAnalysisDto> GetAccountMovementAnalysisAsync(
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        Guid? ledgerId,
        Guid? accountGroupId,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/account-movement-analysis?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        // The two filters are exclusive, and a usable ledgerId wins. For example, ledgerId L with
        // accountGroupId G yields only "&ledgerId=L". A null or Guid.Empty ledgerId with G set
        // yields "&accountGroupId=G", and neither usable yields just the date range.
        if (ledgerId.HasValue && ledgerId.Value != Guid.Empty)
            url += $"&ledgerId={ledgerId.Value}";
        else if (accountGroupId.HasValue && accountGroupId.Value != Guid.Empty)
            url += $"&accountGroupId={accountGroupId.Value}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<AccountMovementAnalysisDto>(ct)
            ?? throw new InvalidOperationException("Failed to retrieve the account movement analysis");
    }

    /// <summary>
    /// Same shape as the balance sheet: an optional asOfDate is the only query parameter.
    /// </summary>
    public async Task<StockAgeingDto> GetStockAgeingAsync(
        Guid companyId,
        DateOnly? asOfDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/stock-ageing";
        if (asOfDate.HasValue)
            url += $"?asOfDate={asOfDate.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<StockAgeingDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve stock ageing report");
    }

    /// <summary>
    /// The ledger id is part of the path rather than the query. includeGrossProfit is always sent,
    /// so the default produces "includeGrossProfit=False".
    /// </summary>
    public async Task<LedgerStatementDto> GetLedgerStatementAsync(
        Guid companyId,
        Guid ledgerId,
        DateOnly fromDate,
        DateOnly toDate,
        bool includeGrossProfit = false,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/ledger-statement/{ledgerId}?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}&includeGrossProfit={includeGrossProfit}";
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<LedgerStatementDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve ledger statement");
    }

    /// <summary>
    /// category is written by its enum member name, and includeProfitability always appears as True
    /// or False after the date range.
    /// </summary>
    public async Task<VoucherRegisterDto> GetVoucherRegisterAsync(
        Guid companyId,
        VoucherCategory category,
        DateOnly fromDate,
        DateOnly toDate,
        bool includeProfitability = false,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/voucher-register?category={category}&fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}&includeProfitability={includeProfitability}";
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<VoucherRegisterDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve voucher register");
    }

    /// <summary>
    /// method is always sent and defaults to Fifo, so the query starts with "?method=Fifo". Because
    /// of that, an optional asOfDate is appended with "&amp;" rather than "?".
    /// </summary>
    public async Task<OutstandingBillsDto> GetOutstandingBillsAsync(
        Guid companyId,
        DateOnly? asOfDate = null,
        UnreferencedSettlementMethod method = UnreferencedSettlementMethod.Fifo,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/outstanding-bills?method={method}";
        if (asOfDate.HasValue)
            url += $"&asOfDate={asOfDate.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<OutstandingBillsDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve outstanding bills");
    }

    /// <summary>
    /// rootAccountGroupId is required and opens the query. asOfDate, when present, follows it with
    /// "&amp;".
    /// </summary>
    public async Task<AccountGroupAgeingDto> GetAccountGroupAgeingAsync(
        Guid companyId,
        Guid rootAccountGroupId,
        DateOnly? asOfDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/account-group-ageing?rootAccountGroupId={rootAccountGroupId}";
        if (asOfDate.HasValue)
            url += $"&asOfDate={asOfDate.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<AccountGroupAgeingDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve account group ageing");
    }

    /// <summary>
    /// Optional asOfDate only. Leaving it out requests the bare path.
    /// </summary>
    public async Task<CashBankSummaryDto> GetCashBankSummaryAsync(
        Guid companyId,
        DateOnly? asOfDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/cash-bank-summary";
        if (asOfDate.HasValue)
            url += $"?asOfDate={asOfDate.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<CashBankSummaryDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve cash bank summary");
    }

    /// <summary>
    /// top is always sent and defaults to 10. It is not range-checked here, so zero or negative
    /// values are passed through unchanged, and asOfDate follows it with "&amp;" when set.
    /// </summary>
    public async Task<DetailedDashboardSummaryDto> GetDetailedDashboardAsync(
        Guid companyId,
        DateOnly? asOfDate = null,
        int top = 10,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/detailed-dashboard?top={top}";
        if (asOfDate.HasValue)
            url += $"&asOfDate={asOfDate.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<DetailedDashboardSummaryDto>(ct)
            ?? throw new InvalidOperationException("Failed to retrieve the business dashboard");
    }

    /// <summary>
    /// Both dates are optional and independent and are joined through a list like the trial
    /// balance, so either can be sent alone.
    /// </summary>
    public async Task<BusinessFlashDto> GetBusinessFlashAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/business-flash";
        var queryParams = new List<string>();
        if (fromDate.HasValue) queryParams.Add($"fromDate={fromDate.Value:yyyy-MM-dd}");
        if (toDate.HasValue) queryParams.Add($"toDate={toDate.Value:yyyy-MM-dd}");
        
        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<BusinessFlashDto>(ct)
            ?? throw new InvalidOperationException("Failed to retrieve the Business Flash");
    }

    /// <summary>
    /// The group id goes into the path, and both ends of the date range are required.
    /// </summary>
    public async Task<GroupVouchersDto> GetGroupVouchersAsync(
        Guid companyId,
        Guid groupId,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/group-vouchers/{groupId}?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<GroupVouchersDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve group vouchers");
    }

    /// <summary>
    /// Same single optional asOfDate shape as the cash and bank summary.
    /// </summary>
    public async Task<NegativeLedgersDto> GetNegativeLedgersAsync(
        Guid companyId,
        DateOnly? asOfDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/negative-ledgers";
        if (asOfDate.HasValue)
            url += $"?asOfDate={asOfDate.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<NegativeLedgersDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve negative ledgers");
    }

    /// <summary>
    /// Here fromDate is added before asOfDate, the reverse of the trial balance order. Either date
    /// may be sent alone.
    /// </summary>
    public async Task<RatioAnalysisDto> GetRatioAnalysisAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? asOfDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/ratio-analysis";
        var queryParams = new List<string>();

        if (fromDate.HasValue)
            queryParams.Add($"fromDate={fromDate.Value:yyyy-MM-dd}");
        if (asOfDate.HasValue)
            queryParams.Add($"asOfDate={asOfDate.Value:yyyy-MM-dd}");

        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<RatioAnalysisDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve ratio analysis");
    }

    /// <summary>
    /// Same list-based build as the business flash, with fromDate then toDate, each optional.
    /// </summary>
    public async Task<StatisticsDto> GetStatisticsAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/statistics";
        var queryParams = new List<string>();

        if (fromDate.HasValue)
            queryParams.Add($"fromDate={fromDate.Value:yyyy-MM-dd}");
        if (toDate.HasValue)
            queryParams.Add($"toDate={toDate.Value:yyyy-MM-dd}");

        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<StatisticsDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve statistics");
    }

    /// <summary>
    /// The only parameter is named date rather than asOfDate. Omitting it requests the path with no
    /// query string.
    /// </summary>
    public async Task<CashDaybookDto> GetCashDaybookAsync(
        Guid companyId,
        DateOnly? date = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/cash-daybook";
        if (date.HasValue)
            url += $"?date={date.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<CashDaybookDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve cash daybook");
    }

    /// <summary>
    /// Required range, sent unconditionally in fromDate, toDate order.
    /// </summary>
    public async Task<GstSummaryDto> GetGstSummaryAsync(
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/gst-summary?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<GstSummaryDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve GST summary");
    }

    /// <summary>
    /// Same required-range shape as the GST summary.
    /// </summary>
    public async Task<HsnSummaryDto> GetHsnSummaryAsync(
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/hsn-summary?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<HsnSummaryDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve HSN summary");
    }

    /// <summary>
    /// limit is always sent first and defaults to 10, so the optional dates each follow with
    /// "&amp;". For example, limit 5 with only toDate set gives
    /// "top-customers?limit=5&amp;toDate=...".
    /// </summary>
    public async Task<TopCustomersDto> GetTopCustomersAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        int limit = 10,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/top-customers?limit={limit}";
        if (fromDate.HasValue)
            url += $"&fromDate={fromDate.Value:yyyy-MM-dd}";
        if (toDate.HasValue)
            url += $"&toDate={toDate.Value:yyyy-MM-dd}";

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<TopCustomersDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve top customers");
    }

    /// <summary>
    /// Both dates are optional and independent and are joined through the same list pattern used
    /// elsewhere.
    /// </summary>
    public async Task<ProfitFundMovementDto> GetProfitFundMovementAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/profit-fund-movement";
        var queryParams = new List<string>();

        if (fromDate.HasValue)
            queryParams.Add($"fromDate={fromDate.Value:yyyy-MM-dd}");
        if (toDate.HasValue)
            queryParams.Add($"toDate={toDate.Value:yyyy-MM-dd}");

        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<ProfitFundMovementDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve profit fund movement");
    }

    /// <summary>
    /// There are four independent optional filters. Unlike the movement analyses, the two ids are
    /// checked only with HasValue, so any supplied Guid is forwarded and both can be sent together.
    /// </summary>
    public async Task<LoanDetailsReportDto> GetLoanDetailsAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        Guid? accountGroupId = null,
        Guid? ledgerId = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/loan-details";
        var queryParams = new List<string>();

        if (fromDate.HasValue)
            queryParams.Add($"fromDate={fromDate.Value:yyyy-MM-dd}");
        if (toDate.HasValue)
            queryParams.Add($"toDate={toDate.Value:yyyy-MM-dd}");
        if (accountGroupId.HasValue)
            queryParams.Add($"accountGroupId={accountGroupId.Value}");
        if (ledgerId.HasValue)
            queryParams.Add($"ledgerId={ledgerId.Value}");

        // With all four set, the query lists fromDate, toDate, accountGroupId and ledgerId in that
        // order, joined by "&".
        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<LoanDetailsReportDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve loan details");
    }

    /// <summary>
    /// useStockLedger is three-state: null leaves it out of the query entirely, while true or false
    /// is sent as True or False after any dates.
    /// </summary>
    public async Task<GpPlReportDto> GetGpPlReportAsync(
        Guid companyId,
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        bool? useStockLedger = null,
        CancellationToken ct = default)
    {
        var url = $"api/v1/companies/{companyId}/reports/gp-pl";
        var queryParams = new List<string>();

        if (fromDate.HasValue)
            queryParams.Add($"fromDate={fromDate.Value:yyyy-MM-dd}");
        if (toDate.HasValue)
            queryParams.Add($"toDate={toDate.Value:yyyy-MM-dd}");
        if (useStockLedger.HasValue)
            queryParams.Add($"useStockLedger={useStockLedger.Value}");

        if (queryParams.Count > 0)
            url += "?" + string.Join("&", queryParams);

        var response = await _http.GetAsync(url, ct);
        await ErpApi.EnsureSuccessAsync(response);

        return await response.Content.ReadErpJsonAsync<GpPlReportDto>(ct) 
            ?? throw new InvalidOperationException("Failed to retrieve GP/PL report");
    }
}
