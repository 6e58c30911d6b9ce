using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>Turns a member's report into the comparison statement.</summary>
internal static class GroupStatementBuilders
{
    /// <summary>Collects lines per section, keeping the order each first appears.</summary>
    internal sealed class StatementCollector
    {
        /// <summary>
        /// One section of the statement: its own per-member totals plus its lines, each holding one
        /// amount per member column.
        /// </summary>
        private sealed class SectionBuilder
        {
            public string Key = string.Empty;
            public string Title = string.Empty;
            public decimal[] Amounts = Array.Empty<decimal>();
            public readonly List<string> LineOrder = new();
            /// <summary>
            /// Keyed by the normalised line key, so two names that normalise alike share one line;
            /// the display name is the first one seen.
            /// </summary>
            public readonly Dictionary<string, (string Display, decimal[] Amounts)> Lines = new();
        }

        private readonly int _columns;

        private readonly List<SectionBuilder> _sections = new();

        /// <summary>
        /// The column count is fixed here and every amount array has this length, so a column index
        /// outside 0..columns-1 throws.
        /// </summary>
        public StatementCollector(int columns) => _columns = columns;

        private SectionBuilder Section(string key, string title)
        {
            // A linear scan is enough for the handful of sections; the first call for a key fixes
            // its title and its place, and later titles are ignored.
            var existing = _sections.FirstOrDefault(s => s.Key == key);
            if (existing is not null)
            {
                return existing;
            }
            var created = new SectionBuilder { Key = key, Title = title, Amounts = new decimal[_columns] };
            _sections.Add(created);
            return created;
        }

        /// <summary>Sets a section's own total for one member.</summary>
        public void SectionTotal(string key, string title, int column, decimal amount)
            => Section(key, title).Amounts[column] = amount;

        /// <summary>Adds an amount to a line in a section for one member.</summary>
        public void Line(string sectionKey, string sectionTitle, string lineKey, string lineName, int column, decimal amount)
        {
            var section = Section(sectionKey, sectionTitle);
            var key = GroupReportMath.Key(lineKey);
            if (!section.Lines.TryGetValue(key, out var entry))
            {
                // The display name is only trimmed, not normalised, and later calls for the same
                // key never replace it.
                entry = (lineName.Trim(), new decimal[_columns]);
                section.Lines[key] = entry;
                section.LineOrder.Add(key);
            }
            // Amounts add up rather than overwrite, so a member reporting two rows that share a
            // key gets their sum in its column.
            entry.Amounts[column] += amount;
        }

        /// <summary>
        /// Produces the sections, with each line's total for the group. By default a line totals the sum of its amounts; a caller may supply its own total for a line, and where that returns nothing the sum is used.
        /// </summary>
        public IReadOnlyList<GroupStatementSectionDto> Build(Func<string, string, decimal[], decimal?>? lineTotal = null) =>
            _sections.Select(s => new GroupStatementSectionDto(
                s.Key,
                s.Title,
                s.LineOrder.Select(k =>
                {
                    var (name, amounts) = s.Lines[k];
                    // A callback returning null falls back to the plain sum of the columns.
                    var total = lineTotal?.Invoke(s.Key, k, amounts) ?? amounts.Sum();
                    return new GroupStatementLineDto(name, null, amounts, total);
                }).ToList(),
                s.Amounts,
                s.Amounts.Sum())).ToList();
    }

