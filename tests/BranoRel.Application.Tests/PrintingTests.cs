/*
 * Tests invoice print profiles. Default flags are set per voucher kind (Sales, Purchase, POS) and
 * per document name, and a new default takes over only what it claims. Unknown document names are
 * refused. Profiles exported from one company import into another once and are skipped by name
 * after that. Config is the small JSON body that every profile here uses.
 */
using System.Text.Json;
using BranoRel.Application.Features.Printing.Commands;
using BranoRel.Application.Features.Printing.Portable;
using BranoRel.Application.Features.Printing.Queries;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class PrintingTests(ErpServer server)
{
    private const string Config = """{"paper":"A4","showHsn":true}""";

    [Fact]
    public async Task Setting_an_invoice_profile_as_sales_default_takes_the_flag_and_documents_off_the_other()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var first = await server.SendAsync(new CreateInvoicePrintTemplateCommand(company.Id, "Full page", Config), owner);
        var second = await server.SendAsync(new CreateInvoicePrintTemplateCommand(company.Id, "Half page", Config), owner);
        // The first profile becomes the default for Sales, Purchase, Quotation and Sales Order.
        await server.SendAsync(new SetDefaultInvoicePrintTemplateCommand(company.Id, first.Id, Sales: true, Purchase: true, Pos: false,
            Documents: ["Quotation", "Sales Order"]), owner);

        // The second profile claims Sales and "quotation" only. Those are taken off the first
        // profile, while its Purchase and Sales Order defaults stay.
        await server.SendAsync(new SetDefaultInvoicePrintTemplateCommand(company.Id, second.Id, Sales: true, Purchase: false, Pos: false,
            Documents: ["quotation"]), owner);

        var profiles = (await server.SendAsync(new GetInvoicePrintTemplatesQuery(company.Id), owner)).ToDictionary(p => p.Name);
        Assert.False(profiles["Full page"].IsDefaultForSales);
        Assert.True(profiles["Full page"].IsDefaultForPurchase);
        Assert.Equal(["Sales Order"], profiles["Full page"].DefaultForDocuments!);
        Assert.True(profiles["Half page"].IsDefaultForSales);
        // The lower-case "quotation" is stored as "Quotation".
        Assert.Equal(["Quotation"], profiles["Half page"].DefaultForDocuments!);
    }

    [Fact]
    public async Task A_document_that_cannot_have_its_own_profile_is_refused()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var profile = await server.SendAsync(new CreateInvoicePrintTemplateCommand(company.Id, "Full page", Config), owner);

        // "Payslip" is not a document that can carry its own profile, and the error is keyed to
        // "Documents".
        var ex = await Assert.ThrowsAsync<ValidationAppException>(() => server.SendAsync(new SetDefaultInvoicePrintTemplateCommand(
            company.Id, profile.Id, Sales: true, Purchase: false, Pos: false, Documents: ["Payslip"]), owner));

        Assert.Contains("Documents", ex.Errors.Keys);
    }

    [Fact]
    public async Task Exported_print_profiles_are_imported_into_another_company_once()
    {
        var owner = await server.OwnerAsync();
        var from = await server.CreateCompanyAsync();
        var to = await server.CreateCompanyAsync();
        await server.SendAsync(new CreateInvoicePrintTemplateCommand(from.Id, "Full page", Config), owner);

        // The same "documents" scope string is passed to both the export and the import.
        var file = await server.SendAsync(new ExportPrintProfilesQuery(from.Id, "documents"), owner);
        // Serialises with PrintProfileFiles.Json, giving the text that an exported file would
        // hold.
        var text = JsonSerializer.Serialize(file, PrintProfileFiles.Json);
        var imported = await server.SendAsync(new ImportPrintProfilesCommand(to.Id, "documents", text), owner);
        var again = await server.SendAsync(new ImportPrintProfilesCommand(to.Id, "documents", text), owner);

        Assert.Equal(["Full page"], imported.Names);
        Assert.Equal(0, again.Imported);
        // The second import skips the profile by name and gives the reason "already exists".
        Assert.Contains("Full page - already exists", again.Skipped);
        var copy = (await server.SendAsync(new GetInvoicePrintTemplatesQuery(to.Id), owner)).Single(p => p.Name == "Full page");
        // The copy keeps the source profile's config body.
        Assert.Contains("showHsn", copy.ConfigJson);
    }
}
