/*
 * Covers imports of the external accounting system's XML files (masters, vouchers and a stock
 * audit), direct parsing of a manufacturing voucher and a push of all data to the server run by
 * TallyStubFixture. It also covers handling of parity issues and the rules on saving a sync
 * configuration. Each import test writes its XML to a temp file with TempXml, sends the command
 * with that path and reads the resulting groups, ledgers, items or vouchers back from the
 * database. Importing the same file twice checks that the second run creates nothing. Most tests
 * create a fresh company so that counts and single results are not disturbed by other tests on the
 * shared server.
 */
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.TallyImport.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using ElraTro.Desktop.SyncCenter.Tests;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

/// <summary>
/// Tally XML exports imported through the import commands, as the Tally import screen's upload does
/// (the controller saves the upload to a temp file and sends the command with its path).
/// </summary>
[Collection(ErpServer.Collection)]
public class TallyImportTests(ErpServer server, TallyStubFixture tally) : IClassFixture<TallyStubFixture>
{
    /// <summary>
    /// The masters file holds one group under Sundry Debtors, four ledgers, one unit and one stock
    /// item; the party ledger has a negative opening balance, a GSTIN, a registration type and a
    /// state.
    /// </summary>
    private const string Masters = """
        <ENVELOPE><BODY><IMPORTDATA><REQUESTDATA>
          <TALLYMESSAGE><GROUP NAME="Pune Customers"><PARENT>Sundry Debtors</PARENT></GROUP></TALLYMESSAGE>
          <TALLYMESSAGE><LEDGER NAME="Ravi Traders"><PARENT>Pune Customers</PARENT><OPENINGBALANCE>-2500.00</OPENINGBALANCE>
            <PARTYGSTIN>27AAAAA0000A1Z5</PARTYGSTIN><GSTREGISTRATIONTYPE>Regular</GSTREGISTRATIONTYPE><LEDSTATENAME>Maharashtra</LEDSTATENAME></LEDGER></TALLYMESSAGE>
          <TALLYMESSAGE><LEDGER NAME="Fan Sales"><PARENT>Sales Accounts</PARENT></LEDGER></TALLYMESSAGE>
          <TALLYMESSAGE><LEDGER NAME="Output CGST"><PARENT>Duties &amp; Taxes</PARENT></LEDGER></TALLYMESSAGE>
          <TALLYMESSAGE><LEDGER NAME="Output SGST"><PARENT>Duties &amp; Taxes</PARENT></LEDGER></TALLYMESSAGE>
          <TALLYMESSAGE><UNIT NAME="Nos"><ORIGINALNAME>Numbers</ORIGINALNAME><DECIMALPLACES>0</DECIMALPLACES></UNIT></TALLYMESSAGE>
          <TALLYMESSAGE><STOCKITEM NAME="Ceiling Fan"><BASEUNITS>Nos</BASEUNITS><GSTHSNCODE>84145110</GSTHSNCODE></STOCKITEM></TALLYMESSAGE>
        </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
        """;

    /// <summary>
    /// One sales voucher of 1,180: the party at −1,180 marked deemed positive on one side, against
    /// sales of 1,000 and 90 on each of two tax ledgers on the other.
    /// </summary>
    private const string Vouchers = """
        <ENVELOPE><BODY><IMPORTDATA><REQUESTDATA>
          <TALLYMESSAGE><VOUCHER VCHTYPE="Sales">
            <DATE>20250601</DATE><GUID>tally-vch-0001</GUID><VOUCHERTYPENAME>Sales</VOUCHERTYPENAME><VOUCHERNUMBER>T-1</VOUCHERNUMBER>
            <PARTYLEDGERNAME>Ravi Traders</PARTYLEDGERNAME><NARRATION>Fans</NARRATION>
            <ALLLEDGERENTRIES.LIST><LEDGERNAME>Ravi Traders</LEDGERNAME><ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE><AMOUNT>-1180.00</AMOUNT></ALLLEDGERENTRIES.LIST>
            <ALLLEDGERENTRIES.LIST><LEDGERNAME>Fan Sales</LEDGERNAME><ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE><AMOUNT>1000.00</AMOUNT></ALLLEDGERENTRIES.LIST>
            <ALLLEDGERENTRIES.LIST><LEDGERNAME>Output CGST</LEDGERNAME><ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE><AMOUNT>90.00</AMOUNT></ALLLEDGERENTRIES.LIST>
            <ALLLEDGERENTRIES.LIST><LEDGERNAME>Output SGST</LEDGERNAME><ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE><AMOUNT>90.00</AMOUNT></ALLLEDGERENTRIES.LIST>
          </VOUCHER></TALLYMESSAGE>
        </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
        """;

