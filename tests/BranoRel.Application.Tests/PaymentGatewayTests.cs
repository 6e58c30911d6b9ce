using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BranoRel.Application.Features.OrderPayments;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Tests;

/// <summary>The Razorpay stand-in (stubs/PaymentGateway) on a free loopback port.</summary>
public sealed class PaymentGatewayStub : IAsyncLifetime
{
    private Process? _process;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped so the stub can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        // Runs the stub assembly copied beside the tests, listening only on that loopback URL.
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "PaymentGateway.dll"), "--urls", Url },
            RedirectStandardOutput = true,
        })!;
        // Standard output is redirected, so it must be drained, or a full pipe would block the
        // child process.
        _process.BeginOutputReadLine();
        // Polls up to 100 × 100 ms, about 10 s, until the port accepts a connection. After that it
        // returns anyway.
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); return; }
            catch (SocketException) { await Task.Delay(100); }
        }
    }

    public Task DisposeAsync()
    {
        // Ends the stub process once the class's tests are done.
        _process?.Kill();
        _process?.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// As a class fixture, one stub process serves every test in this class.
/// </summary>
[Collection(ErpServer.Collection)]
public class PaymentGatewayTests(ErpServer server, PaymentGatewayStub gateway) : IClassFixture<PaymentGatewayStub>
{
    [Fact]
    public async Task Dealer_starts_an_online_payment_for_its_order_and_it_stays_unpaid()
    {
        // Routes gateway calls to the stub. This must be set before the order payment is started.
        server.Configuration["Razorpay:BaseUrl"] = gateway.Url;
        var books = await SalesBooks.OpenAsync(server);
        var (party, _) = await PartyLogins.CustomerAsync(server, books, "Kiran Agencies");
        await server.QueryAsync(async db =>
        {
            var company = await db.Companies.SingleAsync(c => c.Id == books.Company.Id);
            // Sets the provider, key id and secret. The key id is echoed back in `started.KeyId`.
            company.ConfigureIntegrations(null, null, null, null, null, null, false, "Razorpay", "rzp_test_kiran", "kiran-secret", null, false);
            return await db.SaveChangesAsync();
        });
        var orderType = await server.QueryAsync(db => db.VoucherTypes
            .Where(t => t.CompanyId == books.Company.Id && t.Category == VoucherCategory.SalesOrder).Select(t => t.Id).FirstAsync());
        var order = await server.SendAsync(books.SaleCommand(10, 100m, "Kiran Agencies") with { VoucherTypeId = orderType, IdempotencyKey = Guid.NewGuid() }, books.Owner);

        var started = await server.SendAsync(new CreatePartyOrderGatewayPaymentCommand(order.Id, 500m), party);
        var summary = await server.SendAsync(new GetPartyOrderPaymentQuery(order.Id), party);

        Assert.StartsWith("order_", started.GatewayOrderId);
        // 500 rupees is 50000 paise.
        Assert.Equal(("rzp_test_kiran", 50000L, 500m, "INR"), (started.KeyId, started.AmountPaise, started.Amount, started.Currency));
        // Starting an online payment records nothing as paid, so the full 1180 is still due.
        Assert.Equal((0m, 1180m, true), (summary.PaidAmount, summary.BalanceDue, summary.CanPay));
        Assert.Empty(summary.Payments);
        var stored = await server.QueryAsync(db => db.PaymentGatewayOrders.SingleAsync(o => o.Id == started.PaymentGatewayOrderId));
        var pending = await server.QueryAsync(db => db.OrderPayments.SingleAsync(p => p.SalesOrderVoucherId == order.Id));
        Assert.Equal((PaymentGatewayOrderStatus.Created, started.GatewayOrderId), (stored.Status, stored.GatewayOrderId));
        // The payment row is only Initiated, with no receipt, and no Receipt voucher exists at
        // this point.
        Assert.Equal((OrderPaymentStatus.Initiated, started.GatewayOrderId, (Guid?)null), (pending.Status, pending.GatewayOrderId, pending.ReceiptVoucherId));
        Assert.False(await server.QueryAsync(db => db.Vouchers.AnyAsync(v => v.CompanyId == books.Company.Id && v.VoucherType.Category == VoucherCategory.Receipt)));
    }
}
