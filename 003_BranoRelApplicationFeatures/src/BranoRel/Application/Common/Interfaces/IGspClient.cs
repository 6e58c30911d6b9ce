using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// GSP (GST Suvidha Provider) API client — India-specific e-Invoice and
/// e-Waybill generation.
/// </summary>
public interface IGspClient
{
    /// <summary>
    /// The request is passed as prebuilt JSON; the client only transmits it for the given company.
    /// </summary>
    Task<GspEInvoiceResult> GenerateEInvoiceAsync(Company company, string eInvoiceRequestJson, CancellationToken ct);
    /// <summary>
    /// Fetches an already-generated e-Invoice by its IRN.
    /// </summary>
    Task<GspEInvoiceResult> GetEInvoiceByIrnAsync(Company company, string irn, CancellationToken ct);
    /// <summary>
    /// The cancel reason is a string code here, while CancelEWayBillAsync takes an int code.
    /// </summary>
    Task CancelEInvoiceAsync(Company company, string irn, string cancelReasonCode, string remarks, CancellationToken ct);
    /// <summary>
    /// Generates an e-Way Bill against an existing IRN. transDocDate is passed as a string, so the
    /// caller is responsible for its format.
    /// </summary>
    Task<GspEWayBillResult> GenerateEWayBillForIrnAsync(
        Company company,
        string irn,
        string? transporterGstin,
        string? transporterName,
        string? transportMode,
        int distanceKm,
        string? transDocNo,
        string? transDocDate,
        string? vehicleNumber,
        string? vehicleType,
        CancellationToken ct);
    /// <summary>
    /// Generates an e-Way Bill with no IRN, from a prebuilt JSON request.
    /// </summary>
    Task<GspEWayBillResult> GenerateStandaloneEWayBillAsync(Company company, string eWayBillRequestJson, CancellationToken ct);
    /// <summary>Cancels an already-generated e-Way Bill by its EWB number.</summary>
    Task CancelEWayBillAsync(Company company, string ewbNumber, int cancelReasonCode, string remarks, CancellationToken ct);

    /// <summary>GSTR session — requests the one-time OTP for this company's GSTIN.</summary>
    Task RequestGstrOtpAsync(Company company, CancellationToken ct);

    /// <summary>GSTR session — verifies the OTP and returns the session expiry (UTC).</summary>
    Task<DateTimeOffset> VerifyGstrOtpAsync(Company company, string otp, CancellationToken ct);

    /// <summary>
    /// Reports whether a verified GSTR session is still usable, so callers can skip the OTP round
    /// trip.
    /// </summary>
    Task<bool> HasActiveGstrSessionAsync(Company company, CancellationToken ct);
}
