/*
 * Covers four jobs built on the sales books. The first is the gross-profit P&L, which values
 * closing stock at cost and cross-checks against the standard P&L. The others are the monthly
 * target setup with its derived totals, the detailed dashboard summary, and the year-end split
 * that copies closing balances into a new company.
 */
using BranoRel.Application.Features.AddOns.Targets.Commands;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Application.Features.AddOns.Targets.Queries;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class BusinessJobsTests(ErpServer server)
{
    [Fact]
    public async Task Gp_pl_report_values_closing_stock_at_cost_and_agrees_with_the_standard_pl()
    {
        var books = await SalesBooks.OpenAsync(server);
        await StockReportsTests.BuyAsync(server, books, 100, 80m);
        await books.SellAsync(10, 100m);

        // Rows are turned into a dictionary by RowKey so that each figure can be picked out by
        // name.
        var report = await server.SendAsync(new GetGpPlReportQuery(books.Company.Id, SalesBooks.Date, new DateOnly(2025, 6, 30)), books.Owner);

        // 10 of 100 bought at 80 sold at 100: the 90 left are worth 7,200 and the sale made 200.
        var row = report.Rows.ToDictionary(r => r.RowKey, r => r.TotalValue);
        // Sales are 10 × 100 = 1,000 and purchases 100 × 80 = 8,000, so gross profit is 1,000 −
        // 8,000 + 7,200 = 200.
        Assert.Equal((1000m, 8000m, 7200m, 200m), (row["TotalSales"], row["Purchases"], row["ClosingStock"], row["GrossProfit"]));
        Assert.Equal(200m, report.CrossVerification.StandardPlGrossProfit);
        // A variance of 0 means both reports arrive at the same gross profit of 200.
        Assert.Equal(0m, report.CrossVerification.GrossProfitVariance);
    }

    [Fact]
    public async Task Monthly_target_setup_is_saved_and_read_back_with_its_totals()
    {
        var books = await SalesBooks.OpenAsync(server);

        await server.SendAsync(new SaveMonthlyTargetCommand(books.Company.Id, 2025, 6, TargetGranularity.ItemCategory,
            ExpectedLabourCost: 5000m, ExpectedElectricityCost: 1000m, ExpectedOtherExpenses: 500m, ExpectedGroupExpenses: 0m,
            [new MonthlyTargetItemInput("Fans", 200m, 100m, 25m)]), books.Owner);
        var setup = await server.SendAsync(new GetMonthlyTargetSetupQuery(books.Company.Id, 2025, 6), books.Owner);

        // Expenses are 5,000 + 1,000 + 500 + 0 = 6,500 and sales value is 200 × 100 = 20,000.
        // Gross profit at 25% of 20,000 is 5,000, so net profit is 5,000 − 6,500 = −1,500.
        Assert.Equal(6500m, setup.TotalExpectedExpenses);
        Assert.Equal(20000m, setup.TotalExpectedSalesValue);
        Assert.Equal(5000m, setup.TotalExpectedGpAmount);
        Assert.Equal(-1500m, setup.ExpectedMonthlyNetProfit);
        Assert.Contains(setup.Items, i => i.ItemCategoryName == "Fans" && i.TargetSalesQuantity == 200m && i.ExpectedSalesValue == 20000m);
    }

    [Fact]
    public async Task Detailed_dashboard_summary_shows_the_month_sales_and_the_customer_owing()
    {
        var books = await SalesBooks.OpenAsync(server);
        await books.SellAsync(10, 100m);

        var summary = await server.SendAsync(new GetDetailedDashboardSummaryQuery(books.Company.Id, new DateOnly(2025, 6, 30)), books.Owner);

        Assert.Equal(books.Company.Name, summary.CompanyName);
        // No receipt is recorded, so receivables equal the one unpaid sale of 1,180.
        Assert.Equal(1180m, summary.Kpis.TotalReceivables);
        Assert.Contains(summary.TopReceivables, c => c.Name == "Ravi Traders" && c.Amount == 1180m);
        // "INV/0001" is the voucher number expected for the first sale booked in these books.
        Assert.Contains(summary.RecentVouchers, v => v.VoucherNumber == "INV/0001");
    }

    [Fact]
    public async Task Year_end_split_opens_a_new_company_carrying_the_closing_balances()
    {
        var books = await SalesBooks.OpenAsync(server);
        await StockReportsTests.BuyAsync(server, books, 100, 80m);
        await books.SellAsync(10, 100m);
        var name = books.Company.Name + " 2026-27";

        // The split names the new company and gives it the start date of the next year.
        var result = await server.SendAsync(new SplitCompanyYearEndCommand(books.Company.Id, name, new DateOnly(2026, 4, 1)), books.Owner);

        Assert.Equal(name, result.NewCompanyName);
        var debtor = await server.QueryAsync(db => db.Ledgers.SingleAsync(l => l.CompanyId == result.NewCompanyId && l.Name == "Ravi Traders"));
        // The customer's unpaid 1,180 carries into the new company as a debit opening balance.
        Assert.Equal((1180m, BalanceType.Debit), (debtor.OpeningBalance, debtor.OpeningBalanceType));
        // Sales 1,000 less purchases 8,000 plus the 90 fans left at 80 (7,200).
        Assert.Equal((200m, 7200m), (result.TotalClosingProfitLossRolledOver, result.StockValueChangeInProfit));
    }
}
