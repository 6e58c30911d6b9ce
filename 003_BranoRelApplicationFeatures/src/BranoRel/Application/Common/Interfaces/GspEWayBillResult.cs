namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// EWB-only signing result. The e-Invoice flow returns the parsed e-Way
/// fields on <see cref="GspEInvoiceResult"/>.
/// </summary>
public record GspEWayBillResult(string EwbNumber, string EwbDate, string ValidUpto);
