namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Full e-Invoice + parsed e-Way Bill signing result: the IRP-issued IRN +
/// acknowledgment + the GSP-signed payload to persist, together with the
/// e-Way Bill fields parsed from the same signed result (null when absent).
/// </summary>
public record GspEInvoiceResult(
    string Irn,
    string AckNo,
    string AckDate,
    string SignedInvoice,
    string SignedQrCode,
    string? EwbNumber = null,
    string? EwbDate = null,
    string? EwbValidTill = null);
