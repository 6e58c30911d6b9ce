using BranoRel.Domain.Common;
using BranoRel.Domain.Entities;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.EditApproval;

/// <summary>What the company's edit-approval policy looks like right now — shown to an operator before they start an edit.</summary>
public sealed record InvoiceEditPolicyDto(
    InvoiceEditApprovalMode Mode,
    int ManagerCount,
    int ManagersWithMobile,
    bool OtpDeliveryConfigured,
    string? OtpDeliveryNote);
