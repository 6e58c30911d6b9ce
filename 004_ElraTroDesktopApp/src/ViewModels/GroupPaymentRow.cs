/*
 * Wraps one group payment proposal DTO as an Approvals grid row, flattening nested proposal fields
 * into display strings and deriving action and status state. All values are computed on each read
 * from the DTO, and only the selection flag is mutable state with change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia;
using ElraTro.Desktop.Client;
using BranoRel.Application.Features.GroupCompanies;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Domain.Entities.Payments;
namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Row for the Approvals grid. Carries the group payment proposal,
/// whether this viewer may act on it, and the status label and colour.
/// </summary>
public partial class GroupPaymentRow : ObservableObject
{
    public GroupPaymentRow(GroupPaymentProposalDto dto) { Dto = dto; }

    public GroupPaymentProposalDto Dto { get; }
    public PaymentProposalDto P        => Dto.Proposal;
    /// <summary>
    /// Both flags are false once a proposal leaves PendingApproval; while it is pending, exactly
    /// one is true, chosen by CanAct.
    /// </summary>
    public bool IsActionable           => Dto.CanAct && P.Status == PaymentProposalStatus.PendingApproval;
    public bool IsLocked               => !Dto.CanAct && P.Status == PaymentProposalStatus.PendingApproval;

    // Grid-friendly flat accessors
    public string CompanyName  => Dto.CompanyName;
    public string Party        => P.PartyLedgerName;
    public string PayFrom      => P.PayFromLedgerName;
    public decimal Amount      => P.Amount;
    public string PaymentDate  => P.ProposedPaymentDate.ToString("dd-MMM-yyyy");
    /// <summary>
    /// The UTC proposal time is shown in the local time zone.
    /// </summary>
    public string ProposedBy   => $"{P.ProposedByUserName}  ·  {P.ProposedAtUtc.ToLocalTime():dd-MMM-yy HH:mm}";
    public string Voucher      => P.PostedVoucherNumber ?? "-";
    public string Remarks      => P.DecisionRemarks;
    /// <summary>
    /// Statuses not listed fall back to the enum name.
    /// </summary>
    public string StatusText   => P.Status switch
    {
        PaymentProposalStatus.PendingApproval  => "Pending approval",
        PaymentProposalStatus.Approved => "Approved",
        PaymentProposalStatus.Rejected => "Rejected",
        PaymentProposalStatus.Cancelled => "Cancelled",
        _ => P.Status.ToString()
    };
    /// <summary>
    /// Cancelled and unlisted statuses share the neutral fallback colour.
    /// </summary>
    public string StatusBg => P.Status switch
    {
        PaymentProposalStatus.PendingApproval  => "#FEF3C7",
        PaymentProposalStatus.Approved => "#DCFCE7",
        PaymentProposalStatus.Rejected => "#FEE2E2",
        _ => "#F1F5F9"
    };

    /// <summary>
    /// The toolkit generates a public IsSelected property that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