    /// <summary>The cash for the day: receipts, payments and closing cash per member.</summary>
    public static IReadOnlyList<GroupStatementSectionDto> CashDaybook(IReadOnlyList<GroupMemberResult<CashDaybookDto>> results)
    {
        // One column per member, in the order of the results, so a failed member still keeps its
        // empty column and the columns stay aligned with the header.
        var sections = new StatementCollector(results.Count);
        for (var i = 0; i < results.Count; i++)
        {
            // A failed member is skipped and its column stays at zero.
            if (!results[i].Ok)
            {
                continue;
            }
            var d = results[i].Data!;
            sections.Line("receipts", "Receipts (Debit side)", "opening", "Opening Cash", i, d.OpeningCash);
            sections.Line("receipts", "Receipts (Debit side)", "sales", "Sales (cash and credit)", i, d.TotalSalesValue);
            sections.Line("receipts", "Receipts (Debit side)", "receipts", "Cash received from parties", i, d.TotalCashReceipts);
            sections.Line("receipts", "Receipts (Debit side)", "otherIn", "Other cash inflows", i, d.OtherCashInflows);
            // The section total is taken as the member reported it, not summed from the lines
            // above.
            sections.SectionTotal("receipts", "Receipts (Debit side)", i, d.TotalReceipts);
            sections.Line("payments", "Payments (Credit side)", "bank", "Cash deposited to bank", i, d.CashDepositedToBank);
            sections.Line("payments", "Payments (Credit side)", "creditSales", "Credit sales (not received in cash)", i, d.TotalCreditSales);
            sections.Line("payments", "Payments (Credit side)", "direct", "Direct expenses", i, d.DirectExpenses);
            sections.Line("payments", "Payments (Credit side)", "indirect", "Indirect expenses", i, d.IndirectExpenses);
            sections.Line("payments", "Payments (Credit side)", "otherOut", "Other cash payments", i, d.OtherCashPayments);
            sections.SectionTotal("payments", "Payments (Credit side)", i, d.TotalPayments);
            sections.SectionTotal("closingCash", "Closing Cash", i, d.ClosingCash);
        }
        return sections.Build();
    }

    /// <summary>Where the money came from and where it went, per member.</summary>
    public static IReadOnlyList<GroupStatementSectionDto> ProfitFundMovement(IReadOnlyList<GroupMemberResult<ProfitFundMovementDto>> results)
    {
        var sections = new StatementCollector(results.Count);
        for (var i = 0; i < results.Count; i++)
        {
            if (!results[i].Ok)
            {
                continue;
            }
            var d = results[i].Data!;
            sections.SectionTotal("netProfit", "Net Profit for the period", i, d.NetProfit);
            // A member with no add-back list contributes only its stated totals.
            foreach (var line in d.AddBacks ?? Array.Empty<ProfitFundAddBackDto>())
            {
                // Ledger names serve as both the key and the display name, so the same ledger
                // across members lands on one line.
                sections.Line("addBacks", "Add back: expenses that took no money out", line.LedgerName, line.LedgerName, i, line.Amount);
            }
            sections.SectionTotal("addBacks", "Add back: expenses that took no money out", i, d.TotalAddBacks);
            // Funds from operations are profit plus the non-cash expenses; when none was stated, add the add-backs to net profit. A stated figure is shown as given.
            var fromOperations = d.FundsFromOperations != 0 || (d.TotalAddBacks == 0 && d.NetProfit == 0)
                ? d.FundsFromOperations
                : d.NetProfit + d.TotalAddBacks;
            sections.SectionTotal("fundsFromOperations", "Funds generated by operations", i, fromOperations);
            foreach (var line in d.Sources)
            {
                sections.Line("sources", "Sources (funds released or raised)", line.Key, line.Label, i, line.Amount);
            }
            sections.SectionTotal("sources", "Sources (funds released or raised)", i, d.TotalSourced);
            // When no total was stated it is rebuilt as funds from operations plus sources, e.g.
            // 620 + 300 = 920.
            sections.SectionTotal("fundsAvailable", "Total funds available", i, d.TotalFundsAvailable != 0 ? d.TotalFundsAvailable : fromOperations + d.TotalSourced);
            foreach (var line in d.Applications)
            {
                sections.Line("applications", "Applications (where the funds went)", line.Key, line.Label, i, line.Amount);
            }
            sections.SectionTotal("applications", "Applications (where the funds went)", i, d.TotalApplied);
            sections.SectionTotal("fundsUsed", "Total funds used", i, d.TotalFundsUsed != 0 ? d.TotalFundsUsed : d.TotalApplied);
        }
        return sections.Build();
    }

