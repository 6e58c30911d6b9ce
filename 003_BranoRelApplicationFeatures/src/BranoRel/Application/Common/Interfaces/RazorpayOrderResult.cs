namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Result returned when we create a Razorpay Order. Carries only the
/// fields the frontend needs to open the Razorpay Checkout widget — order
/// ID, the public key ID, and the amount to charge (in PAISE, not rupees).
/// </summary>
public record RazorpayOrderResult(
    string GatewayOrderId,
    string KeyId,
    long AmountPaise,
    string Currency);
