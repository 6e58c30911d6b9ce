using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Core.Sync;
using BranoRel.Application.Features.TallyImport.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One issue row with observable selection + the display fields the
/// issue grid binds to and the action buttons' visibility rules.
/// </summary>
public partial class TallySyncIssueRow : ObservableObject
{
    public TallySyncIssueRow(TallySyncIssueDto issue) => Issue = issue;

    public TallySyncIssueDto Issue { get; }

    public Guid Id => Issue.Id;
    public string KindLabel => TallyIssueRules.KindLabel(Issue.Kind);
    public string Status => Issue.Status;
    /// <summary>
    /// The current voucher type and number win over the ones captured from the business system, so
    /// a renumbered voucher shows its present identity.
    /// </summary>
    public string? VoucherType => Issue.CurrentVoucherType ?? Issue.ErpVoucherType;
    public string? VoucherNumber => Issue.CurrentVoucherNumber ?? Issue.ErpVoucherNumber;
    public DateOnly? VoucherDate => Issue.ErpVoucherDate;
    public decimal? ErpAmount => Issue.ErpAmount;
    public decimal? TallyAmount => Issue.TallyAmount;
    /// <summary>
    /// Blank or whitespace parts are dropped, so a missing type gives just the number and a missing
    /// pair gives an empty string rather than null.
    /// </summary>
    public string? TallyVoucher =>
        string.Join(" ", new[] { Issue.TallyVoucherType, Issue.TallyVoucherNumber }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
    // "Now" reflects the state computed live at disposition time, which can
    // drift from the stored ErpVoucherStatus/Kind a queue run captured.
    public string VoucherNow => Issue.VoucherDeleted ? "Deleted" : (Issue.VoucherStatus ?? "");
    /// <summary>
    /// The resolution is appended only when it has visible text; otherwise the plain description
    /// shows.
    /// </summary>
    public string Description => string.IsNullOrWhiteSpace(Issue.Resolution)
        ? Issue.Description
        : $"{Issue.Description}  →  {Issue.Resolution}";

    // Buttons apply to pending issues bound to a local voucher.
    public bool CanActOnVoucher => TallyIssueRules.CanActOnVoucher(
        Issue.Kind, Issue.Status, Issue.VoucherId, Issue.VoucherDeleted);

    /// <summary>
    /// Whether <paramref name="action"/> may run for this row, right now.
    /// Delegates to the shared <see cref="TallyIssueRules.CanRun"/> with the
    /// issue's persisted kind, status, voucher id and live voucher
    /// state/deleted-ness.
    /// </summary>
    public bool CanRun(string action) => TallyIssueRules.CanRun(
        action, Issue.Kind, Issue.Status, Issue.VoucherId,
        Issue.VoucherDeleted, Issue.VoucherStatus);

    /// <summary>
    /// The generator turns this into a notifying IsSelected, which the grid selection binds to.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
