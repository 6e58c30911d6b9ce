/*
 * Creates Razorpay payment orders with a company's own gateway keys and checks the signature
 * returned after payment. CreateOrderAsync converts the amount to paise, posts it with Basic auth
 * built from the key id and secret, and maps the JSON answer to a RazorpayOrderResult.
 * VerifyPaymentSignature recomputes the HMAC from the same company's secret, so both calls depend
 * only on the Company passed in and keep no state between calls.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// Razorpay Orders API over HTTP with the company's own key id/secret (Basic auth). The API's
/// address comes from <c>Razorpay:BaseUrl</c> (default <c>https://api.razorpay.com</c>).
/// </summary>
public class RazorpayClient : IRazorpayClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<RazorpayClient> _logger;

    public RazorpayClient(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<RazorpayClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// A missing or empty setting falls back to the public API, and the trailing slash is trimmed
    /// so appending "/v1/orders" never doubles it.
    /// </summary>
    private string BaseUrl => (_configuration["Razorpay:BaseUrl"] is { Length: > 0 } url ? url : "https://api.razorpay.com").TrimEnd('/');

    public async Task<RazorpayOrderResult> CreateOrderAsync(Company company, decimal amount, string currency, string receipt, CancellationToken ct)
    {
        var keyId = company.PaymentGatewayKeyId;
        var keySecret = company.PaymentGatewayKeySecret;
        // Both halves of the key go into the Basic auth header, so a company missing either is
        // refused before any HTTP call.
        if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(keySecret))
            throw new ConflictException("Online payment is not set up for this company. Please pay by UPI or contact us.");

        // Razorpay takes the amount in the currency's smallest unit (paise).
        var amountPaise = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);

        using var client = _httpClientFactory.CreateClient("RazorpayClient");
        // The amount is already in paise here: 199.995 gives 19999.5, which rounds away from zero
        // to 20000.
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/v1/orders")
        {
            Content = JsonContent.Create(new { amount = amountPaise, currency, receipt }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(keyId + ":" + keySecret)));

        using var response = await client.SendAsync(request, ct);
        // The body is read before the status check so that a refusal is logged with the gateway's
        // own error text.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Razorpay order creation failed for company {CompanyId}: {Status} {Body}", company.Id, (int)response.StatusCode, body);
            throw new ConflictException($"The payment gateway refused to create the order ({(int)response.StatusCode}).");
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // GetProperty throws when the answer has no "id". The amount and currency fall back to
        // what was sent when the answer omits them, and the key id is passed back with the order.
        return new RazorpayOrderResult(
            root.GetProperty("id").GetString()!,
            keyId,
            root.TryGetProperty("amount", out var a) ? a.GetInt64() : amountPaise,
            root.TryGetProperty("currency", out var c) ? c.GetString() ?? currency : currency);
    }

    /// <summary>Razorpay's checkout signature: hex HMAC-SHA256 of "orderId|paymentId" keyed with the key secret.</summary>
    public bool VerifyPaymentSignature(Company company, string razorpayOrderId, string razorpayPaymentId, string razorpaySignature)
    {
        // A missing secret or signature gives false, so a company without a secret never verifies
        // a payment.
        if (string.IsNullOrWhiteSpace(company.PaymentGatewayKeySecret) || string.IsNullOrWhiteSpace(razorpaySignature))
            return false;
        var expected = HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(company.PaymentGatewayKeySecret),
            Encoding.UTF8.GetBytes(razorpayOrderId + "|" + razorpayPaymentId));
        // Trimming and lower-casing let padded or upper-case hex still match. FixedTimeEquals
        // returns false when the lengths differ.
        var given = Encoding.UTF8.GetBytes(razorpaySignature.Trim().ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Convert.ToHexString(expected).ToLowerInvariant()), given);
    }
}
