/*
 * Handles one company's payment gateway webhook. It loads the company's webhook secret, checks an
 * HMAC-SHA256 signature over the raw body, and reads the JSON payload leniently. It then tries to
 * link the payment to one of the company's vouchers, normalizes the status, skips repeat
 * deliveries, and stores a truncated copy of the body as a PaymentWebhookEvent. A false result
 * means rejected; true means recorded or already seen.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Payments.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Payments.Commands;

public class ReceivePaymentWebhookCommandHandler(IApplicationDbContext db)
    : IRequestHandler<ReceivePaymentWebhookCommand, bool>
{
    public async Task<bool> Handle(ReceivePaymentWebhookCommand request, CancellationToken cancellationToken)
    {
        var company = await db.Companies
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);

        if (company is null || string.IsNullOrEmpty(company.PaymentGatewayWebhookSecret))
        {
            // Don't disclose whether the company or secret exists — just reject.
            return false;
        }

        // The signature is checked on the raw string before any parsing, so a body that fails
        // verification is never deserialized or stored.
        if (!VerifySignature(company.PaymentGatewayWebhookSecret, request.RawBody, request.SignatureHeader))
        {
            return false;
        }

        PaymentWebhookPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<PaymentWebhookPayload>(
                request.RawBody,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            payload = null;
        }

        // Try to match against an existing invoice. Optional — the row is recorded either way.
        Guid? matchedVoucherId = null;
        // An explicit voucher id is used only if it exists under this company; otherwise the
        // reference number picks the first matching voucher, or leaves null.
        if (payload?.VoucherId is { } vid && await db.Vouchers.AnyAsync(v => v.Id == vid && v.CompanyId == request.CompanyId, cancellationToken))
        {
            matchedVoucherId = vid;
        }
        else if (!string.IsNullOrWhiteSpace(payload?.ReferenceNumber))
        {
            matchedVoucherId = await db.Vouchers
                .Where(v => v.CompanyId == request.CompanyId && v.ReferenceNumber == payload.ReferenceNumber)
                .Select(v => (Guid?)v.Id)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // The status is computed before the duplicate check because the duplicate key includes it:
        // "captured" then "paid" both give Approved, so the second is skipped, while a later
        // "failed" is stored.
        var status = NormalizeStatus(payload?.Status);

        // Idempotency: same gateway id + same status = duplicate delivery, ignore.
        if (!string.IsNullOrWhiteSpace(payload?.GatewayPaymentId))
        {
            var gatewayPaymentId = payload.GatewayPaymentId!;
            var exists = await db.PaymentWebhookEvents.AnyAsync(
                e => e.CompanyId == request.CompanyId
                  && e.GatewayPaymentId == gatewayPaymentId
                  && e.Status == status,
                cancellationToken);
            // Duplicates return true just like new records.
            if (exists) return true;
        }

        // A 5000-character body keeps its first 4000 characters.
        var snippet = request.RawBody.Length > 4000 ? request.RawBody[..4000] : request.RawBody;

        db.PaymentWebhookEvents.Add(new PaymentWebhookEvent(
            request.CompanyId,
            matchedVoucherId,
            payload?.ReferenceNumber,
            payload?.GatewayPaymentId,
            status,
            snippet));

        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    private static bool VerifySignature(string webhookSecret, string rawBody, string signatureHeader)
    {
        if (string.IsNullOrWhiteSpace(signatureHeader)) return false;

        var keyBytes = Encoding.UTF8.GetBytes(webhookSecret);
        var bodyBytes = Encoding.UTF8.GetBytes(rawBody);
        var expectedBytes = HMACSHA256.HashData(keyBytes, bodyBytes);
        var expected = Convert.ToHexString(expectedBytes).ToLowerInvariant();

        var actual = signatureHeader.Trim().ToLowerInvariant();
        // The expected value is always 64 lowercase hex characters, so a header of any other
        // length fails here.
        if (actual.Length != expected.Length) return false;

        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(actual));
    }

    /// <summary>
    /// Matching uses substrings, and success words are tested first, so a status containing both
    /// groups becomes Approved; "Payment_Declined" gives Failed, and unknown text gives Received.
    /// </summary>
    private static string NormalizeStatus(string? gatewayStatus)
    {
        if (string.IsNullOrWhiteSpace(gatewayStatus)) return "Received";
        var lower = gatewayStatus.ToLowerInvariant();
        if (lower.Contains("success") || lower.Contains("paid") || lower.Contains("approved") || lower.Contains("captured"))
            return "Approved";
        if (lower.Contains("fail") || lower.Contains("declin") || lower.Contains("cancel"))
            return "Failed";
        return "Received";
    }
}
