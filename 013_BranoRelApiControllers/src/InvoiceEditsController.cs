/*
 * Request bodies for verifying an edit one-time code and for setting the invoice edit approval
 * mode.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Api.Controllers;

public sealed record VerifyEditOtpRequest(string Otp);

public sealed record SetInvoiceEditPolicyRequest(InvoiceEditApprovalMode Mode);
