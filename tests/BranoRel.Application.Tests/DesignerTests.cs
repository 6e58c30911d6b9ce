/*
 * Exercises print-layout rendering through RenderPrintLayoutQuery in three ways: a layout saved
 * from a built-in template and rendered for a real sale, a layout JSON previewed without being
 * saved, and requests the validator refuses. Templates are picked from
 * GetPrintLayoutTemplatesQuery by key, so the tests need "a4-tax-invoice" and "receipt-80" to be
 * among them.
 */
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Tests;

[Collection(ErpServer.Collection)]
public class DesignerTests(ErpServer server)
{
    [Fact]
    public async Task Saved_invoice_layout_renders_the_voucher()
    {
        var books = await SalesBooks.OpenAsync(server);
        var sale = await books.SellAsync(3, 100m);
        // Single throws unless exactly one template has this key.
        var template = (await server.SendAsync(new GetPrintLayoutTemplatesQuery(), books.Owner)).Single(t => t.Key == "a4-tax-invoice");
        // A null id makes a new layout, whose JSON is the template's JSON unchanged.
        var layout = await server.SendAsync(new SavePrintLayoutCommand(books.Company.Id, null, "Our invoice", template.Kind, template.LayoutJson), books.Owner);

        // The layout is named by id, with no JSON or kind sent, so both come from the stored
        // layout; the sale is the only voucher printed.
        var render = await server.SendAsync(new RenderPrintLayoutQuery(books.Company.Id, layout.Id, null, null, [sale.Id], []), books.Owner);

        Assert.Equal("Our invoice", render.LayoutName);
        // A4 paper is 210 mm wide.
        Assert.Equal(210m, render.PaperWidthMm);
        // These checks show that the voucher number and the party, item and tax details of the
        // sale reach the HTML.
        Assert.Contains(sale.VoucherNumber, render.Html);
        Assert.Contains("Ravi Traders", render.Html);
        Assert.Contains("Ceiling Fan", render.Html);
        Assert.Contains("84145110", render.Html);
        Assert.Contains(SalesBooks.CustomerGstin, render.Html);
    }

    [Fact]
    public async Task Layout_sent_for_preview_renders_the_sample_bill()
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        var template = (await server.SendAsync(new GetPrintLayoutTemplatesQuery(), owner)).Single(t => t.Key == "receipt-80");

        // With no layout id and no voucher ids, the JSON sent is rendered, and the render is
        // filled with a sample bill.
        var render = await server.SendAsync(new RenderPrintLayoutQuery(company.Id, null, template.LayoutJson, "document", [], []), owner);

        Assert.Equal("Preview", render.LayoutName);
        Assert.Equal(80m, render.PaperWidthMm);
        Assert.Contains("SA/2627/0042", render.Html);
        Assert.Contains("Basmati Rice Premium 25 Kg", render.Html);
    }

    /// <summary>
    /// Each row breaks one rule and names the error key it expects: the kind "Cheque" is refused, a
    /// document with neither a layout id nor JSON has no layout, and 201 voucher ids are more than
    /// a request may send.
    /// </summary>
    [Theory]
    [InlineData("Cheque", true, 1, "Kind")]
    [InlineData("Document", false, 1, "LayoutJson")]
    [InlineData("Document", true, 201, "VoucherIds")]
    public async Task Render_requests_outside_the_rules_are_refused(string kind, bool sendLayout, int vouchers, string field)
    {
        var owner = await server.OwnerAsync();
        var company = await server.CreateCompanyAsync();
        // Only rows that send a layout take the first template's JSON; the others leave json null.
        var json = sendLayout ? (await server.SendAsync(new GetPrintLayoutTemplatesQuery(), owner)).First().LayoutJson : null;

        var ex = await Assert.ThrowsAsync<ValidationAppException>(() => server.SendAsync(new RenderPrintLayoutQuery(company.Id, null, json, kind,
            Enumerable.Range(0, vouchers).Select(_ => Guid.NewGuid()).ToList(), []), owner));

        Assert.Contains(field, ex.Errors.Keys);
    }
}