    /// <summary>
    /// The G.P. & P.L. account for the group. Its lines follow the catalogue's order, so they line up however the companies differ; the percentage lines are totalled as averages weighted by each company's sales.
    /// </summary>
    public static IReadOnlyList<GroupStatementSectionDto> GpPl(IReadOnlyList<GroupMemberResult<GpPlReportDto>> results)
    {
        var sections = new StatementCollector(results.Count);
        // Maps each catalogue key to its position so every member's rows sort into the same
        // sequence.
        var catalogOrder = GpPlCatalog.Items.Select((x, index) => (x.Key, index)).ToDictionary(x => x.Key, x => x.index);
        // Each company's sales, so a member that reported no sales line does not count against the percentages.
        var salesByCompany = new decimal[results.Count];
        // Weighed by the primary sales the percentages divide by, not by the full sales.
        var primaryByCompany = new decimal[results.Count];

        var gpPercentKey = GroupReportMath.Key("GpPercent");
        var percentKeys = new HashSet<string>(new[] { "GpPercent", "TotalGpPercent", "NpPercent" }.Select(GroupReportMath.Key));

        for (var i = 0; i < results.Count; i++)
        {
            if (!results[i].Ok)
            {
                continue;
            }
            var rows = results[i].Data!.Rows;
            // A member with no TotalSales row weighs zero and so does not move the averages.
            salesByCompany[i] = rows.FirstOrDefault(r => r.RowKey == "TotalSales")?.TotalValue ?? 0;
            // Without a PrimarySales row the member's total sales stand in for it.
            primaryByCompany[i] = rows.FirstOrDefault(r => r.RowKey == "PrimarySales")?.TotalValue ?? salesByCompany[i];
            foreach (var part in GpPlParts)
            {
                var partRows = rows.Where(r => r.Section == part)
                    .OrderBy(r => catalogOrder.TryGetValue(r.RowKey, out var order) ? order : int.MaxValue)
                    .ToList();
                if (partRows.Count == 0)
                {
                    continue;
                }
                // The margins part has no total row; each row becomes a line, and this part is
                // where the percentage keys are averaged.
                if (part == "SeventhPart")
                {
                    foreach (var row in partRows)
                    {
                        sections.Line(part, "Margins", row.RowKey, row.RowName, i, row.TotalValue);
                    }
                    continue;
                }
                // The last subtotal or total row heads the section and gives its title; with none,
                // the last row is used, and it is left out of the lines so it is not counted
                // twice.
                var head = partRows.LastOrDefault(r => r.IsSubtotalOrTotal) ?? partRows[^1];
                sections.SectionTotal(part, head.RowName, i, head.TotalValue);
                foreach (var row in partRows.Where(r => !ReferenceEquals(r, head)))
                {
                    sections.Line(part, head.RowName, row.RowKey, row.RowName, i, row.TotalValue);
                }
            }
        }

        return sections.Build((section, lineKey, amounts) =>
        {
            if (!percentKeys.Contains(lineKey))
            {
                // Non-percentage lines return null, which makes the collector fall back to the
                // sum.
                return null!;
            }
            // GP% is weighed by the total sales; the other percentages by the primary sales.
            var weights = lineKey == gpPercentKey ? salesByCompany : primaryByCompany;
            var weight = weights.Sum();
            // Example: GP% 20 on sales 100 and 30 on sales 300 gives (2000 + 9000) / 400 = 27.50.
            // When all weights are zero the result is 0 rather than a division by zero.
            return weight == 0 ? 0 : Math.Round(amounts.Select((a, idx) => a * weights[idx]).Sum() / weight, 2, MidpointRounding.AwayFromZero);
        });
    }

    private static readonly IReadOnlyList<string> GpPlParts = GpPlCatalog.Parts;
}
