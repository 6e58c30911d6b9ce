using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Razorpay REST API client (order creation and payment signature check). Credentials are
/// resolved per call from the passed Company.
/// </summary>
public interface IRazorpayClient
{
    /// <summary>
    /// Amount is passed as a decimal; any conversion to the gateway's unit is left to the
    /// implementation. Receipt is the caller's own reference.
    /// </summary>
    Task<RazorpayOrderResult> CreateOrderAsync(Company company, decimal amount, string currency, string receipt, CancellationToken ct);
    /// <summary>
    /// Checks the signature with the company's credentials before a payment is treated as genuine.
    /// </summary>
    bool VerifyPaymentSignature(Company company, string razorpayOrderId, string razorpayPaymentId, string razorpaySignature);
}