    [Fact]
    public async Task Tally_masters_import_creates_groups_ledgers_units_and_items_once()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        using var file = new TempXml(Masters);

        // The same file is imported twice into the same company.
        var first = await server.SendAsync(new ImportTallyMastersCommand(company.Id, file.Path, LedgerOnly: false), owner);
        var again = await server.SendAsync(new ImportTallyMastersCommand(company.Id, file.Path, LedgerOnly: false), owner);

        Assert.Equal(1, first.GroupsCreated);
        // Four ledgers: the party, the sales ledger and the two tax ledgers.
        Assert.Equal(4, first.LedgersCreated);
        Assert.Equal(1, first.StockItemsCreated);
        // The second import creates nothing of any kind, units included.
        Assert.Equal(0, again.GroupsCreated + again.LedgersCreated + again.StockItemsCreated + again.UnitsCreated);
        var ravi = await server.QueryAsync(db => db.Ledgers.Include(l => l.AccountGroup)
            .SingleAsync(l => l.CompanyId == company.Id && l.Name == "Ravi Traders"));
        Assert.Equal("Pune Customers", ravi.AccountGroup!.Name);
        // The −2,500 opening balance is stored as 2,500 on the debit side.
        Assert.Equal(2500m, ravi.OpeningBalance);
        Assert.Equal(BalanceType.Debit, ravi.OpeningBalanceType);
        Assert.Equal("27AAAAA0000A1Z5", ravi.Gstin);
        Assert.Equal("84145110", await server.QueryAsync(db => db.StockItems
            .Where(i => i.CompanyId == company.Id && i.Name == "Ceiling Fan").Select(i => i.HsnCode).SingleAsync()));
    }

    [Fact]
    public async Task A_new_group_under_primary_is_top_level_and_keeps_its_new_sub_group()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        using var file = new TempXml("""
            <ENVELOPE><BODY><IMPORTDATA><REQUESTDATA>
              <TALLYMESSAGE><GROUP NAME="North Zone"><PARENT>Primary</PARENT></GROUP></TALLYMESSAGE>
              <TALLYMESSAGE><GROUP NAME="Pune Dealers"><PARENT>North Zone</PARENT></GROUP></TALLYMESSAGE>
            </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
            """);

        var result = await server.SendAsync(new ImportTallyMastersCommand(company.Id, file.Path, LedgerOnly: false), owner);

        var groups = await server.QueryAsync(db => db.AccountGroups.Where(g => g.CompanyId == company.Id).ToDictionaryAsync(g => g.Name));
        // A Primary parent makes the group top level, and its sub-group still finds it as parent
        // without a "not found" warning.
        Assert.Null(groups["North Zone"].ParentGroupId);
        Assert.Equal(groups["North Zone"].Id, groups["Pune Dealers"].ParentGroupId);
        Assert.DoesNotContain(result.Warnings, w => w.Contains("not found"));
    }

    [Fact]
    public async Task A_top_level_group_is_not_nested_under_its_own_sub_group_on_re_import()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        using var first = new TempXml("""
            <ENVELOPE><BODY><IMPORTDATA><REQUESTDATA>
              <TALLYMESSAGE><GROUP NAME="North Zone"><PARENT>Primary</PARENT></GROUP></TALLYMESSAGE>
              <TALLYMESSAGE><GROUP NAME="Pune Dealers"><PARENT>North Zone</PARENT></GROUP></TALLYMESSAGE>
            </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
            """);
        // The second file puts North Zone under its own sub-group.
        using var again = new TempXml("""
            <ENVELOPE><BODY><IMPORTDATA><REQUESTDATA>
              <TALLYMESSAGE><GROUP NAME="North Zone"><PARENT>Pune Dealers</PARENT></GROUP></TALLYMESSAGE>
            </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
            """);
        await server.SendAsync(new ImportTallyMastersCommand(company.Id, first.Path, LedgerOnly: false), owner);

        var result = await server.SendAsync(new ImportTallyMastersCommand(company.Id, again.Path, LedgerOnly: false), owner);

        var north = await server.QueryAsync(db => db.AccountGroups.SingleAsync(g => g.CompanyId == company.Id && g.Name == "North Zone"));
        // The loop is refused: North Zone stays top level and a warning gives the reason.
        Assert.Null(north.ParentGroupId);
        Assert.Contains(result.Warnings, w => w.Contains("would create a loop"));
    }

    [Fact]
    public async Task Tally_vouchers_import_posts_the_sale_once()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        using var masters = new TempXml(Masters);
        using var vouchers = new TempXml(Vouchers);
        await server.SendAsync(new ImportTallyMastersCommand(company.Id, masters.Path, LedgerOnly: false), owner);

        // The voucher file is imported twice after the masters.
        var first = await server.SendAsync(new ImportTallyVouchersCommand(company.Id, vouchers.Path), owner);
        var again = await server.SendAsync(new ImportTallyVouchersCommand(company.Id, vouchers.Path), owner);

        Assert.Equal(1, first.VouchersCreated);
        Assert.Equal(0, first.VouchersRejected);
        Assert.True(first.BatchComplete);
        // The second run posts no duplicate of the sale.
        Assert.Equal(0, again.VouchersCreated);
        var voucher = await server.QueryAsync(db => db.Vouchers.Include(v => v.Lines)
            .SingleAsync(v => v.CompanyId == company.Id));
        // A DATE of 20250601 is read as year, month and day.
        Assert.Equal(new DateOnly(2025, 6, 1), voucher.VoucherDate);
        // All four ledger entries become lines, and the voucher balances at 1,180 on each side.
        Assert.Equal(4, voucher.Lines.Count);
        Assert.Equal(1180m, voucher.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount));
        Assert.Equal(1180m, voucher.Lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount));
    }

    [Fact]
    public async Task Tally_vouchers_import_creates_the_ledgers_the_masters_did_not_bring()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        using var vouchers = new TempXml(Vouchers);

        // No masters are imported first, yet the voucher still posts.
        var result = await server.SendAsync(new ImportTallyVouchersCommand(company.Id, vouchers.Path), owner);

        Assert.Equal(1, result.VouchersCreated);
        // The sales ledger named only in the voucher is created by the import.
        Assert.True(await server.QueryAsync(db => db.Ledgers.AnyAsync(l => l.CompanyId == company.Id && l.Name == "Fan Sales")));
    }

    [Fact]
    public async Task A_file_that_is_not_tally_xml_is_refused()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        // Unterminated markup that cannot be parsed as XML.
        using var file = new TempXml("this is not xml <");

        var ex = await Assert.ThrowsAsync<ValidationAppException>(() =>
            server.SendAsync(new ImportTallyMastersCommand(company.Id, file.Path, LedgerOnly: false), owner));

        // The error is reported against the File field.
        Assert.Contains("File", ex.Errors.Keys);
    }

    [Fact]
    public async Task Stock_audit_matches_tally_s_average_cost_over_a_financial_year_from_january()
    {
        var owner = await server.OwnerAsync();
        var yearFrom = new DateOnly(2025, 1, 1);
        // Both of the company's dates are 1 January, so every voucher from March to June falls in
        // its first year.
        var company = await server.SendAsync(new CreateCompanyCommand("Calendar Co " + Guid.NewGuid().ToString("N")[..8], yearFrom, yearFrom,
            IsGstEnabled: false, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false), owner);
        // The new company already has a Nos unit.
        var unitId = await server.QueryAsync(db => db.Units.Where(u => u.CompanyId == company.Id && u.Symbol == "Nos").Select(u => u.Id).SingleAsync());
        var itemId = (await server.SendAsync(new CreateStockItemCommand(company.Id, "Ceiling Fan", unitId, 300m, 100m, 0m, 0m, "84145110", null), owner)).Id;
        var ledgers = await server.QueryAsync(db => db.Ledgers.Where(l => l.CompanyId == company.Id).ToDictionaryAsync(l => l.Name, l => l.Id));
        // The lowest id of the purchase and sales voucher types, keyed by category.
        var types = await server.QueryAsync(db => db.VoucherTypes.Where(t => t.CompanyId == company.Id
            && (t.Category == VoucherCategory.Purchase || t.Category == VoucherCategory.Sales))
            .GroupBy(t => t.Category).ToDictionaryAsync(g => g.Key, g => g.Min(t => t.Id)));
        // Posts either a cash purchase (Purchase Account debit, Cash credit, stock inward) or a
        // cash sale (Cash debit, Sales Account credit, stock outward) worth quantity × rate.
        Task Post(VoucherCategory category, DateOnly date, decimal quantity, decimal rate)
        {
            var buying = category == VoucherCategory.Purchase;
            return server.SendAsync(new CreateVoucherCommand(company.Id, types[category], date, "Fans", null, null, Guid.NewGuid(),
                [
                    new(ledgers[buying ? "Purchase Account" : "Cash"], BalanceType.Debit, quantity * rate, null),
                    new(ledgers[buying ? "Cash" : "Sales Account"], BalanceType.Credit, quantity * rate, null),
                ],
                [new(itemId, quantity, rate, quantity * rate, "Fans", IsInward: buying)]), owner);
        }
        // Moving average: after buying 2 at 100 and selling 1, one fan is left at 100; buying 2 at
        // 200 makes 3 worth 500 (166.67 each), and selling 1 leaves 2 worth about 333.33.
        await Post(VoucherCategory.Purchase, new DateOnly(2025, 3, 1), 2, 100m);
        await Post(VoucherCategory.Sales, new DateOnly(2025, 3, 2), 1, 300m);
        await Post(VoucherCategory.Purchase, new DateOnly(2025, 5, 1), 2, 200m);
        await Post(VoucherCategory.Sales, new DateOnly(2025, 6, 1), 1, 300m);
        // Tally's average cost of the year: (2 x 100 + 2 x 200) / 4 = 150 for each of the two fans left.
        using var file = new TempXml("""
            <ENVELOPE><BODY><IMPORTDATA><REQUESTDATA>
              <TALLYMESSAGE><STOCKITEM NAME="Ceiling Fan"><CLOSINGBALANCE>2 Nos</CLOSINGBALANCE><CLOSINGVALUE>300.00</CLOSINGVALUE></STOCKITEM></TALLYMESSAGE>
            </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
            """);

        var audit = await server.SendAsync(new AuditTallyStockCommand(company.Id, file.Path, new DateOnly(2025, 6, 30), Apply: false), owner);

        var fan = Assert.Single(audit.Items);
        Assert.Equal(333.33m, fan.ErpValue); // moving average
        // The file's 300 equals the year's average cost, so that method is listed among those that
        // match.
        Assert.Contains("Avg. Cost", fan.MatchingMethods!);
    }

    [Fact]
    public void Manufacturing_voucher_books_consumed_lines_out_and_values_outputs_once()
    {
        const string xml = """
            <ENVELOPE><BODY><IMPORTDATA><REQUESTDATA>
              <TALLYMESSAGE><VOUCHER VCHTYPE="Manufacturing Journal">
                <DATE>20250601</DATE><VOUCHERTYPENAME>Manufacturing Journal</VOUCHERTYPENAME><VOUCHERNUMBER>M-1</VOUCHERNUMBER>
                <INVENTORYENTRIESIN.LIST><STOCKITEMNAME>Fan A</STOCKITEMNAME><ACTUALQTY>2 Nos</ACTUALQTY></INVENTORYENTRIESIN.LIST>
                <INVENTORYENTRIESIN.LIST><STOCKITEMNAME>Fan B</STOCKITEMNAME><ACTUALQTY>1 Nos</ACTUALQTY></INVENTORYENTRIESIN.LIST>
                <INVENTORYENTRIESOUT.LIST><STOCKITEMNAME>Motor</STOCKITEMNAME><ACTUALQTY>3 Nos</ACTUALQTY><AMOUNT>900.00</AMOUNT></INVENTORYENTRIESOUT.LIST>
              </VOUCHER></TALLYMESSAGE>
            </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
            """;

        // Parses the XML directly, without a command or the database.
        var voucher = Assert.Single(Features.TallyImport.TallyXmlParser.ParseVouchers(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml))));

        // The consumed component is booked as going out.
        Assert.False(voucher.InventoryEntries.Single(e => e.StockItemName == "Motor").IsInward);
        // The 900 consumed is the total value of the produced items, counted once across both of
        // them.
        Assert.Equal(900m, voucher.InventoryEntries.Where(e => e.IsInward).Sum(e => e.Amount));
    }

    [Fact]
    public async Task Pushing_all_to_tally_logs_the_masters_and_the_vouchers_created_apart()
    {
        var books = await SalesBooks.OpenAsync(server);
        await books.SellAsync(10, 100m);
        await server.QueryAsync(db =>
        {
            // A sync configuration pointing at the fixture's server URL.
            db.TallySyncConfigurations.Add(new Domain.Entities.Accounting.TallySyncConfiguration(books.Company.Id, tallyServerUrl: tally.Url));
            return db.SaveChangesAsync();
        });

        // Pushes everything to the fixture's open company.
        var result = await server.SendAsync(new PushDataToTallyCommand(books.Company.Id, new("All", TallyCompanyName: TallyStubFixture.OpenCompany)), books.Owner);

        var log = await server.QueryAsync(db => db.TallySyncLogs.SingleAsync(l => l.CompanyId == books.Company.Id));
        // The log splits the created count: the one sale counts as a voucher and every other
        // created record as a master.
        Assert.Equal((result.Created - 1, 1), (log.MastersCreated, log.VouchersCreated));
    }

    [Fact]
    public async Task A_dismissed_tally_issue_stays_dismissed_when_the_next_audit_finds_the_voucher_again()
    {
        var books = await SalesBooks.OpenAsync(server);
        var sale = await books.SellAsync(1, 100m);
        // An audit that reports the sale as existing only in the ERP; it is sent again later
        // unchanged.
        var audit = new ReportTallyParityIssuesCommand(books.Company.Id, SalesBooks.Date, SalesBooks.Date, false,
            [new Features.TallyImport.Dtos.TallyReportedExtraDto(sale.Id, "ErpOnly")]);
        await server.SendAsync(audit, books.Owner);
        var issue = await server.QueryAsync(db => db.TallySyncIssues.SingleAsync(i => i.CompanyId == books.Company.Id));

        // Dismisses the issue with a reason.
        await server.SendAsync(new UpdateTallySyncIssuesCommand(books.Company.Id, [issue.Id], "Dismiss", "Won't fix"), books.Owner);
        await server.SendAsync(audit, books.Owner);

        var issues = await server.QueryAsync(db => db.TallySyncIssues.Where(i => i.CompanyId == books.Company.Id).ToListAsync());
        // There is still exactly one issue, with the same id and still Dismissed, so the rerun
        // neither adds a duplicate nor reopens it.
        Assert.Equal([(issue.Id, "Dismissed")], issues.Select(i => (i.Id, i.Status)));
    }

    [Fact]
    public async Task Saving_a_tally_company_already_mapped_to_another_company_is_refused()
    {
        var owner = await server.OwnerAsync();
        var first = await server.CreateCompanyAsync();
        var second = await server.CreateCompanyAsync();
        // The external company name gets a random suffix so no other test on the shared server has
        // already mapped it.
        var dto = new Features.TallyImport.Dtos.UpdateTallySyncConfigurationDto(false,
            Domain.Entities.Accounting.TallySyncMethod.DirectHttp, "http://localhost:9009", "Tally Co " + Guid.NewGuid().ToString("N")[..8], 15, "", true, true);
        await server.SendAsync(new UpdateTallySyncConfigCommand(first.Id, dto), owner);

        // The same name in upper case for a second company conflicts, so the mapping check ignores
        // case.
        await Assert.ThrowsAsync<ConflictException>(() => server.SendAsync(
            new UpdateTallySyncConfigCommand(second.Id, dto with { TallyCompanyName = dto.TallyCompanyName.ToUpper() }), owner));
    }

    [Fact]
    public async Task A_user_whose_only_branch_is_suspended_gets_no_branch_export()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        await server.SendAsync(new Features.Branches.Commands.CreateBranchCommand(company.Id, "HO", "Head Office", IsHeadquarters: true), owner);
        var nashik = await server.SendAsync(new Features.Branches.Commands.CreateBranchCommand(company.Id, "NSK", "Nashik"), owner);
        // A role that holds only the data import permission.
        var role = await server.SendAsync(new Features.Roles.Commands.CreateRoleCommand("Tally Clerk " + tag, "", ["DataImport.Manage"]), owner);
        var email = $"tally.{tag}@example.com";
        var clerk = await server.SendAsync(new Features.Users.Commands.CreateUserCommand("Tally Clerk", email, "Clerk@12345", [role.Id], [company.Id]), owner);
        // The clerk's only branch is the second one, which is then suspended, so the clerk is left
        // with no active branch.
        await server.SendAsync(new Features.BranchSync.Policy.SetUserBranchAccessCommand(company.Id, clerk.Id, [nashik.Id]), owner);
        await server.SendAsync(new Features.Branches.Commands.SetBranchStatusCommand(company.Id, nashik.Id, BranchActivationStatus.Suspended), owner);

        var signedIn = await server.SignInAsync(email, "Clerk@12345");

        // This query fails with FluentValidation's ValidationException, not with the
        // ValidationAppException the commands above throw.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => server.SendAsync(
            new Features.TallyImport.Queries.DownloadBranchTallyExportQuery(company.Id, "Vouchers"), signedIn));
    }

    private sealed class TempXml : IDisposable
    {
        public TempXml(string xml)
        {
            // A new GUID in the name gives each instance its own file in the temp folder.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"tally-{Guid.NewGuid():N}.xml");
            File.WriteAllText(Path, xml);
        }

        public string Path { get; }

        /// <summary>
        /// Deletes the file when the using scope ends.
        /// </summary>
        public void Dispose() => File.Delete(Path);
    }
}
