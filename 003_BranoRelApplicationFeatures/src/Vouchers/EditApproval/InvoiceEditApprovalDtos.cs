using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.EditApproval;

/// <summary>
/// Invoice edit/delete manager-approval contract. A user WITHOUT the
/// ApproveInvoiceEdits claim (a clerk) must obtain permission from a manager
/// before editing or deleting an invoice. The clerk picks the manager from a
/// short list, the manager confirms with his PASSWORD or an OTP sent to his
/// registered mobile, and the approval is then good for a short WINDOW.
///
/// Approver-safe: nothing here exposes an email, password hash or reset token —
/// manager rows carry only id + name + MASKED mobile + HasMobile.
/// </summary>
public sealed record InvoiceEditManagerDto(
    Guid UserId,
    string FullName,
    string? MaskedMobile,
    bool HasMobile);

/// <summary>
/// Managers is the short list the clerk chooses from; ApprovedUntilUtc bounds the approval window.
/// </summary>
public sealed record InvoiceEditApprovalStatusDto(
    bool Required,
    InvoiceEditApprovalMode Mode,
    bool Approved,
    string? ApprovedBy,
    DateTimeOffset? ApprovedUntilUtc,
    string? VoucherNumber,
    IReadOnlyList<InvoiceEditManagerDto> Managers,
    bool OtpPending = false,
    string? OtpSentTo = null);

/// <summary>
/// Channel is free text, and MaskedMobile may be null even though an OTP was issued.
/// </summary>
public sealed record InvoiceEditOtpSentDto(
    string? MaskedMobile,
    string Channel,
    DateTimeOffset ExpiresAtUtc);
