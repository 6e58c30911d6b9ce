// Stand-in for the Razorpay payment gateway; answers unpaid. It serves the one route that
// BranoRel.Infrastructure's RazorpayClient calls, POST /v1/orders (Basic auth with the company's
// key id/secret, body { amount in paise, currency, receipt }), and answers with a new order in
// Razorpay's shape: a fresh "order_…" id, the amount, currency and receipt sent, status "created",
// nothing paid. No payment is ever captured here, and nothing is kept.
// Start: dotnet run --project stubs/PaymentGateway -- --urls http://127.0.0.1:5098
// and point the server at it with the setting Razorpay:BaseUrl=http://127.0.0.1:5098.
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
app.MapPost("/v1/orders", (OrderRequest order) => Results.Json(new
{
    id = "order_" + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 14),
    entity = "order",
    amount = order.Amount,
    amount_paid = 0L,
    amount_due = order.Amount,
    currency = order.Currency,
    receipt = order.Receipt,
    status = "created",
    attempts = 0,
    created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
}));
app.Run();

record OrderRequest(long Amount, string Currency, string? Receipt);
