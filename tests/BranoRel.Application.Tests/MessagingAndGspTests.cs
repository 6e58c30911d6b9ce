/*
 * Runs messaging and e-invoice tests against three helper web apps that MessagingStandIns launches
 * as child dotnet processes on free loopback ports. The fixture collects every line those
 * processes print into a concurrent queue, and the tests assert on those lines to see what was
 * sent: WhatsApp text, SMS codes, IRN and e-way bill requests. Each test first points the server's
 * configuration at the matching helper URL. It then configures the company directly in the
 * database through ConfigureAsync before sending commands.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BranoRel.Application.Features.Compliance.Queries;
using BranoRel.Application.Features.Notifications.Commands;
using BranoRel.Application.Features.Roles.Commands;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.EditApproval;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

/// <summary>The WhatsApp, SMS and GSP stand-ins (stubs/WhatsApp, stubs/Sms, stubs/Gsp) on free loopback ports, their console kept.</summary>
public sealed class MessagingStandIns : IAsyncLifetime
{
    /// <summary>
    /// The same token goes to the WhatsApp process on its command line and, in the WhatsApp test,
    /// into the company's integration settings.
    /// </summary>
    public const string WhatsAppToken = "EAAG-elratro-tests";
    private readonly List<Process> _processes = [];
    /// <summary>
    /// Written from process output callbacks on other threads while tests read it, hence a
    /// concurrent queue.
    /// </summary>
    public ConcurrentQueue<string> Console { get; } = new();
    public string WhatsApp { get; private set; } = "";
    public string Sms { get; private set; } = "";
    public string Gsp { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Started one after another; each call returns once its port accepts a connection or the
        // probe attempts run out.
        WhatsApp = await StartAsync("WhatsApp", "--token", WhatsAppToken);
        Sms = await StartAsync("Sms");
        Gsp = await StartAsync("Gsp");
    }

    private async Task<string> StartAsync(string name, params string[] args)
    {
        // Binding to port 0 lets the operating system pick a free port; the listener is stopped at
        // once so the child process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://127.0.0.1:{port}";
        // Runs the helper's dll from the test output directory with dotnet and passes the chosen
        // URL via --urls; stdout is redirected so it can be captured.
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, name + ".dll"), "--urls", url }, RedirectStandardOutput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // A null Data marks the end of the stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Console.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        _processes.Add(process);
        // Makes up to 100 connection attempts 100 ms apart, about ten seconds. The URL is returned
        // after the last attempt too, whether or not anything answered.
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); return url; }
            catch (SocketException) { await Task.Delay(100); }
        }
        return url;
    }

    public Task DisposeAsync()
    {
        // Kills each started process so none outlives the test run.
        foreach (var process in _processes) { process.Kill(); process.Dispose(); }
        return Task.CompletedTask;
    }
}

/// <summary>
/// Also an IClassFixture, so the three processes are shared by all tests in this class, while
/// ErpServer comes from the collection.
/// </summary>
[Collection(ErpServer.Collection)]
public class MessagingAndGspTests(ErpServer server, MessagingStandIns standIns) : IClassFixture<MessagingStandIns>
{
    /// <summary>
    /// Used as the company GSTIN by GspBooksAsync and expected in the e-way bill log line.
    /// </summary>
    private const string Gstin = "27AAACE1234F1Z5";

    [Fact]
    public async Task Bill_goes_to_the_customer_by_whatsapp()
    {
        server.Configuration["WhatsApp:GraphBaseUrl"] = standIns.WhatsApp;
        var books = await SalesBooks.OpenAsync(server);
        await ConfigureAsync(books, c => c.ConfigureIntegrations(null, null, null, "Meta", MessagingStandIns.WhatsAppToken, "1055501", true, null, null, null, null, false));
        var sale = await books.SellAsync(2, 100m);

        // The mobile is given with a space and no country code; the expected log line shows it
        // sent as +919876543210. The 236 is 2 x 100 plus 18% GST.
        var sent = await server.SendAsync(new SendWhatsAppMessageCommand(books.Company.Id, "98765 43210", "Bill " + sale.VoucherNumber + " Rs. 236",
            sale.Id, books.Ledgers["Ravi Traders"]), books.Owner);

        Assert.True(sent.Success, sent.ErrorMessage);
        // The helper's log is what shows the message left, including the message id the command
        // returned.
        Assert.Contains($"message {sent.MessageId} from 1055501 to +919876543210, text: Bill {sale.VoucherNumber} Rs. 236", standIns.Console);
        var kept = await server.QueryAsync(db => db.Notifications.SingleAsync(n => n.VoucherId == sale.Id));
        Assert.Equal((books.Ledgers["Ravi Traders"], NotificationChannel.WhatsApp, NotificationStatus.Sent, $"Bill {sale.VoucherNumber} Rs. 236"),
            (kept.PartyLedgerId, kept.Channel, kept.Status, kept.Message));
    }

    [Fact]
    public async Task Clerk_gets_the_managers_sms_code_and_may_then_change_the_invoice()
    {
        server.Configuration["Sms:BaseUrl"] = standIns.Sms;
        var books = await SalesBooks.OpenAsync(server);
        await ConfigureAsync(books, c =>
        {
            c.ConfigureIntegrations("Fast2SMS", "f2s-elratro-key", null, null, null, null, false, null, null, null, null, false);
            // ManagerOtp mode makes an edit to a saved invoice need a code sent to a manager.
            c.ConfigureInvoiceEditApproval(InvoiceEditApprovalMode.ManagerOtp);
        });
        var sale = await books.SellAsync(1, 100m);
        // Roles are not per company, so a random tag keeps the role names and user e-mails unique
        // across tests.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var managers = await server.SendAsync(new CreateRoleCommand("Manager " + tag, "", [Permissions.Vouchers.EditSavedInvoices]), books.Owner);
        var clerks = await server.SendAsync(new CreateRoleCommand("Clerk " + tag, "", [Permissions.Vouchers.View, Permissions.Vouchers.Alter]), books.Owner);
        // Only the manager gets a mobile number, which is where the code must be sent.
        var manager = await server.SendAsync(new CreateUserCommand("Meena Manager", $"meena.{tag}@example.com", "Meena@12345", [managers.Id], [books.Company.Id], "9812345670"), books.Owner);
        await server.SendAsync(new CreateUserCommand("Ravi Clerk", $"ravi.{tag}@example.com", "Ravi@12345", [clerks.Id], [books.Company.Id]), books.Owner);
        var clerk = await server.SignInAsync($"ravi.{tag}@example.com", "Ravi@12345");

        var sent = await server.SendAsync(new SendInvoiceEditOtpCommand(books.Company.Id, sale.Id, manager.Id), clerk);
        // Picks the single SMS log line that is addressed to the manager's mobile and mentions
        // this invoice.
        var sms = Assert.Single(standIns.Console, l => l.StartsWith("fast2sms") && l.Contains($"to 9812345670: ") && l.Contains(sale.VoucherNumber));
        // The text after the first ": " begins with the code, and its first six characters are
        // taken as the OTP.
        var code = sms.Split(": ", 2)[1][..6];
        // Verification is sent as the clerk, who holds only View and Alter, and must come back
        // approved in the manager's name.
        var status = await server.SendAsync(new VerifyInvoiceEditOtpCommand(books.Company.Id, sale.Id, code), clerk);

        Assert.Equal("SMS", sent.Channel);
        Assert.True(status.Approved);
        Assert.Equal("Meena Manager", status.ApprovedBy);
    }

    [Fact]
    public async Task Irn_and_e_way_bill_are_generated_for_a_b2b_invoice_and_the_same_invoice_filed_again_is_refused()
    {
        server.Configuration["Gsp:BaseUrl"] = standIns.Gsp;
        // Two separate companies share the same GSTIN, and the same sale yields the same voucher
        // number in each, so the second IRN request duplicates the first.
        var first = await GspBooksAsync();
        var again = await GspBooksAsync();
        var sale = await first.SellAsync(10, 100m);
        var copy = await again.SellAsync(10, 100m);

        var irn = await server.SendAsync(new GenerateEInvoiceViaGspCommand(first.Company.Id, sale.Id), first.Owner);
        var ewb = await server.SendAsync(new GenerateEWayBillViaGspCommand(first.Company.Id, sale.Id,
            new("27AAAAA1111A1Z5", "Fast Movers", "1", 12m, "MH12AB1234", "R", null, null)), first.Owner);
        // Filing the copy must be refused by the GSP with the message Duplicate IRN.
        var refused = await Assert.ThrowsAsync<GspApiException>(() => server.SendAsync(new GenerateEInvoiceViaGspCommand(again.Company.Id, copy.Id), again.Owner));

        // A window of one day on each side of the sale date brackets the invoices in the
        // registers.
        var (from, to) = (SalesBooks.Date.AddDays(-1), SalesBooks.Date.AddDays(1));
        var filed = Assert.Single((await server.SendAsync(new GetEInvoiceRegisterQuery(first.Company.Id, from, to), first.Owner)).Records);
        var bill = Assert.Single((await server.SendAsync(new GetEWayBillRegisterQuery(first.Company.Id, from, to), first.Owner)).Records);
        var copyFiled = Assert.Single((await server.SendAsync(new GetEInvoiceRegisterQuery(again.Company.Id, from, to), again.Owner)).Records);
        Assert.Equal(sale.VoucherNumber, copy.VoucherNumber);
        Assert.Equal(("Acknowledged", irn.Irn, "Acknowledged", ewb.EwbNumber), (filed.Status, filed.Irn, bill.Status, bill.EwbNumber));
        Assert.NotEmpty(filed.Irn!);
        Assert.NotEmpty(bill.EwbNumber!);
        Assert.Equal("Duplicate IRN", refused.Message);
        // The refused copy stays ready to file with no IRN, and its last failure reason records
        // the GSP message.
        Assert.Equal((null, "ReadyToFile"), (copyFiled.Irn, copyFiled.Status));
        Assert.EndsWith("Duplicate IRN", copyFiled.LastFailureReason);
    }

    [Fact]
    public async Task E_way_bill_for_a_pos_invoice_with_an_irn_is_raised_against_its_irn()
    {
        server.Configuration["Gsp:BaseUrl"] = standIns.Gsp;
        var books = await GspBooksAsync();
        var pos = await server.SendAsync(new CreateVoucherTypeCommand(books.Company.Id, "POS Invoice", VoucherCategory.PosInvoice,
            Prefix: "POS" + Guid.NewGuid().ToString("N")[..6] + "-"), books.Owner);
        // Copies the sale command with a POS voucher type in place of the standard sales type.
        var bill = await server.SendAsync(books.SaleCommand(10, 100m) with { VoucherTypeId = pos.Id }, books.Owner);

        var irn = await server.SendAsync(new GenerateEInvoiceViaGspCommand(books.Company.Id, bill.Id), books.Owner);
        var ewb = await server.SendAsync(new GenerateEWayBillViaGspCommand(books.Company.Id, bill.Id,
            new("27AAAAA1111A1Z5", "Fast Movers", "1", 12m, "MH12AB1234", "R", null, null)), books.Owner);

        // The e-way bill must cite the company GSTIN and the IRN generated just before, plus the
        // 12 km distance given in the request.
        Assert.Single(standIns.Console, l => l.StartsWith($"e-way bill {ewb.EwbNumber} for {Gstin} IRN {irn.Irn}, 12 km"));
    }

    /// <summary>A GST company on GSTIN 27AAACE1234F1Z5 with e-invoicing on and its GSP and e-invoice portal logins.</summary>
    private async Task<SalesBooks> GspBooksAsync()
    {
        var books = await SalesBooks.OpenAsync(server);
        await ConfigureAsync(books, c =>
        {
            // Sets the company GSTIN and leaves the other statutory fields null.
            c.UpdateStatutoryDetails(Gstin, null, null, null);
            c.ConfigureCompliance("Monthly", true, true, "Sandbox", null);
            c.ConfigureGstFiling(BranoRel.Domain.Entities.Accounting.GstFilingEnvironment.Sandbox, "gsp-key", "gsp-secret", "einv-user", "einv-pass", "ewb-user", "ewb-pass", "gstr-user");
        });
        return books;
    }

    /// <summary>
    /// Loads the tracked company, lets the caller change it through its domain methods and saves,
    /// bypassing the command pipeline; the save count is returned only to fit QueryAsync.
    /// </summary>
    private Task ConfigureAsync(SalesBooks books, Action<BranoRel.Domain.Entities.Accounting.Company> configure) => server.QueryAsync(async db =>
    {
        configure(await db.Companies.SingleAsync(c => c.Id == books.Company.Id));
        return await db.SaveChangesAsync();
    });
}
