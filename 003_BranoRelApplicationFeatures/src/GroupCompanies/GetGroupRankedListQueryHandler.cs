/*
 * Builds group-level ranked lists by running a single-company list query for every member of a
 * group, merging the members' rows by name into one list, then ranking and totalling it. Handle
 * loads the group, works out the period and dispatches on the list key to one builder per list.
 * Each builder sends its member query through the mediator via the runner and feeds every
 * successful member's lines into a RankedMerger, tagged with the member index. Finish then ranks
 * the rows, caps them at MaxRows and totals each member column. Lists that combine several member
 * queries drop a member from every measure when any one of its queries fails, and the result
 * lists, failures included, go to GroupReportMath.Header.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Enums;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// The combined, totalled list shapes (spec §6.6-6.14, §7). The runner validates the group and
/// the <c>*-read</c> permission; the member lists flow through the generic ranked list contract
/// (§8) whose <c>Data</c> stays per-member under <c>members[]</c>. Combination follows the
/// single-company list queries (deviations there carry over): bad debtors §6.10, loans §6.13,
/// non-moving §6.9, salesmen §6.11, top customers/suppliers/receivables §6.6-§6.8.
/// </summary>
public class GetGroupRankedListQueryHandler : IRequestHandler<GetGroupRankedListQuery, GroupRankedListDto>
{
    /// <summary>Group lists are the top 500 rows by the first amount column desc, then name (§6.6-§6.14).</summary>
    public const int MaxRows = 500;

    /// <summary>
    /// A shared empty extra-column array for lists whose rows carry no extra values, such as Top
    /// Receivables, which also builds its merger with zero extras.
    /// </summary>
    private static readonly GroupListExtraColumnDto[] NoExtras = [];

    /// <summary>
    /// Loads the group definition and runs a per-member delegate, returning results whose index i
    /// is the member index passed to RankedMerger.Add.
    /// </summary>
    private readonly IGroupReportRunner _runner;
    /// <summary>
    /// Sends the existing single-company queries, so each group list reuses the member report's own
    /// rules rather than recomputing them.
    /// </summary>
    private readonly IMediator _mediator;

    public GetGroupRankedListQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    public async Task<GroupRankedListDto> Handle(GetGroupRankedListQuery request, CancellationToken ct)
    {
        // Loading comes first, so an invalid group or missing permission stops the request before
        // any member query is sent.
        var group = await _runner.LoadAsync(request.GroupId, ct);
        // Turns the optional request dates into concrete from/to dates; Non-Moving is the one list
        // that also forwards the raw nullable dates, since its member query takes them as given.
        var (from, to) = GroupReportMath.Period(request.FromDate, request.ToDate);

        // Any key not matched below, including null or a differently cased key, ends in a
        // ValidationException, not an empty list.
        return request.ListKey switch
        {
            "top-customers" => await TopCustomersAsync(group, from, to, ct),
            "top-suppliers" => await TopSuppliersAsync(group, from, to, ct),
            "top-receivables" => await TopReceivablesAsync(group, to, ct),
            "high-moving" => await HighMovingAsync(group, from, to, ct),
            "high-margin" => await HighMarginAsync(group, from, to, ct),
            "non-moving" => await NonMovingAsync(group, request.FromDate, request.ToDate, to, ct),
            "salesmen" => await SalesmenAsync(group, from, to, ct),
            "bad-debtors" => await BadDebtorsAsync(group, to, ct),
            "loan-details" => await LoanDetailsAsync(group, from, to, ct),
            "top-customers-month-year" => await TopCustomersMonthYearAsync(group, ct),
            "top-moving-products" => await TopMovingProductsAsync(group, ct),
            _ => throw new ValidationException("This report is not available for a group company."),
        };
    }

    /// <summary>
    /// Shared tail of every list. The columns argument is the member count, so each row's Amounts
    /// holds one value per member, and the total columns line up with the members. The extras
    /// delegate, when given, rebuilds a row's extra values from the merged row; otherwise the
    /// merger's own extras are used.
    /// </summary>
    private static GroupRankedListDto Finish(
        GroupReportHeaderDto header, string title, string mainLabel, string mainKind,
        IReadOnlyList<GroupListExtraColumnDto> extraColumns, RankedMerger merger, int columns,
        Func<RankedMerger.Row, IReadOnlyList<decimal>>? extras = null)
    {
        // Ranking is done by the merger; everything after this only reads the ranked rows.
        var ranked = merger.Ranked();
        // One running total per member column, summed over every ranked row, including rows that
        // fall beyond the MaxRows cut below. The totals therefore describe the whole combined
        // list, not just the rows shown.
        var amountTotals = new decimal[columns];
        foreach (var row in ranked)
            for (var c = 0; c < columns; c++) amountTotals[c] += row.Amounts[c];

        // Rank numbers are 1-based positions after the cut, so the first row gets 1 and the 500th
        // row gets 500.
        var rows = ranked.Take(MaxRows).Select(
            (r, index) => new GroupRankedRowDto(index + 1, r.Name, r.Detail, r.Amounts, r.Total,
                extras is null ? r.Extras : extras(r))).ToList();

        // The grand total is the sum of the per-member totals. For example, member totals of 1200
        // and 800 give a grand total of 2000.
        return new GroupRankedListDto(header, title, mainLabel, mainKind, extraColumns, rows,
            amountTotals, amountTotals.Sum());
    }

    // --- Top Customers (§6.6) --------------------------------------------------------------

    private async Task<GroupRankedListDto> TopCustomersAsync(
        GroupDefinition group, DateOnly fromDate, DateOnly to, CancellationToken ct)
    {
        // Each member gets the same period, so the merged figures cover one common date range.
        var results = await _runner.RunAsync<TopCustomerListDto>(group,
            id => _mediator.Send(new GetTopCustomerListQuery(id, fromDate, to), ct), ct);

        // The second argument is the number of extra values per row, and it must match the length
        // of every extras array passed to Add (here one: the voucher count).
        var merger = new RankedMerger(results.Count, 1);
        // A failed member is skipped, so its customers add nothing to any row. Its failure still
        // reaches the header through results.
        for (var i = 0; i < results.Count; i++)
            if (results[i].Ok)
                foreach (var line in results[i].Data!.Lines)
                    merger.Add(i, line.CustomerName, null, line.SalesValue, [line.VoucherCount]);

        // The member count doubles as the column count, so there is one amount column per member,
        // whether or not that member succeeded.
        return Finish(GroupReportMath.Header(group, results, fromDate, to),
            "Top Customers", "Sales", "amount",
            [new GroupListExtraColumnDto("vouchers", "Vouchers", "count")], merger, results.Count);
    }

    // --- Top Suppliers (§6.7) --------------------------------------------------------------

    private async Task<GroupRankedListDto> TopSuppliersAsync(
        GroupDefinition group, DateOnly fromDate, DateOnly to, CancellationToken ct)
    {
        // Same shape as Top Customers, with the purchase value as the main amount and the voucher
        // count as the one extra.
        var results = await _runner.RunAsync<TopSupplierListDto>(group,
            id => _mediator.Send(new GetTopSupplierListQuery(id, fromDate, to), ct), ct);

        var merger = new RankedMerger(results.Count, 1);
        for (var i = 0; i < results.Count; i++)
            if (results[i].Ok)
                foreach (var line in results[i].Data!.Lines)
                    merger.Add(i, line.SupplierName, null, line.PurchaseValue, [line.VoucherCount]);

        return Finish(GroupReportMath.Header(group, results, fromDate, to),
            "Top Suppliers", "Purchases", "amount",
            [new GroupListExtraColumnDto("vouchers", "Vouchers", "count")], merger, results.Count);
    }

    // --- Top Receivables (§6.8) --------------------------------------------------------------

    private async Task<GroupRankedListDto> TopReceivablesAsync(
        GroupDefinition group, DateOnly asOf, CancellationToken ct)
    {
        // Take is int.MaxValue, so every member returns all its receivables. The only cut is
        // MaxRows, applied after merging, so a name's combined amount is never missing a member's
        // row that a per-member cut would have dropped.
        var results = await _runner.RunAsync<TopReceivablesReportDto>(group,
            id => _mediator.Send(new GetTopReceivablesReportQuery(id, int.MaxValue, asOf), ct), ct);

        // Zero extras, matching the empty arrays passed to Add and the NoExtras column list.
        var merger = new RankedMerger(results.Count, 0);
        for (var i = 0; i < results.Count; i++)
            if (results[i].Ok)
                foreach (var line in results[i].Data!.Receivables)
                    merger.Add(i, line.Name, null, line.Amount, []);

        // A point-in-time list, so the header gets no start date, only the as-of date.
        return Finish(GroupReportMath.Header(group, results, null, asOf),
            "Top Receivables", "Receivable", "amount", NoExtras, merger, results.Count);
    }

    // --- High Moving (§6.9) ------------------------------------------------------------------

    private async Task<GroupRankedListDto> HighMovingAsync(
        GroupDefinition group, DateOnly fromDate, DateOnly to, CancellationToken ct)
    {
        // Passing the unit symbol as the detail makes the item name plus unit the merge key, so
        // the same name in different units stays in separate rows.
        var results = await _runner.RunAsync<HighMovingItemsDto>(group,
            id => _mediator.Send(new GetHighMovingItemsQuery(id, fromDate, to), ct), ct);

        // One extra, the quantity sold, which is summed by the merger alongside the sales value.
        var merger = new RankedMerger(results.Count, 1);
        for (var i = 0; i < results.Count; i++)
            if (results[i].Ok)
                foreach (var line in results[i].Data!.Lines)
                    merger.Add(i, line.ItemName, line.UnitSymbol, line.SalesValue, [line.QuantitySold]);

        return Finish(GroupReportMath.Header(group, results, fromDate, to),
            "High Moving Items", "Sales Value", "amount",
            [new GroupListExtraColumnDto("qty", "Quantity Sold", "qty")], merger, results.Count);
    }

    // --- High Margin (§6.10) -----------------------------------------------------------------

    private async Task<GroupRankedListDto> HighMarginAsync(
        GroupDefinition group, DateOnly fromDate, DateOnly to, CancellationToken ct)
    {
        // The main amount here is the gross profit, and the sales value travels as extra 0 so the
        // combined margin can be derived from both.
        var results = await _runner.RunAsync<HighMarginItemsDto>(group,
            id => _mediator.Send(new GetHighMarginItemsQuery(id, fromDate, to), ct), ct);

        var merger = new RankedMerger(results.Count, 1);
        for (var i = 0; i < results.Count; i++)
            if (results[i].Ok)
                foreach (var line in results[i].Data!.Lines)
                    merger.Add(i, line.ItemName, line.UnitSymbol, line.GrossProfit, [line.SalesValue]);

        // Combined "Gross Profit %" = combined gross profit / combined sales value (§7.8).
        IReadOnlyList<decimal> MarginRow(RankedMerger.Row r)
        {
            // After merging, r.Total holds the combined gross profit and Extras[0] the combined
            // sales value.
            var sales = r.Extras[0];
            // Worked example: a combined profit of 333 on combined sales of 1200 gives 33300 /
            // 1200 = 27.75. A midpoint such as 12.345 rounds away from zero to 12.35. Zero sales
            // yields 0, not a division error.
            var percent = sales != 0m
                ? Math.Round(r.Total * 100m / sales, 2, MidpointRounding.AwayFromZero)
                : 0m;
            // The row's extras become two values, sales and percent, matching the two column
            // definitions below.
            return [sales, percent];
        }

        return Finish(GroupReportMath.Header(group, results, fromDate, to),
            "High Margin Items", "Gross Profit", "amount",
            [new GroupListExtraColumnDto("sales", "Sales Value", "amount"),
             new GroupListExtraColumnDto("gpPercent", "Gross Profit %", "percent")],
            merger, results.Count, MarginRow);
    }

    // --- Non-Moving (§6.9) ---------------------------------------------------------------------

    private async Task<GroupRankedListDto> NonMovingAsync(
        GroupDefinition group, DateOnly? requestedFrom, DateOnly? requestedTo, DateOnly to,
        CancellationToken ct)
    {
        // The nullable requested dates are forwarded unchanged, so each member query applies its
        // own defaults.
        var results = await _runner.RunAsync<NonMovingItemsDto>(group,
            id => _mediator.Send(new GetNonMovingItemsQuery(id, requestedFrom, requestedTo), ct), ct);

        // Stock value is the main amount, and stock quantity is the single merged extra.
        var merger = new RankedMerger(results.Count, 1);
        // Keyed the same way as the merger rows, so NonMovingRow can look up a merged row by
        // r.Key.
        var daysSinceSale = new Dictionary<string, int>();
        for (var i = 0; i < results.Count; i++)
            if (results[i].Ok)
                foreach (var line in results[i].Data!.Lines)
                {
                    merger.Add(i, line.ItemName, line.UnitSymbol, line.CurrentStockValue,
                        [line.CurrentStockQty]);
                    // A line with no days value adds nothing here. An item where no member reports
                    // a value therefore reaches the -1 fallback.
                    if (line.DaysSinceLastSale is { } days)
                    {
                        // KeyOf is called with the same name and unit passed to Add just above, so
                        // this key matches the merged row's key.
                        var key = RankedMerger.KeyOf(line.ItemName, line.UnitSymbol);
                        // Keeps the smallest value across members. For example, member A at 40
                        // days and member B at 12 days give 12.
                        daysSinceSale[key] = daysSinceSale.TryGetValue(key, out var seen)
                            ? Math.Min(seen, days)
                            : days;
                    }
                }

        // The most recent sale across members (§7.5); -1 when no member saw any sale.
        IReadOnlyList<decimal> NonMovingRow(RankedMerger.Row r) =>
            [r.Extras[0], daysSinceSale.TryGetValue(r.Key, out var d) ? d : -1];

        // The header receives the raw requested start date, which may be null, but the computed
        // end date.
        return Finish(GroupReportMath.Header(group, results, requestedFrom, to),
            "Non Moving Items", "Stock Value", "amount",
            [new GroupListExtraColumnDto("qty", "Stock Quantity", "qty"),
             new GroupListExtraColumnDto("daysSinceSale", "Days Since Last Sale", "days")],
            merger, results.Count, NonMovingRow);
    }

    // --- Salesmen (§6.11) ----------------------------------------------------------------------

    private async Task<GroupRankedListDto> SalesmenAsync(
        GroupDefinition group, DateOnly fromDate, DateOnly to, CancellationToken ct)
    {
        // The three runs go out one after another, and every index i below refers to the same
        // member in all three lists.
        var performance = await _runner.RunAsync<SalesmanPerformanceReportDto>(group,
            id => _mediator.Send(new GetSalesmenPerformanceQuery(id, fromDate, to), ct), ct);
        // Receivables and overdue are taken as at the period end only, not over the whole period.
        var receivables = await _runner.RunAsync<SalesmanReceivablesDto>(group,
            id => _mediator.Send(new GetSalesmenReceivablesQuery(id, to), ct), ct);
        var overdue = await _runner.RunAsync<SalesmanOverdueReportDto>(group,
            id => _mediator.Send(new GetSalesmenOverdueQuery(id, to), ct), ct);

        // The performance list's count is used for all three result lists, which assumes the
        // runner returns the members in the same order and number each time.
        var count = performance.Count;
        // A copy, so failures can be marked without changing the original performance results,
        // whose Data is still read below.
        var performanceP = performance.ToList();
        // A member whose receivables or overdue call failed fails as a whole, so a combined
        // receivable/overdue figure never omits a member (§6.11).
        for (var i = 0; i < count; i++)
            if (!receivables[i].Ok || !overdue[i].Ok)
                performanceP[i] = new GroupMemberResult<SalesmanPerformanceReportDto>(
                    performanceP[i].Member, null, performanceP[i].Error
                                                  ?? receivables[i].Error ?? overdue[i].Error);

        // Three extras per row: invoices, receivable and overdue.
        var merger = new RankedMerger(count, 3);
        for (var i = 0; i < count; i++)
        {
            // Only the marked copy is checked, so reaching the loops below means all three of this
            // member's calls succeeded.
            if (!performanceP[i].Ok) continue;
            // Each measure is added with zeros in the other slots, so summing by name merges the
            // three sources into one row per salesman. A salesman who appears only in receivables
            // or overdue gets a row with zero sales.
            foreach (var line in performance[i].Data!.Items)
                merger.Add(i, line.SalesmanName, null, line.SalesAmount,
                    [line.InvoiceCount, 0m, 0m]);
            foreach (var line in receivables[i].Data!.Items)
                merger.Add(i, line.SalesmanName, null, 0m, [0m, line.PendingAmount, 0m]);
            foreach (var line in overdue[i].Data!.Items)
                merger.Add(i, line.SalesmanName, null, 0m, [0m, 0m, line.OverdueAmount]);
        }

        // The header is given the marked copy, so a member that failed only on receivables or
        // overdue is still reported as failed.
        return Finish(GroupReportMath.Header(group, performanceP, fromDate, to),
            "Salesmen", "Sales", "amount",
            [new GroupListExtraColumnDto("invoices", "Invoices", "count"),
             new GroupListExtraColumnDto("receivable", "Receivable", "amount"),
             new GroupListExtraColumnDto("overdue", "Overdue", "amount")],
            merger, count);
    }

    // --- Bad Debtors (§6.10) -------------------------------------------------------------------

    private async Task<GroupRankedListDto> BadDebtorsAsync(
        GroupDefinition group, DateOnly asOf, CancellationToken ct)
    {
        // Bad debtors are a point-in-time list, so only the as-of date is sent.
        var results = await _runner.RunAsync<BadDebtorReportDto>(group,
            id => _mediator.Send(new GetBadDebtorReportQuery(id, asOf), ct), ct);

        // The outstanding balance is the main amount. The one extra column is not merged from
        // member data but filled by BadDebtorRow.
        var merger = new RankedMerger(results.Count, 1);
        var daysSince = new Dictionary<string, int>();
        for (var i = 0; i < results.Count; i++)
            if (results[i].Ok)
                foreach (var line in results[i].Data!.Lines)
                {
                    // An empty extras array is passed even though the merger holds one extra.
                    // BadDebtorRow supplies the single extra value for every row.
                    merger.Add(i, line.LedgerName, null, line.OutstandingBalance, []);
                    if (line.DaysSinceLastTransaction is { } days)
                    {
                        // A null detail matches the null passed to Add, so the key equals the
                        // merged row's key.
                        var key = RankedMerger.KeyOf(line.LedgerName, null);
                        // As with Non-Moving, the smallest days value across members wins, and a
                        // name with no days value falls back to -1.
                        daysSince[key] = daysSince.TryGetValue(key, out var seen)
                            ? Math.Min(seen, days)
                            : days;
                    }
                }

        // Days Since Last Transaction = most recent activity across members (§6.10).
        IReadOnlyList<decimal> BadDebtorRow(RankedMerger.Row r) =>
            [daysSince.TryGetValue(r.Key, out var d) ? d : -1];

        // No start date, only the as-of date, as with the other point-in-time lists.
        return Finish(GroupReportMath.Header(group, results, null, asOf),
            "Bad Debtors", "Outstanding", "amount",
            [new GroupListExtraColumnDto("daysSinceTransaction", "Days Since Last Transaction", "days")],
            merger, results.Count, BadDebtorRow);
    }

    // --- Loan Details (§6.13) ------------------------------------------------------------------

    /// <summary>
    /// Signed converter, display form: debit-positive (a credit-balance side is negative).
    /// </summary>
    internal static decimal Signed(decimal amount, BalanceType type) =>
        type == BalanceType.Debit ? amount : -amount;

    /// <summary>
    /// Each member ledger contributes a signed closing balance as the main amount, and a signed
    /// opening balance with the plain debit and credit totals as extras.
    /// </summary>
    private async Task<GroupRankedListDto> LoanDetailsAsync(
        GroupDefinition group, DateOnly fromDate, DateOnly to, CancellationToken ct)
    {
        // Loan details are run over the full period, because opening, movement and closing all
        // depend on it.
        var results = await _runner.RunAsync<LoanDetailsReportDto>(group,
            id => _mediator.Send(new GetLoanDetailsReportQuery(id, fromDate, to), ct), ct);

        // Sides per GroupJsonSections (§7.3): Opening/Closing Dr +/Cr -, Debit/Credit plain.
        var merger = new RankedMerger(results.Count, 3);
        // Signing before merging lets a debit balance in one member and a credit balance in
        // another offset each other. For example, Dr 500 and Cr 200 merge to 300.
        for (var i = 0; i < results.Count; i++)
            if (results[i].Ok)
                foreach (var line in results[i].Data!.Ledgers)
                    merger.Add(i, line.LedgerName, null,
                        Signed(line.ClosingAmount, line.ClosingBalanceType),
                        [Signed(line.OpeningAmount, line.OpeningBalanceType),
                            line.TotalDebit, line.TotalCredit]);

        return Finish(GroupReportMath.Header(group, results, fromDate, to),
            "Loan Details", "Closing (Dr + / Cr -)", "amount",
            [new GroupListExtraColumnDto("opening", "Opening (Dr + / Cr -)", "amount"),
             new GroupListExtraColumnDto("debit", "Debit", "amount"),
             new GroupListExtraColumnDto("credit", "Credit", "amount")],
            merger, results.Count);
    }

    // --- Top Customers This Month and Year (§6.14) ----------------------------------------------
    // The two members of a composite report kind merge into ONE list in ONE section: when both
    // scopes rank the same customer the two measures sit in the same row (Month amount + Year
    // count), so a combined reader never sees the same customer in two sections (§6.14 composite
    // composition rule, applied across members here).

    private async Task<GroupRankedListDto> TopCustomersMonthYearAsync(
        GroupDefinition group, CancellationToken ct)
    {
        // Take is int.MaxValue, so neither scope's list is cut per member before merging.
        var results = await _runner.RunAsync<TopCustomersMonthAndYearDto>(group,
            id => _mediator.Send(new GetTopCustomersMonthAndYearQuery(id, int.MaxValue), ct), ct);

        // Two extras: month value and year invoice count.
        var merger = new RankedMerger(results.Count, 2);
        for (var i = 0; i < results.Count; i++)
            if (results[i].Ok)
            {
                // Year items supply the main amount and the invoice count. Month items add zero to
                // both, so only the year figures drive the main amount.
                foreach (var line in results[i].Data!.YearItems)
                    merger.Add(i, line.Name, null, line.Amount, [0m, line.Count]); // year value + invoices
                // Month lines are added under the same name with a zero main amount, so they land
                // in the year row's month slot.
                foreach (var line in results[i].Data!.MonthItems)
                    merger.Add(i, line.Name, null, 0m, [line.Amount, 0m]);         // month value
            }

        // As of = the latest anchor across the members that resolved (§6.14).
        var asOf = results.Where(r => r.Ok).Select(r => r.Data!.YearToDate).DefaultIfEmpty(BusinessClock.Today).Max();

        // No start date, since each member's year and month ranges come from its own anchor, not
        // from the request.
        return Finish(GroupReportMath.Header(group, results, null, asOf),
            "Top Customers (This Month and Year)", "Sales this financial year", "amount",
            [new GroupListExtraColumnDto("month", "Sales This Month", "amount"),
             new GroupListExtraColumnDto("invoices", "Invoices This Year", "count")],
            merger, results.Count);
    }

    // --- Top Moving Products This Month and Year (§6.14) -------------------------------------

    private async Task<GroupRankedListDto> TopMovingProductsAsync(
        GroupDefinition group, CancellationToken ct)
    {
        // Year and month are two separate runs of the same query, with Take at int.MaxValue so
        // nothing is cut per member.
        var year = await _runner.RunAsync<TopMovingStockItemsDto>(group,
            id => _mediator.Send(new GetTopMovingStockItemsQuery(id,
                Scope: TopCustomersScope.FinancialYear, Take: int.MaxValue), ct), ct);
        // The month run is indexed like the year run; the code relies on both listing the members
        // in the same order.
        var month = await _runner.RunAsync<TopMovingStockItemsDto>(group,
            id => _mediator.Send(new GetTopMovingStockItemsQuery(id,
                Scope: TopCustomersScope.Month, Take: int.MaxValue), ct), ct);

        // One composite failure fails the member as a whole, so both measures stay complete.
        var count = year.Count;
        // Copying the year results carries any year failure over as is. Only a month failure needs
        // marking in the loop below.
        var yearP = year.ToList();
        // When the year call already failed, its own error is kept; otherwise the month error is
        // recorded.
        for (var i = 0; i < count; i++)
            if (!month[i].Ok)
                yearP[i] = new GroupMemberResult<TopMovingStockItemsDto>(
                    yearP[i].Member, null, yearP[i].Error ?? month[i].Error);

        // Three extras: year quantity, month sales and month quantity.
        var merger = new RankedMerger(count, 3);
        for (var i = 0; i < count; i++)
        {
            // Skipped members contribute nothing to either scope.
            if (!yearP[i].Ok) continue;
            // Item name plus unit is the merge key, as in High Moving, so the month lines join the
            // matching year rows.
            foreach (var line in year[i].Data!.Items)
                merger.Add(i, line.ItemName, line.UnitSymbol, line.SalesValue, [line.QuantitySold, 0m, 0m]);
            // The month data comes from the original month results, which are known to have
            // succeeded once yearP[i] passed the check above.
            foreach (var line in month[i].Data!.Items)
                merger.Add(i, line.ItemName, line.UnitSymbol, 0m, [0m, line.SalesValue, line.QuantitySold]);
        }

        // The as-of date is the latest year-run end date among members that are still marked as
        // succeeded, or today when none are.
        var asOf = yearP.Where(r => r.Ok).Select(r => r.Data!.ToDate).DefaultIfEmpty(BusinessClock.Today).Max();

        // The marked copy goes to the header, so members that failed on either scope are reported
        // as failed.
        return Finish(GroupReportMath.Header(group, yearP, null, asOf),
            "Top Moving Products (This Month and Year)", "Sales this financial year", "amount",
            [new GroupListExtraColumnDto("qtyYear", "Quantity This Year", "qty"),
             new GroupListExtraColumnDto("month", "Sales This Month", "amount"),
             new GroupListExtraColumnDto("qtyMonth", "Quantity This Month", "qty")],
            merger, count);
    }
}
