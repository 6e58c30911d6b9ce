/*
 * Checks report building against small fixed inputs. A tax-register JSON becomes a table with a
 * column band for each rate and a total row, and a stock group summary takes group names from a
 * LayoutContext. The trading statement orders its rows and derives percentages, and variance tones
 * follow a percentage threshold. Outstanding age ranges are parsed from text, a self-parented
 * account group is totalled once, and date-like free text is formatted. Cells are compared as the
 * formatted strings the tables hold.
 */
using System.Text.Json;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.Core.Tests;

public class ReportTests
{
    /// <summary>
    /// There are two days and rates of 5% and 18%. The second day has a single cell, for 5% only,
    /// so its 18% columns have no source.
    /// </summary>
    private const string TaxRegister = """
        {"rates":[5,18],"hasIgst":false,"hasSeveralSeries":false,
         "days":[
           {"date":"2025-04-01","startingBillNo":"S1","endingBillNo":"S3","billCount":3,
            "cells":[{"taxableValue":100,"taxAmount":5,"cgstAmount":2.5,"sgstAmount":2.5},{"taxableValue":200,"taxAmount":36,"cgstAmount":18,"sgstAmount":18}],
            "totalTaxable":300,"totalTax":41,"billAmount":341},
           {"date":"2025-04-02","startingBillNo":"S4","endingBillNo":"S4","billCount":1,
            "cells":[{"taxableValue":50,"taxAmount":2.5,"cgstAmount":1.25,"sgstAmount":1.25}],
            "totalTaxable":50,"totalTax":2.5,"billAmount":52.5}],
         "totalTaxable":350,"totalTax":43.5,"totalBillAmount":393.5}
        """;

    [Fact]
    public void Tax_register_bands_each_rate_and_totals_the_days()
    {
        using var doc = JsonDocument.Parse(TaxRegister);
        // The null-forgiving operator relies on the key being known, since an unknown key gives
        // null. Single requires the layout to yield exactly one table.
        var table = ReportLayouts.Build("sales-tax-register-summary", doc.RootElement)!.Tables.Single();

        // Date, 3 bill columns, 4 columns per rate, 3 totals.
        Assert.Equal(1 + 3 + 2 * 4 + 3, table.Columns.Count);
        // The four columns of a rate share one band label, so at least two carry "18%".
        Assert.Equal(["18%", "18%"], table.Columns.Where(c => c.Band == "18%").Take(2).Select(c => c.Band));
        Assert.Equal(ColumnKind.Date, table.Columns[0].Kind);

        var total = table.Rows[^1];
        Assert.Equal(ReportRowKind.Total, table.InfoAt(table.Rows.Count - 1).Kind);
        // Column 3 is the bill count, after the date and the two bill-number columns; the total is
        // 3 + 1 = 4.
        Assert.Equal("4", total[3]);                    // bills
        Assert.Equal("150.00", total[4]);               // 5% taxable: 100 + 50
        Assert.Equal("", table.Rows[1][8]);             // the day without an 18% cell shows 0 there
        // Column 8 is 1 + 3 + 4, the first 18% column; only the first day adds 200 to it.
        Assert.Equal("200.00", total[8]);
        // The last column is the total bill amount, 393.5, formatted with two decimals.
        Assert.Equal("393.50", total[^1]);
    }

    [Fact]
    public void Stock_group_summary_group_row_fills_each_column_of_its_band()
    {
        var group = Guid.NewGuid();
        using var groups = JsonDocument.Parse($$"""[{"id":"{{group}}","name":"Grocery"}]""");
        using var doc = JsonDocument.Parse($$"""
            {"lines":[{"itemGroupId":"{{group}}","stockItemId":"{{Guid.NewGuid()}}","itemName":"Rice","unitSymbol":"kg",
              "openingQty":10,"openingValue":100,"inwardQty":5,"inwardValue":60,"outwardQty":3,"outwardValue":45,"closingQty":12,"closingValue":130}]}
            """);
        // The group id on the line is turned into the name Grocery through the ItemGroups passed
        // in the context.
        var table = ReportLayouts.Build("stock-group-summary", doc.RootElement, new LayoutContext { ItemGroups = groups.RootElement })!.Tables.Single();

        var row = table.Rows[0];
        Assert.Equal("Grocery", row[0]);
        // The values sit in every third column from 3: opening 100, inward 60, outward 45 and
        // closing 130.
        Assert.Equal(["100.00", "60.00", "45.00", "130.00"], new[] { row[3], row[6], row[9], row[12] });
    }

