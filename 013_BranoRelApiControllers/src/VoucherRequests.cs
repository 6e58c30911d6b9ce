namespace BranoRel.Api.Controllers;

// Bodies VouchersController takes. They were declared beside controllers that are left out of the build
// (EInvoiceController, SalesVoucherAdvancedController, VoucherAllowedModesController and the second
// SalesOrdersController), so they stand here as written there.

public record CancelVoucherRequest(string Reason);

public record RegularizeMemorandumVoucherRequest(Guid TargetVoucherTypeId);

public record ProcessSalesOrderRequest(Guid? TargetVoucherTypeId);
public record UpdatePartyOrderSettingRequest(bool StrictCreditLimitEnforcement);

public record MarkEInvoiceAcknowledgedRequest(string Irn, string? IrnAckNo, DateOnly? IrnAckDate, string? IrnQrCode);
public record MarkEWayBillAcknowledgedRequest(string EwbNumber, DateOnly EwbDate, DateOnly? ValidUpto);
public record CancelEInvoiceViaGspRequest(string CancelReasonCode, string? Remarks);
public record CancelEWayBillViaGspRequest(int CancelReasonCode, string? Remarks);

public sealed record ManagerApprovalRequest(string ManagerLogin, string Password);

public sealed record SendEditOtpRequest(Guid ManagerUserId);
