/*
 * Runs a local payment gateway process for the tests and checks how the server's party payment
 * commands use it. PaymentGatewayStub finds a free loopback port, starts the gateway DLL on it and
 * waits until it accepts connections; xUnit builds one instance for the whole test class as a
 * class fixture. Each test first points the server's gateway base URL at that port and sets the
 * company's key id and secret through RazorpayPartyAsync. It then starts a payment, in some tests
 * verifies it with a signature that Signature computes from the same secret, and reads the stored
 * gateway order and order payment back from the database. LogRecorder captures warnings so a test
 * can check what the server logged when a receipt could not be posted.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Application.Features.Payments.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Tests;

/// <summary>The Razorpay stand-in (stubs/PaymentGateway) on a free loopback port.</summary>
public sealed class PaymentGatewayStub : IAsyncLifetime
{
    /// <summary>
    /// The child dotnet process that hosts the gateway; it is null until InitializeAsync has
    /// started it.
    /// </summary>
    private Process? _process;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 asks the OS for any free port; the listener is started only to learn which port
        // was assigned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener frees the port so the gateway process can bind it.
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        // Starts the gateway DLL that sits beside the test assembly and passes --urls so it
        // listens on the chosen address.
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "PaymentGateway.dll"), "--urls", Url },
            RedirectStandardOutput = true,
        })!;
        // Stdout is redirected, so it is drained asynchronously to keep the child from blocking
        // once the pipe buffer fills.
        _process.BeginOutputReadLine();
        // Waits for the gateway to accept TCP connections, with up to 100 tries 100 ms apart
        // (about ten seconds), and returns on the first connect that succeeds.
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); return; }
            catch (SocketException) { await Task.Delay(100); }
        }
    }

    public Task DisposeAsync()
    {
        // Stops the gateway when the test class ends; Kill comes first because Process.Dispose
        // only releases the handle.
        _process?.Kill();
        _process?.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// The server fixture is shared by the whole collection, while the gateway process belongs to this
/// class alone.
/// </summary>
[Collection(ErpServer.Collection)]
public class PaymentGatewayTests(ErpServer server, PaymentGatewayStub gateway) : IClassFixture<PaymentGatewayStub>
{
    [Fact]
    public async Task Dealer_starts_an_online_payment_for_its_order_and_it_stays_unpaid()
    {
        var (books, party) = await RazorpayPartyAsync();
        // The company's first sales-order voucher type, used below to turn the sale command into
        // an order.
        var orderType = await server.QueryAsync(db => db.VoucherTypes
            .Where(t => t.CompanyId == books.Company.Id && t.Category == VoucherCategory.SalesOrder).Select(t => t.Id).FirstAsync());
        // Ten units at 100 make 1,000 plus 18% tax, which is 1,180 and is the balance due asserted
        // below; a fresh idempotency key keeps this order from being taken as a repeat.
        var order = await server.SendAsync(books.SaleCommand(10, 100m, "Kiran Agencies") with { VoucherTypeId = orderType, IdempotencyKey = Guid.NewGuid() }, books.Owner);

        // Starts a payment of 500 against the order as the signed-in party, without verifying it.
        var started = await server.SendAsync(new CreatePartyOrderGatewayPaymentCommand(order.Id, 500m), party);
        var summary = await server.SendAsync(new GetPartyOrderPaymentQuery(order.Id), party);

        Assert.StartsWith("order_", started.GatewayOrderId);
        // The gateway amount is in paise: 500 × 100 = 50,000.
        Assert.Equal(("rzp_test_kiran", 50000L, 500m, "INR"), (started.KeyId, started.AmountPaise, started.Amount, started.Currency));
        // Starting a payment pays nothing, so paid stays 0 and the whole 1,180 is still due and
        // payable.
        Assert.Equal((0m, 1180m, true), (summary.PaidAmount, summary.BalanceDue, summary.CanPay));
        Assert.Empty(summary.Payments);
        var stored = await server.QueryAsync(db => db.PaymentGatewayOrders.SingleAsync(o => o.Id == started.PaymentGatewayOrderId));
        var pending = await server.QueryAsync(db => db.OrderPayments.SingleAsync(p => p.SalesOrderVoucherId == order.Id));
        Assert.Equal((PaymentGatewayOrderStatus.Created, started.GatewayOrderId), (stored.Status, stored.GatewayOrderId));
        // The order payment is only Initiated; it carries the gateway order id but no receipt
        // voucher.
        Assert.Equal((OrderPaymentStatus.Initiated, started.GatewayOrderId, (Guid?)null), (pending.Status, pending.GatewayOrderId, pending.ReceiptVoucherId));
        // No receipt voucher is posted for the company before a payment is verified.
        Assert.False(await server.QueryAsync(db => db.Vouchers.AnyAsync(v => v.CompanyId == books.Company.Id && v.VoucherType.Category == VoucherCategory.Receipt)));
    }

    [Fact]
    public async Task Paid_order_whose_receipt_could_not_be_posted_is_logged()
    {
        var log = new LogRecorder();
        // Hooks the recorder into the server's logger factory so warnings raised inside the
        // command handlers can be inspected.
        server.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        var (books, party) = await RazorpayPartyAsync();
        await server.QueryAsync(db =>
        {
            // Deletes the company's receipt voucher types, so posting the receipt for the verified
            // payment cannot find one.
            db.VoucherTypes.RemoveRange(db.VoucherTypes.Where(t => t.CompanyId == books.Company.Id && t.Category == VoucherCategory.Receipt));
            return db.SaveChangesAsync();
        });
        // This payment is for the party account and is not tied to a sales order.
        var started = await server.SendAsync(new CreatePartyPaymentOrderCommand(500m), party);
        // A unique payment id ("pay_" plus 14 hex digits of a new GUID) lets this payment's log
        // entry be picked out from others on the shared server.
        var paymentId = "pay_" + Guid.NewGuid().ToString("N")[..14];

        // The signature is keyed with the same secret the company was configured with, so
        // verification accepts it.
        var verified = await server.SendAsync(new VerifyPartyPaymentCommand(started.GatewayOrderId!, paymentId, Signature(started.GatewayOrderId!, paymentId)), party);

        // Verification still succeeds, and only the receipt voucher is missing.
        Assert.Equal((true, (Guid?)null), (verified.Verified, verified.ReceiptVoucherId));
        var stored = await server.QueryAsync(db => db.PaymentGatewayOrders.SingleAsync(o => o.Id == started.PaymentGatewayOrderId));
        Assert.Equal(PaymentGatewayOrderStatus.Paid, stored.Status);
        // Exactly one warning names the payment id, and it carries the NotFoundException from the
        // failed receipt posting.
        var warning = Assert.Single(log.Entries, e => e.Message.Contains(paymentId));
        Assert.Equal((LogLevel.Warning, typeof(NotFoundException)), (warning.Level, warning.Exception?.GetType()));
    }

    /// <summary>
    /// The receipt is dated today, and the server here runs on a trial licence that refuses vouchers
    /// dated other than the 1st or 2nd, so on most days the receipt's save is refused.
    /// </summary>
    [Fact]
    public async Task Verified_payment_is_marked_paid_even_when_its_receipt_voucher_is_refused_at_save()
    {
        var (books, party) = await RazorpayPartyAsync();
        var orderType = await server.QueryAsync(db => db.VoucherTypes
            .Where(t => t.CompanyId == books.Company.Id && t.Category == VoucherCategory.SalesOrder).Select(t => t.Id).FirstAsync());
        var order = await server.SendAsync(books.SaleCommand(10, 100m, "Kiran Agencies") with { VoucherTypeId = orderType, IdempotencyKey = Guid.NewGuid() }, books.Owner);
        // Starts a gateway payment of 500 against the new sales order.
        var started = await server.SendAsync(new CreatePartyOrderGatewayPaymentCommand(order.Id, 500m), party);
        var paymentId = "pay_" + Guid.NewGuid().ToString("N")[..14];

        var verified = await server.SendAsync(new VerifyPartyPaymentCommand(started.GatewayOrderId!, paymentId, Signature(started.GatewayOrderId!, paymentId)), party);

        var stored = await server.QueryAsync(db => db.PaymentGatewayOrders.SingleAsync(o => o.Id == started.PaymentGatewayOrderId));
        var received = await server.QueryAsync(db => db.OrderPayments.SingleAsync(p => p.SalesOrderVoucherId == order.Id));
        // The response, the gateway order and the order payment below must agree on the receipt
        // voucher id, whether the receipt was posted or refused.
        Assert.Equal((true, PaymentGatewayOrderStatus.Paid, paymentId, verified.ReceiptVoucherId),
            (verified.Verified, stored.Status, stored.GatewayPaymentId, stored.ReceiptVoucherId));
        // The order payment moves to Received, with the gateway payment id as its reference.
        Assert.Equal((OrderPaymentStatus.Received, paymentId, verified.ReceiptVoucherId), (received.Status, received.Reference, received.ReceiptVoucherId));
    }

    /// <summary>Books whose company takes Razorpay payments through the gateway stand-in, and Kiran Agencies signed in as a party.</summary>
    private async Task<(SalesBooks Books, ClaimsPrincipal Party)> RazorpayPartyAsync()
    {
        // Set before the books are opened so the company's gateway calls reach this class's
        // process.
        server.Configuration["Razorpay:BaseUrl"] = gateway.Url;
        var books = await SalesBooks.OpenAsync(server);
        // Signs the customer in as a party principal; the second value is not needed here.
        var (party, _) = await PartyLogins.CustomerAsync(server, books, "Kiran Agencies");
        await server.QueryAsync(async db =>
        {
            var company = await db.Companies.SingleAsync(c => c.Id == books.Company.Id);
            // Sets the gateway name, the key id that payment starts return and the secret
            // Signature must use; the other positional settings are null or false.
            company.ConfigureIntegrations(null, null, null, null, null, null, false, "Razorpay", "rzp_test_kiran", "kiran-secret", null, false);
            return await db.SaveChangesAsync();
        });
        return (books, party);
    }

    /// <summary>The checkout's signature of a payment on an order, keyed with the company's Razorpay secret.</summary>
    private static string Signature(string gatewayOrderId, string paymentId)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("kiran-secret"),
            Encoding.UTF8.GetBytes(gatewayOrderId + "|" + paymentId))).ToLowerInvariant();

    /// <summary>
    /// Serves as both provider and logger: every category gets this same instance, so all entries
    /// land in one queue.
    /// </summary>
    private sealed class LogRecorder : ILoggerProvider, ILogger
    {
        /// <summary>
        /// A concurrent queue, because handlers may log from several threads while a test reads the
        /// entries.
        /// </summary>
        public ConcurrentQueue<(LogLevel Level, string Message, Exception? Exception)> Entries { get; } = new();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Only Warning and above are kept, and Log applies the same check before recording.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The formatter renders the message text so tests can search it for a payment id.
            if (IsEnabled(logLevel)) Entries.Enqueue((logLevel, formatter(state, exception), exception));
        }
        public void Dispose() { }
    }
}
