/*
 * Sales vouchers are posted with GST lines and numbered in turn. Identical commands are saved
 * once, and unbalanced or wrongly targeted vouchers are refused. Voucher creation is also checked
 * against billing-staff role rights. SalesBooks builds a company with two customers, GST ledgers
 * and one taxed item, and produces sale commands whose lines already balance. The role tests log a
 * new user in and send commands as that user's principal instead of the owner.
 */
using System.Security.Claims;
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Roles.Rights;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class VouchersTests(ErpServer server)
{
    [Fact]
    public async Task Sales_voucher_with_gst_lines_is_posted_and_numbered_in_turn()
    {
        var books = await SalesBooks.OpenAsync(server);

        // Ten at 100 gives 1000 taxable and 90 each of CGST and SGST, so 1180 is debited and
        // credited across the party, sales, CGST and SGST lines.
        var first = await books.SellAsync(10, 100m);
        var second = await books.SellAsync(1, 100m);

        Assert.Equal(VoucherStatus.Posted, first.Status);
        Assert.Equal(VoucherCategory.Sales, first.VoucherCategory);
        Assert.Equal(1180m, first.DebitTotal);
        Assert.Equal(first.DebitTotal, first.CreditTotal);
        Assert.Equal(4, first.Lines.Count);
        Assert.Single(first.ItemLines);
        Assert.Equal("INV/0001", first.VoucherNumber);
        // The second sale takes the next number in the series, INV/0002.
        Assert.Equal("INV/0002", second.VoucherNumber);
    }

    [Fact]
    public async Task Same_voucher_sent_twice_is_saved_once()
    {
        var books = await SalesBooks.OpenAsync(server);
        // The command is built once, so both sends carry the same Guid and line data.
        var command = books.SaleCommand(2, 100m);

        var first = await server.SendAsync(command, books.Owner);
        var again = await server.SendAsync(command, books.Owner);

        Assert.Equal(first.Id, again.Id);
        Assert.Equal(first.VoucherNumber, again.VoucherNumber);
        // Only one voucher exists for the company, which shows the second send saved nothing new.
        Assert.Equal(1, await server.QueryAsync(db => db.Vouchers.CountAsync(v => v.CompanyId == books.Company.Id)));
    }

    [Fact]
    public async Task Unbalanced_voucher_is_refused()
    {
        var books = await SalesBooks.OpenAsync(server);

        // The debit of 1180 against a credit of 1000 fails the balance rule.
        var ex = await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => server.SendAsync(new CreateVoucherCommand(
            books.Company.Id, books.SalesTypeId, SalesBooks.Date, null, null, null, Guid.NewGuid(),
            [
                new(books.Ledgers["Ravi Traders"], BalanceType.Debit, 1180m, null),
                new(books.Ledgers["Sales Account"], BalanceType.Credit, 1000m, null),
            ]), books.Owner));

        Assert.Contains(ex.Errors, e => e.ErrorMessage == "Total debit must equal total credit.");
    }

    [Fact]
    public async Task Contra_voucher_on_a_ledger_other_than_cash_or_bank_is_refused()
    {
        var books = await SalesBooks.OpenAsync(server);
        // SingleAsync expects the company to have exactly one Contra voucher type.
        var contra = await server.QueryAsync(db => db.VoucherTypes
            .Where(t => t.CompanyId == books.Company.Id && t.Category == VoucherCategory.Contra).Select(t => t.Id).SingleAsync());

        // Contra lines must be cash or bank ledgers, so crediting Sales Account is refused with an
        // error keyed "Lines".
        var ex = await Assert.ThrowsAsync<BranoRel.Shared.Exceptions.ValidationAppException>(() => server.SendAsync(new CreateVoucherCommand(
            books.Company.Id, contra, SalesBooks.Date, null, null, null, Guid.NewGuid(),
            [
                new(books.Ledgers["Cash"], BalanceType.Debit, 500m, null),
                new(books.Ledgers["Sales Account"], BalanceType.Credit, 500m, null),
            ]), books.Owner));

        Assert.Contains("Lines", ex.Errors.Keys);
    }

    [Fact]
    public async Task A_role_made_from_the_ready_made_billing_staff_saves_a_receipt_and_is_refused_a_payment()
    {
        var books = await SalesBooks.OpenAsync(server);
        // The "ready:" prefix asks for the rights template of the built-in role with that name.
        var template = await server.SendAsync(new GetRoleRightsTemplateQuery("ready:" + SystemRoles.BillingStaff), books.Owner);
        // Keeps the rows with at least one right switched on. Each is mapped from its key to the
        // list of cell keys that are on, which is the shape SaveRoleRightsCommand takes.
        var grants = template.Tabs.SelectMany(t => t.Rows).Where(r => r.Cells.Values.Any(on => on))
            .ToDictionary(r => r.Key, r => r.Cells.Where(c => c.Value).Select(c => c.Key).ToList());
        // Six hex characters of a fresh Guid keep the role name unique on the shared server.
        var role = await server.SendAsync(new SaveRoleRightsCommand(null, "Counter " + Guid.NewGuid().ToString("N")[..6], null, null, null, grants), books.Owner);
        var email = $"biller.{Guid.NewGuid():N}@example.com";
        await server.SendAsync(new CreateUserCommand("Kaveri Biller", email, "Biller@12345", [role.RoleId!.Value], [books.Company.Id]), books.Owner);
        var login = await server.SendAsync(new LoginCommand(email, "Biller@12345", "tests"));
        // The filter keeps only the six categories of interest, in the order returned. Payment and
        // Journal must be absent, and the other four present in that order.
        Assert.Equal(["Receipt", "Sales", "CreditNote", "PosInvoice"], login.AllowedVoucherCategories!.Where(c => c is "Sales" or "CreditNote" or "Receipt" or "PosInvoice" or "Payment" or "Journal"));
        // The principal built from the access token makes the following commands run with the
        // biller's rights rather than the owner's.
        var biller = await server.PrincipalAsync(login.AccessToken);

        // Posts a balanced 500 voucher of the first type in the category as the biller, between
        // two ledgers named from the SalesBooks map.
        async Task<VoucherDto> Post(VoucherCategory category, string debit, string credit)
        {
            var type = await server.QueryAsync(db => db.VoucherTypes
                .Where(t => t.CompanyId == books.Company.Id && t.Category == category).Select(t => t.Id).FirstAsync());
            return await server.SendAsync(new CreateVoucherCommand(books.Company.Id, type, SalesBooks.Date, null, null, null, Guid.NewGuid(),
                [new(books.Ledgers[debit], BalanceType.Debit, 500m, null), new(books.Ledgers[credit], BalanceType.Credit, 500m, null)]), biller);
        }

        Assert.Equal(VoucherCategory.Receipt, (await Post(VoucherCategory.Receipt, "Cash", "Ravi Traders")).VoucherCategory);
        // A Payment is refused with ForbiddenException, while the Receipt above was saved.
        var refused = await Assert.ThrowsAsync<ForbiddenException>(() => Post(VoucherCategory.Payment, "Ravi Traders", "Cash"));
        Assert.StartsWith("Your role does not allow you to create Payment vouchers", refused.Message);
    }

    [Fact]
    public async Task A_user_in_the_seeded_billing_staff_role_saves_a_receipt_and_is_refused_a_payment()
    {
        var books = await SalesBooks.OpenAsync(server);
        // Unlike the previous test, this uses the seeded role directly instead of one copied from
        // its template.
        var role = await server.QueryAsync(db => db.Roles.SingleAsync(r => r.Name == SystemRoles.BillingStaff));
        var email = $"biller.{Guid.NewGuid():N}@example.com";
        await server.SendAsync(new CreateUserCommand("Meena Biller", email, "Biller@12345", [role.Id], [books.Company.Id]), books.Owner);
        var login = await server.SendAsync(new LoginCommand(email, "Biller@12345", "tests"));
        Assert.Equal(["Receipt", "Sales", "CreditNote", "PosInvoice"], login.AllowedVoucherCategories!.Where(c => c is "Sales" or "CreditNote" or "Receipt" or "PosInvoice" or "Payment" or "Journal"));
        var biller = await server.PrincipalAsync(login.AccessToken);
        // The role takes no back-dated voucher and the trial only the 1st or 2nd: the receipt is dated the 1st of next month.
        var date = DateOnly.FromDateTime(DateTime.Today.AddDays(1 - DateTime.Today.Day).AddMonths(1));

        // Same as the previous test's helper, except every voucher is dated on the date worked out
        // above.
        async Task<VoucherDto> Post(VoucherCategory category, string debit, string credit)
        {
            var type = await server.QueryAsync(db => db.VoucherTypes
                .Where(t => t.CompanyId == books.Company.Id && t.Category == category).Select(t => t.Id).FirstAsync());
            return await server.SendAsync(new CreateVoucherCommand(books.Company.Id, type, date, null, null, null, Guid.NewGuid(),
                [new(books.Ledgers[debit], BalanceType.Debit, 500m, null), new(books.Ledgers[credit], BalanceType.Credit, 500m, null)]), biller);
        }

        Assert.Equal(VoucherCategory.Receipt, (await Post(VoucherCategory.Receipt, "Cash", "Ravi Traders")).VoucherCategory);
        var refused = await Assert.ThrowsAsync<ForbiddenException>(() => Post(VoucherCategory.Payment, "Ravi Traders", "Cash"));
        Assert.StartsWith("Your role does not allow you to create Payment vouchers", refused.Message);
    }
}

