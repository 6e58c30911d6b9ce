/*
 * Lists the payment proposals of the group stored as the active company, filtered by status, and
 * acts on the ticked rows in one request. Loading replaces the rows, companies and warnings, and
 * hooks each row so ticking it refreshes the selection totals. The approve and reject commands
 * only open a shared dialog. ConfirmDialogAsync then posts the items, lists failures per item,
 * reloads, and re-ticks the rows that failed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.GroupCompanies;
using BranoRel.Domain.Entities.Payments;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One approval queue for the payment proposals of every company in the open group: approving
/// posts the Payment voucher in the proposing company, rejecting needs a reason.
/// </summary>
public partial class GroupPaymentApprovalsViewModel(IElraTroClient client, ISettingsStore settings) : ViewModelBase
{
    /// <summary>
    /// LoadAsync matches these strings literally, and any text other than the four statuses, such
    /// as All, sends no status filter.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } =
        ["Pending approval", "Approved", "Rejected", "Cancelled", "All"];

    public ObservableCollection<GroupPaymentRow> Rows { get; } = new();
    public ObservableCollection<GroupPaymentCompanyDto> Companies { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();
    public ObservableCollection<string> Failures { get; } = new();

    [ObservableProperty] private string _selectedStatusFilter = "Pending approval";
    [ObservableProperty] private string _groupName = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private int _pendingCount;
    [ObservableProperty] private decimal _pendingAmount;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _successMessage;
    [ObservableProperty] private string? _infoMessage;
    [ObservableProperty] private bool _isDialogOpen;
    [ObservableProperty] private bool _isApproveDialog;
    [ObservableProperty] private bool _isRejectDialog;
    [ObservableProperty] private string _dialogTitle = string.Empty;
    [ObservableProperty] private string? _approveRemarks;
    [ObservableProperty] private string? _rejectReason;

    /// <summary>
    /// The group id comes from the same setting as the active company; when it is unset, Guid.Empty
    /// makes LoadAsync return early.
    /// </summary>
    private Guid GroupId => settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
    private HttpClient Http => client.HttpClient;
    private string Base => $"api/v1/group-companies/{GroupId}/payment-approvals";

    /// <summary>
    /// Only rows that are both ticked and actionable count, and the list is rebuilt on every read,
    /// so each selection property recomputes it.
    /// </summary>
    private List<GroupPaymentRow> Selected => Rows.Where(r => r.IsSelected && r.IsActionable).ToList();
    public bool HasSelection => Selected.Count > 0;
    public decimal SelectedAmount => Selected.Sum(r => r.Amount);
    public string SelectionSummary => HasSelection ? $"{Selected.Count} selected" : string.Empty;
    public bool HasFailures => Failures.Count > 0;
    public bool IsEmpty => !IsBusy && Rows.Count == 0;
    public string EmptyMessage => "No payment proposals to show.";

    /// <summary>
    /// Changing the filter starts a load without awaiting it; any error ends up in ErrorMessage
    /// inside LoadAsync.
    /// </summary>
    partial void OnSelectedStatusFilterChanged(string value) => _ = LoadAsync();

    [RelayCommand]
    public Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (GroupId == Guid.Empty) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            PaymentProposalStatus? status = SelectedStatusFilter switch
            {
                "Pending approval" => PaymentProposalStatus.PendingApproval,
                "Approved" => PaymentProposalStatus.Approved,
                "Rejected" => PaymentProposalStatus.Rejected,
                "Cancelled" => PaymentProposalStatus.Cancelled,
                _ => null
            };
            // For example, Approved gives the base path followed by ?status=Approved, with the
            // enum's name put into the query.
            var url = status is null ? Base : $"{Base}?status={status}";
            var data = await ErpApi.GetAsync<GroupPaymentProposalsDto>(Http, url, CancellationToken.None);

            GroupName = data.Header.GroupName;
            PendingCount = data.PendingCount;
            PendingAmount = data.PendingAmount;
            Companies.Clear();
            foreach (var c in data.Companies) Companies.Add(c);
            Warnings.Clear();
            foreach (var w in data.Header.Warnings) Warnings.Add(w);
            Rows.Clear();
            foreach (var p in data.Proposals)
            {
                var row = new GroupPaymentRow(p);
                // Lets a tick on any row refresh the selection totals on this view model.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(GroupPaymentRow.IsSelected)) RaiseSelection();
                };
                Rows.Add(row);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
            // Runs after both success and failure, so the selection totals and the empty state
            // match whatever Rows now holds.
            RaiseSelection();
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    public void ApproveSelected()
    {
        if (!HasSelection) return;
        // For example, two ticked rows of 1500 and 2250 give "Approve 2 payment(s) of ₹
        // 3,750.00?", with N2 formatted by the current culture.
        DialogTitle = $"Approve {Selected.Count} payment(s) of ₹ {SelectedAmount:N2}?";
        IsApproveDialog = true;
        IsRejectDialog = false;
        IsDialogOpen = true;
    }

    [RelayCommand]
    public void RejectSelected()
    {
        if (!HasSelection) return;
        DialogTitle = $"Reject {Selected.Count} payment(s)?";
        IsApproveDialog = false;
        IsRejectDialog = true;
        IsDialogOpen = true;
    }

    [RelayCommand]
    public void CancelDialog() => IsDialogOpen = false;

    [RelayCommand]
    public async Task ConfirmDialogAsync()
    {
        // Each item pairs a proposal with its owning company from the row's Dto; with nothing
        // ticked, the dialog simply closes.
        var items = Selected.Select(r => new GroupPaymentItem(r.Dto.CompanyId, r.P.Id)).ToList();
        if (items.Count == 0) { IsDialogOpen = false; return; }
        // A reject without a reason stays in the dialog with an error and sends nothing.
        if (IsRejectDialog && string.IsNullOrWhiteSpace(RejectReason))
        {
            ErrorMessage = "Enter the reason for rejecting.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        SuccessMessage = null;
        try
        {
            // The dialog flags choose the endpoint and body: approve sends the optional remarks,
            // reject sends the required reason.
            var results = IsApproveDialog
                ? await ErpApi.PostAsync<List<GroupPaymentActionResultDto>>(Http, $"{Base}/approve",
                    new { Items = items, Remarks = ApproveRemarks }, CancellationToken.None)
                : await ErpApi.PostAsync<List<GroupPaymentActionResultDto>>(Http, $"{Base}/reject",
                    new { Items = items, Reason = RejectReason }, CancellationToken.None);

            Failures.Clear();
            foreach (var failed in results.Where(r => !r.Succeeded))
            {
                // A failed id that matches no row prints empty company and party names before the
                // error text.
                var row = Rows.FirstOrDefault(r => r.P.Id == failed.ProposalId);
                Failures.Add($"{row?.CompanyName} · {row?.Party}: {failed.Error}");
            }

            var done = results.Count(r => r.Succeeded);
            // For example, three results with two successes on approve give "2 payment(s) approved
            // and posted."; with no successes, the message is cleared.
            SuccessMessage = done == 0 ? null : $"{done} payment(s) {(IsApproveDialog ? "approved and posted" : "rejected")}.";
            IsDialogOpen = false;
            ApproveRemarks = null;
            RejectReason = null;
            // The failed ids are collected before the reload because LoadAsync replaces every row
            // object; re-ticking the new rows raises the totals through their handlers.
            var failedIds = results.Where(r => !r.Succeeded).Select(r => r.ProposalId).ToHashSet();
            await LoadAsync();
            foreach (var row in Rows.Where(r => failedIds.Contains(r.P.Id))) row.IsSelected = true;
        }
        catch (Exception ex)
        {
            // If the request throws, the dialog stays open and the remarks or reason are kept for
            // another try.
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
            // Raised by hand because HasFailures reads Failures.Count, and the collection's own
            // change events are not raised on this object.
            OnPropertyChanged(nameof(HasFailures));
        }
    }

    private void RaiseSelection()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedAmount));
        OnPropertyChanged(nameof(SelectionSummary));
    }
}