    [Fact]
    public void Unknown_report_key_has_no_layout() =>
        Assert.Null(ReportLayouts.Build("no-such-report", JsonDocument.Parse("{}").RootElement));

    [Fact]
    public void Trading_statement_orders_sections_and_results()
    {
        var purchase = new AccountGroupInfo(Guid.NewGuid(), "Purchase Accounts", null);
        var sales = new AccountGroupInfo(Guid.NewGuid(), "Sales Accounts", null);
        var figures = new PlFigures(OpeningStock: 100m, ClosingStock: 150m,
            DirectIncomes: [new PlLine(Guid.NewGuid(), "Sales", sales.Id, 1000m)], DirectIncomeTotal: 1000m,
            DirectExpenses: [new PlLine(Guid.NewGuid(), "Purchases", purchase.Id, 600m)], DirectExpenseTotal: 600m,
            IndirectIncomes: [], IndirectIncomeTotal: 0m, IndirectExpenses: [], IndirectExpenseTotal: 0m,
            GrossProfit: 450m, NetProfit: 450m);

        var rows = TradingPlStatement.Build([figures], [purchase, sales], (_, _) => false);

        Assert.Equal(["stock:opening", "purchase", "de", "sales", "di", "stock:closing", "gp", "ii", "ie", "gc", "np", "gp:pct", "np:pct"],
            rows.Select(r => r.Key));
        // The purchase row carries the 600 from the direct expense line in the Purchase Accounts
        // group.
        Assert.Equal(600m, rows.Single(r => r.Key == "purchase").Values[0]);
        Assert.True(rows.Single(r => r.Key == "sales").CanExpand);
        // Gross profit as a percentage of sales: 450 / 1000 = 45.
        Assert.Equal(45m, rows.Single(r => r.Key == "gp:pct").Values[0]);
        Assert.Equal(TradingPlRowKind.Percent, rows[^1].Kind);
    }

    [Theory]
    [InlineData(1200, 1000, true, VarianceTone.Good)]
    [InlineData(1200, 1000, false, VarianceTone.Adverse)]
    [InlineData(1050, 1000, true, VarianceTone.None)]     // under the 10% threshold
    [InlineData(0.5, 0, true, VarianceTone.None)]         // under the floor of 1
    public void Variance_tone(double current, double previous, bool higherIsBetter, VarianceTone tone) =>
        Assert.Equal(tone, TradingPlVariance.Compare((decimal)current, (decimal)previous, higherIsBetter, 10).Tone);

    [Theory]
    [InlineData("31", "60", 45, true)]
    [InlineData("31", "60", 61, false)]
    [InlineData("91", "", 400, true)]
    [InlineData("", "", null, true)]
    [InlineData("60", "31", 5, true)]    // inverted: flagged, not filtered
    public void Outstanding_age_range(string from, string to, int? days, bool kept) =>
        Assert.Equal(kept, OutstandingAgeRange.FromText(from, to).Contains(days));

    [Fact]
    public void Group_listed_as_its_own_parent_totals_its_ledger_once()
    {
        var group = System.Guid.NewGuid();
        // The group names itself as its parent; the result is one root whose total counts the
        // ledger's 100 once, not twice.
        var roots = AccountTree.Build([new AccountGroupInfo(group, "Sundry Debtors", group)],
            [new AccountTreeLine(System.Guid.NewGuid(), "Kiran", group, "Sundry Debtors", [100m])], 1);

        var node = Assert.Single(roots);
        Assert.Equal(100m, node.Values[0]);
    }

    [Fact]
    public void Text_starting_with_a_date_and_holding_a_capital_T_is_shown_as_is()
    {
        using var doc = JsonDocument.Parse("\"2024-03-05 Trip to Pune\"");
        // The text begins like an ISO date but continues with words, and it comes back unchanged.
        Assert.Equal("2024-03-05 Trip to Pune", ReportTabulator.FormatValue("note", doc.RootElement));
    }
}