/// <summary>A GST company with a registered and an unregistered customer in its own state, CGST/SGST ledgers and an 18% item, selling through CreateVoucherCommand.</summary>
internal sealed class SalesBooks
{
    /// <summary>
    /// Every sale, purchase and collection in these tests uses this date.
    /// </summary>
    public static readonly DateOnly Date = new(2025, 6, 1);
    public const string CustomerGstin = "27AAAAA0000A1Z5";

    private readonly ErpServer _server;

    /// <summary>
    /// Only OpenAsync calls this constructor, and it fills SalesTypeId, ItemId and Ledgers after
    /// the setup commands have run.
    /// </summary>
    private SalesBooks(ErpServer server, ClaimsPrincipal owner, CompanyDto company) =>
        (_server, Owner, Company) = (server, owner, company);

    public ClaimsPrincipal Owner { get; }
    public CompanyDto Company { get; }
    public Guid SalesTypeId { get; private set; }
    public Guid ItemId { get; private set; }
    /// <summary>
    /// Maps every ledger of the company by name. This includes ledgers that tests look up by name
    /// without creating, such as Cash, Sales Account, CGST and SGST.
    /// </summary>
    public Dictionary<string, Guid> Ledgers { get; private set; } = [];

    public static async Task<SalesBooks> OpenAsync(ErpServer server)
    {
        var owner = await server.OwnerAsync();
        var books = new SalesBooks(server, owner, await server.CreateCompanyAsync());
        var companyId = books.Company.Id;

        // The GST ledgers are ensured before the ledger map is read, so CGST and SGST are in it.
        await server.SendAsync(new EnsureGstLedgersCommand(companyId), owner);
        var debtors = await server.QueryAsync(db => db.AccountGroups.SingleAsync(g => g.CompanyId == companyId && g.Name == "Sundry Debtors"));
        await server.SendAsync(new CreateLedgerCommand(companyId, "Ravi Traders", debtors.Id, 0m, BalanceType.Debit, false, false,
            null, null, CustomerGstin, GstRegistrationType.Regular, "Maharashtra", "1 MG Road, Pune", null, null, PinCode: "411001"), owner);
        await server.SendAsync(new CreateLedgerCommand(companyId, "Asha Stores", debtors.Id, 0m, BalanceType.Debit, false, false,
            null, null, null, GstRegistrationType.Unregistered, "Maharashtra", "2 FC Road, Pune", null, null, PinCode: "411004"), owner);
        var unit = await server.SendAsync(new CreateUnitCommand(companyId, "Crt", "Cartons", 0), owner);
        books.ItemId = (await server.SendAsync(new CreateStockItemCommand(companyId, "Ceiling Fan", unit.Id, 100m, 80m, 0m, 0m, "84145110", 18m), owner)).Id;

        // Read after both customers are created so they are included. ToDictionaryAsync throws if
        // two of the company's ledgers share a name.
        books.Ledgers = await server.QueryAsync(db => db.Ledgers.Where(l => l.CompanyId == companyId).ToDictionaryAsync(l => l.Name, l => l.Id));
        books.SalesTypeId = await server.QueryAsync(db => db.VoucherTypes
            .Where(t => t.CompanyId == companyId && t.Category == VoucherCategory.Sales && t.Name == "Sales").Select(t => t.Id).SingleAsync());
        return books;
    }

