/*
 * Tests the GST e-invoice and e-way bill registers over sales in the books and the one-time
 * backfill of e-invoice records for sales booked before e-invoicing was on. It also covers the
 * portal session status and how saving filing settings treats an omitted API key. EnableAsync
 * switches compliance on directly on the company entity, so tests that expect records call it,
 * through EInvoiceBooksAsync or on their own. The register window From to To spans one day either
 * side of the sale date.
 */
using BranoRel.Application.Features.Compliance.Commands;
using BranoRel.Application.Features.Compliance.Queries;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class ComplianceTests(ErpServer server)
{
    /// <summary>
    /// SellAsync books on SalesBooks.Date, so sales fall inside this window.
    /// </summary>
    private static readonly DateOnly From = SalesBooks.Date.AddDays(-1), To = SalesBooks.Date.AddDays(1);

    [Fact]
    public async Task Sale_to_a_registered_buyer_is_listed_ready_to_file_then_acknowledged_and_cancelled()
    {
        var books = await EInvoiceBooksAsync();
        var sale = await books.SellAsync(10, 100m);
        // The second sale goes to the other party, and Assert.Single below proves it does not
        // appear in the register.
        await books.SellAsync(1, 100m, "Asha Stores");

        var ready = await server.SendAsync(new GetEInvoiceRegisterQuery(books.Company.Id, From, To), books.Owner);
        // The same record moves from ReadyToFile to Acknowledged to Cancelled, and the register is
        // re-read after each step.
        await server.SendAsync(new MarkEInvoiceAcknowledgedCommand(books.Company.Id, sale.Id, "IRN-0001", "112233", SalesBooks.Date, null), books.Owner);
        var acknowledged = await server.SendAsync(new GetEInvoiceRegisterQuery(books.Company.Id, From, To), books.Owner);
        await server.SendAsync(new CancelEInvoiceRecordCommand(books.Company.Id, sale.Id, "Wrong rate"), books.Owner);
        var cancelled = await server.SendAsync(new GetEInvoiceRegisterQuery(books.Company.Id, From, To), books.Owner);

        var record = Assert.Single(ready.Records);
        Assert.Equal((sale.VoucherNumber, "Ravi Traders", 1180m, "ReadyToFile"), (record.VoucherNumber, record.PartyName, record.InvoiceValue, record.Status));
        Assert.Equal(("Acknowledged", "IRN-0001"), (acknowledged.Records[0].Status, acknowledged.Records[0].Irn));
        Assert.Equal("Cancelled", cancelled.Records[0].Status);
        // A window starting after the sale returns no records, so the register filters by voucher
        // date.
        Assert.Empty((await server.SendAsync(new GetEInvoiceRegisterQuery(books.Company.Id, To.AddDays(1), To.AddDays(30)), books.Owner)).Records);
    }

    [Fact]
    public async Task Backfill_provisions_sales_booked_before_e_invoicing_once()
    {
        var books = await SalesBooks.OpenAsync(server);
        await books.SellAsync(1, 100m);
        await books.SellAsync(1, 100m, "Asha Stores");
        // Both sales are booked before e-invoicing is switched on, which is the case the backfill
        // exists for.
        await EnableAsync(books);

        var first = await server.SendAsync(new BackfillEInvoiceRecordsCommand(books.Company.Id), books.Owner);
        var again = await server.SendAsync(new BackfillEInvoiceRecordsCommand(books.Company.Id), books.Owner);

        // The middle count drops from 1 on the first run to 0 on the second, so a record already
        // provisioned is not created again.
        Assert.Equal(new BackfillEInvoiceRecordsResultDto(2, 1, 1), first);
        Assert.Equal(new BackfillEInvoiceRecordsResultDto(1, 0, 1), again);
    }

    [Fact]
    public async Task E_way_bill_made_for_a_sale_is_listed_and_acknowledged_without_the_portal()
    {
        var books = await EInvoiceBooksAsync();
        var sale = await books.SellAsync(10, 100m);

        // The returned totals show 1,000 taxable value and 90 each of CGST and SGST, that is 9% +
        // 9%, for an invoice value of 1,180.
        var json = await server.SendAsync(new GenerateEWayBillJsonCommand(books.Company.Id, sale.Id,
            new("27AAAAA1111A1Z5", "Fast Movers", "1", 12m, "MH12AB1234", "R", null, null)), books.Owner);
        var register = await server.SendAsync(new GetEWayBillRegisterQuery(books.Company.Id, From, To), books.Owner);
        var record = Assert.Single(register.Records);
        // The acknowledgement is addressed by the register record's id, not by the sale's voucher
        // id.
        await server.SendAsync(new MarkEWayBillAcknowledgedCommand(books.Company.Id, record.Id, "181000112233", SalesBooks.Date, To), books.Owner);
        var acknowledged = (await server.SendAsync(new GetEWayBillRegisterQuery(books.Company.Id, From, To), books.Owner)).Records[0];

        Assert.Equal((1000m, 90m, 90m, 1180m), (json.TotalValue, json.CgstValue, json.SgstValue, json.TotInvValue));
        Assert.Equal((sale.VoucherNumber, "ReadyToFile"), (record.VoucherNumber, record.Status));
        Assert.Equal(("Acknowledged", "181000112233"), (acknowledged.Status, acknowledged.EwbNumber));
    }

    [Fact]
    public async Task Gst_portal_session_is_not_connected_without_the_gsp()
    {
        var books = await SalesBooks.OpenAsync(server);

        var status = await server.SendAsync(new GetGstrSessionStatusQuery(books.Company.Id), books.Owner);

        // With no GSP connection set up, the session reports not connected.
        Assert.False(status.IsConnected);
        // Cancelling an e-invoice for an unknown voucher id raises NotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => server.SendAsync(
            new CancelEInvoiceRecordCommand(books.Company.Id, Guid.NewGuid(), "none"), books.Owner));
    }

    [Fact]
    public async Task Saving_gst_filing_settings_without_a_new_gsp_key_keeps_the_stored_one()
    {
        var books = await SalesBooks.OpenAsync(server);
        await server.QueryAsync(async db =>
        {
            var company = await db.Companies.SingleAsync(c => c.Id == books.Company.Id);
            // The first save stores "gsp-key" directly through the entity.
            company.ConfigureGstFiling(BranoRel.Domain.Entities.Accounting.GstFilingEnvironment.Sandbox, "gsp-key", null, "einv-user", null, "ewb-user", null, null);
            return await db.SaveChangesAsync();
        });

        // As the company settings save does: a key left unchanged comes as null to both methods.
        var key = await server.QueryAsync(async db =>
        {
            var company = await db.Companies.SingleAsync(c => c.Id == books.Company.Id);
            // ConfigureCompliance runs before ConfigureGstFiling, and a null key passed to either
            // must leave the stored key unchanged.
            company.ConfigureCompliance("Monthly", true, true, "Sandbox", null);
            company.ConfigureGstFiling(BranoRel.Domain.Entities.Accounting.GstFilingEnvironment.Sandbox, null, null, "einv-user", null, "ewb-user", null, null);
            await db.SaveChangesAsync();
            // The key is read from the tracked entity after SaveChangesAsync, so it shows what the
            // save kept.
            return company.GspApiKey;
        });

        Assert.Equal("gsp-key", key);
    }

    /// <summary>
    /// Opens the sales books and switches e-invoicing on before any sale is booked, so later sales
    /// get register records.
    /// </summary>
    private async Task<SalesBooks> EInvoiceBooksAsync()
    {
        var books = await SalesBooks.OpenAsync(server);
        await EnableAsync(books);
        return books;
    }

    /// <summary>Turns e-invoicing and e-way bills on, as the company's compliance settings do.</summary>
    private Task EnableAsync(SalesBooks books) => server.QueryAsync(async db =>
    {
        var company = await db.Companies.SingleAsync(c => c.Id == books.Company.Id);
        // The two true flags turn on e-invoicing and e-way bills, and the trailing nulls leave the
        // other compliance values unset.
        company.ConfigureCompliance("Monthly", true, true, null, null);
        // The lambda returns the saved row count so that QueryAsync has a value to return.
        return await db.SaveChangesAsync();
    });
}