    /// <summary>Sells quantity x rate of the item to the customer, with CGST and SGST at 9% each.</summary>
    public Task<VoucherDto> SellAsync(decimal quantity, decimal rate, string party = "Ravi Traders") =>
        _server.SendAsync(SaleCommand(quantity, rate, party), Owner);

    /// <summary>
    /// Builds a balanced sale: the party is debited taxable plus twice the half tax. For 2 at 100
    /// that is 200 + 18 + 18 = 236, against credits of 200, 18 and 18. A fresh Guid per call makes
    /// each command a new voucher, while resending one command object is saved once.
    /// </summary>
    public CreateVoucherCommand SaleCommand(decimal quantity, decimal rate, string party = "Ravi Traders")
    {
        var taxable = quantity * rate;
        // Math.Round rounds midpoints to even by default. A taxable 0.5 gives 0.045, which becomes
        // 0.04 on each tax line.
        var halfTax = Math.Round(taxable * 0.09m, 2);
        return new CreateVoucherCommand(Company.Id, SalesTypeId, Date, "Fans", null, null, Guid.NewGuid(),
            [
                new(Ledgers[party], BalanceType.Debit, taxable + 2 * halfTax, null),
                new(Ledgers["Sales Account"], BalanceType.Credit, taxable, null),
                new(Ledgers["CGST"], BalanceType.Credit, halfTax, null),
                new(Ledgers["SGST"], BalanceType.Credit, halfTax, null),
            ],
            [new(ItemId, quantity, rate, taxable, "Fans", IsInward: false)],
            PartyLedgerId: Ledgers[party]);
    }
}
