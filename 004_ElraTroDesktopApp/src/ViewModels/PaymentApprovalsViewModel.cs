/*
 * Backs the payment approval pages: a Propose payment workspace, a review queue, a list of the
 * user's own proposals and a Setting tab, all talking to one per-company REST base path through
 * ErpApi. Changing SelectedTab clears messages and starts that tab's loader, so most loads are
 * triggered by property changes rather than called directly. The workspace keeps every creditor in
 * _allCreditors and shows a search-filtered copy in Creditors; fund and creditor rows report edits
 * back through RaiseTotals, which refreshes the computed allocation totals. Submitting splits the
 * ticked creditor amounts across the ticked funds and posts one batch per fund; approve, reject
 * and cancel post to a proposal's own endpoint and then reload their list.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Payments;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Domain.Entities.Payments;

namespace ElraTro.Desktop.App.ViewModels;

public partial class PaymentApprovalsViewModel(
    IElraTroClient client,
    ISettingsStore settings) : ViewModelBase
{
    /// <summary>
    /// Raised by Back so the host can close these pages; nothing happens if no handler is attached.
    /// </summary>
    public event Action? RequestClose;
    /// <summary>
    /// Display labels for the queue filter; StatusOf maps the first four to a proposal status and
    /// treats "All" as no filter.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } =
        ["Pending approval", "Approved", "Rejected", "Cancelled", "All"];

    /// <summary>
    /// Tab index: 0 Propose payment, 1 Pending approvals, 2 My proposals; OnSelectedTabChanged
    /// treats 3 and any other value as the Setting tab.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    // Setting
    [ObservableProperty] private bool _isEnabled;

    /// <summary>
    /// The account groups whose ledgers count as creditors for payment
    /// proposals, each with a tick for whether it is chosen.
    /// </summary>
    public ObservableCollection<CreditorGroupChoice> CreditorGroups { get; } = new();

    // Propose payment
    [ObservableProperty] private DateTimeOffset _asOfDate = new(DateTime.Today);
    [ObservableProperty] private DateTimeOffset _paymentDate = new(DateTime.Today);
    [ObservableProperty] private string? _narration;
    [ObservableProperty] private string? _search;
    [ObservableProperty] private decimal _totalAvailableFunds;

    /// <summary>
    /// The cash / bank accounts there are to pay from. The proposal can draw
    /// on several of them at once — each creditor bill is split across the
    /// accounts that are selected.
    /// </summary>
    public ObservableCollection<FundRow> Funds { get; } = new();
    [ObservableProperty] private decimal _totalCreditors;

    /// <summary>
    /// Every supplier with a bill outstanding, each with an editable amount
    /// to propose.
    /// </summary>
    private readonly List<ProposeRow> _allCreditors = [];
    /// <summary>
    /// The rows the view shows: the subset of _allCreditors whose name matches Search, rebuilt by
    /// ApplySearch. Totals and submission read _allCreditors, so ticked rows hidden by a search
    /// still count.
    /// </summary>
    public ObservableCollection<ProposeRow> Creditors { get; } = new();

    /// <summary>
    /// Sum of UseAmount over ticked funds only; unticked accounts add nothing even if they have an
    /// amount.
    /// </summary>
    public decimal SelectedFundsTotal =>
        (from f in Funds where f.IsSelected select f.UseAmount).Sum();

    /// <summary>
    /// Counts every ticked creditor, including those hidden by the current search.
    /// </summary>
    public decimal TotalProposed =>
        (from c in _allCreditors where c.IsSelected select c.Amount).Sum();

    /// <summary>
    /// Negative when more is proposed than the ticked funds cover, e.g. funds 1,000 and proposed
    /// 1,250 give -250.
    /// </summary>
    public decimal Remaining => SelectedFundsTotal - TotalProposed;

    /// <summary>
    /// Requires something to be proposed, so a negative Remaining with nothing proposed is not
    /// shown as over-allocated.
    /// </summary>
    public bool IsOverAllocated => Remaining < 0 && TotalProposed > 0;

    public string AllocationText
    {
        get
        {
            var funds = (from f in Funds where f.IsSelected select f).ToList();
            // With no ticked fund the totals are not shown at all, only the prompt.
            if (funds.Count == 0)
                return "Tick one or more cash / bank accounts to pay from.";

            var text = $"Paying from {funds.Count} account(s): " +
                       $"{SelectedFundsTotal:N2} available · proposed {TotalProposed:N2} · remaining {Remaining:N2}";

            // When over-allocated the shortfall is shown as a positive number by negating
            // Remaining, and funds[0] is the first ticked account in Funds order (most available
            // first after a workspace load).
            return IsOverAllocated
                ? $"{text}. The proposed total is {-Remaining:N2} more than the funds set to use; " +
                  $"the extra will be proposed from {funds[0].Fund.LedgerName} (a checker may still approve or reject it)."
                : text;
        }
    }

    // Outstanding bills of the creditor whose bills are open.
    [ObservableProperty] private ProposeRow? _billsFor;
    [ObservableProperty] private DateTimeOffset? _billsOnOrBefore;
    [ObservableProperty] private decimal? _billsMinBalance;
    [ObservableProperty] private string? _billsTotalText;
    private List<LedgerOutstandingBillDto> _allBills = [];
    public ObservableCollection<LedgerOutstandingBillDto> Bills { get; } = new();
    /// <summary>
    /// Drives the visibility of the bills panel; OnBillsForChanged raises its change because it is
    /// computed from BillsFor.
    /// </summary>
    public bool ShowBills => BillsFor is not null;

    // Review queues
    [ObservableProperty] private string _queueFilter = "Pending approval";
    [ObservableProperty] private PaymentProposalDto? _selectedProposal;
    public ObservableCollection<PaymentProposalDto> Proposals { get; } = new();
    public ObservableCollection<PaymentProposalDto> MyProposals { get; } = new();
    [ObservableProperty] private string? _decisionText;

    /// <summary>
    /// Opens the approval pages on a given tab (Propose payment, Pending
    /// approvals, My proposals or Setting) rather than on the first one.
    /// </summary>
    public void OpenTab(int index) => SelectedTab = index;

    /// <summary>
    /// Loads the setting first so IsEnabled and the creditor groups are known, then the workspace
    /// only for tab 0.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadSettingAsync();
        // Other tabs are already loaded by OnSelectedTabChanged when OpenTab sets the index; tab 0
        // is the starting value, so setting it raises no change and the workspace must be loaded
        // here.
        if (SelectedTab == 0)
            await LoadWorkspaceAsync();
    }

    /// <summary>
    /// Guid.Empty means no active company; the loaders check for it and stop before building any
    /// URL.
    /// </summary>
    private Guid CompanyId => settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    private HttpClient Http => client.HttpClient;
    /// <summary>
    /// Every request path is built from this, so all calls are scoped to the active company.
    /// </summary>
    private string Base => $"api/v1/companies/{CompanyId}/payment-approvals";

    partial void OnSelectedTabChanged(int value)
    {
        ErrorMessage = null;
        StatusMessage = null;

        // The loads are started without awaiting; each one sets and clears IsBusy and reports its
        // own errors.
        switch (value)
        {
            case 0: _ = LoadWorkspaceAsync(); break;
            case 1: _ = LoadQueueAsync(); break;
            case 2: _ = LoadMineAsync(); break;
            default: _ = LoadSettingAsync(); break;
        }
    }

    partial void OnSearchChanged(string? value) => ApplySearch();

    partial void OnBillsForChanged(ProposeRow? value) => OnPropertyChanged(nameof(ShowBills));

    [RelayCommand]
    public async Task LoadSettingAsync()
    {
        // Returns silently here, unlike LoadWorkspaceAsync, which reports the missing company.
        if (CompanyId == Guid.Empty)
            return;
        try
        {
            // The two requests are in separate try blocks so a failure reading the setting still
            // lets the creditor groups load, and the reverse.
            var setting =
                await ErpApi.GetAsync<PaymentApprovalSettingDto>(Http, $"{Base}/settings", CancellationToken.None);
            IsEnabled = setting.IsEnabled;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }

        try
        {
            var groups = await ErpApi.GetAsync<PaymentApprovalCreditorGroupsDto>(
                Http, $"{Base}/creditor-groups", CancellationToken.None);
            CreditorGroups.Clear();
            // Sorting by parent name (or the group's own name when it has no parent) and then by
            // name keeps child groups next to their parent. A group is ticked when its Id is in
            // the server's selected list.
            foreach (var g in groups.AvailableGroups.OrderBy(g => g.ParentGroupName ?? g.Name).ThenBy(g => g.Name))
                CreditorGroups.Add(new CreditorGroupChoice(g, groups.SelectedAccountGroupIds.Contains(g.Id)));
        }
        catch
        {
            // The list of groups is only on the Setting tab; if it does not load
            // the rest of the page still works.
        }
    }

    [RelayCommand]
    public async Task SaveSettingAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var setting = await ErpApi.PutAsync<PaymentApprovalSettingDto>(
                Http, $"{Base}/settings", new { isEnabled = IsEnabled }, CancellationToken.None);
            // The value the server returns replaces the local one, so the toggle reflects what was
            // actually stored.
            IsEnabled = setting.IsEnabled;

            // Only sent once the groups have loaded; saving with none picked
            // would otherwise wipe the creditor list.
            if (CreditorGroups.Count > 0)
            {
                // Sends the ids of the ticked groups only; an empty list is sent if groups loaded
                // but none are ticked.
                await ErpApi.PutAsync<PaymentApprovalCreditorGroupsDto>(
                    Http, $"{Base}/creditor-groups",
                    new { accountGroupIds = CreditorGroups.Where(g => g.IsSelected).Select(g => g.Group.Id).ToList() },
                    CancellationToken.None);
            }

            StatusMessage = (IsEnabled
                ? "Payment approvals are ON: payments must be proposed and approved."
                : "Payment approvals are OFF.") + " Payment configuration saved.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task LoadWorkspaceAsync()
    {
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "No active company selected.";
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Only the date part of AsOfDate is used, sent as yyyy-MM-dd in the query string.
            var asOf = DateOnly.FromDateTime(AsOfDate.Date);
            var data = await ErpApi.GetAsync<PaymentProposalWorkspaceDto>(
                Http, $"{Base}/workspace?asOfDate={asOf:yyyy-MM-dd}", CancellationToken.None);

            Funds.Clear();
            // Funds are ordered by the amount available for payment, largest first, which makes
            // the first row the default account below.
            foreach (var f in data.AvailableFunds.OrderByDescending(f => f.AvailableForPayment))
            {
                var row = new FundRow(f);
                // Any change on a fund row, such as ticking it or editing its amount, refreshes
                // the totals and allocation text.
                row.PropertyChanged += (_, _) => RaiseTotals();
                Funds.Add(row);
            }

            // Pay from the account with the most available, unless the user
            // picks others (or all of them) themselves.
            var primary = Funds.FirstOrDefault();
            if (primary is not null)
                primary.IsSelected = true;

            _allCreditors.Clear();
            foreach (var c in data.Creditors)
            {
                // Each row is built with the as-of date the server returned, not the locally
                // picked one.
                var row = new ProposeRow(c, data.AsOfDate);
                row.PropertyChanged += (_, _) => RaiseTotals();
                _allCreditors.Add(row);
            }

            // Rebuilds the visible Creditors list from the new rows, keeping the current search
            // text.
            ApplySearch();
            TotalAvailableFunds = data.TotalAvailableFunds;
            TotalCreditors = data.TotalCreditorsBalance;
            // The creditor rows were replaced, so a bills panel open for an old row is closed.
            BillsFor = null;
            // Raised last so the totals reflect the fund tick made above and the new creditor
            // rows.
            RaiseTotals();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplySearch()
    {
        // An empty or whitespace-only search shows every creditor; otherwise matching is a
        // case-insensitive substring of the ledger name.
        var q = Search?.Trim();
        Creditors.Clear();
        foreach (var c in _allCreditors.Where(c =>
                     string.IsNullOrEmpty(q) ||
                     c.Creditor.LedgerName.Contains(q, StringComparison.OrdinalIgnoreCase)))
            Creditors.Add(c);
    }

    /// <summary>
    /// The five properties are computed, not stored, so each must be announced by hand whenever
    /// funds or creditors change.
    /// </summary>
    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(SelectedFundsTotal));
        OnPropertyChanged(nameof(TotalProposed));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(IsOverAllocated));
        OnPropertyChanged(nameof(AllocationText));
    }

    [RelayCommand]
    public void SelectAllCreditors()
    {
        // Ticks only the creditors visible under the current search.
        foreach (var c in Creditors)
            c.IsSelected = true;
    }

    [RelayCommand]
    public void ClearCreditors()
    {
        // Unticks every creditor, including those hidden by the search.
        foreach (var c in _allCreditors)
            c.IsSelected = false;
    }

    [RelayCommand]
    public void SelectAllFunds()
    {
        foreach (var f in Funds)
            f.IsSelected = true;
    }

    [RelayCommand]
    public void FillRow(ProposeRow? row)
    {
        if (row is null)
            return;

        // Whatever is left of the chosen accounts (this creditor's own amount
        // back in), but never more than the creditor owes.
        var hasFunds = Funds.Any(f => f.IsSelected);
        // Adding a ticked row's own Amount back lets the row be refilled without counting its current
        // value against itself. Example: funds 1,000, proposed 700 of which this row is 200, so
        // Remaining is 300 and fundsLeft is 500. With no account ticked the row is filled to the
        // full pending amount.
        var fundsLeft = hasFunds ? Math.Max(0m, Remaining + (row.IsSelected ? row.Amount : 0m)) : row.Creditor.TotalPending;
        // Capped by the pending amount; a result of zero leaves the row unticked.
        row.Amount = Math.Min(row.Creditor.TotalPending, fundsLeft);
        row.IsSelected = row.Amount > 0;
    }

    /// <summary>
    /// Works the chosen creditors: the oldest bills first, each filled up to
    /// its full pending amount, until the funds run out. The user adjusts the
    /// amounts afterwards.
    /// </summary>
    [RelayCommand]
    public void AutoAllocate()
    {
        // Only ticked funds count; with none ticked, or only zero amounts, nothing is allocated.
        var remaining = SelectedFundsTotal;
        if (remaining <= 0)
        {
            ErrorMessage = "Tick the cash / bank accounts to pay from first.";
            return;
        }

        ErrorMessage = null;

        var chosen = _allCreditors.Where(c => c.IsSelected).ToList();
        // With no creditor ticked, all rows visible under the current search are used instead.
        if (chosen.Count == 0)
            chosen = Creditors.ToList();

        // The rest are off — otherwise a creditor allocated earlier, and then
        // de-prioritised, would still go through later on.
        foreach (var unchosen in _allCreditors.Except(chosen))
            unchosen.IsSelected = false;

        // The oldest bills first; the rest of the money to follow.
        foreach (var c in chosen
                     .OrderByDescending(c => c.Creditor.OldestBillAgeDays ?? 0)
                     .ThenBy(c => c.Creditor.EarliestDueDate ?? DateOnly.MaxValue))
        {
            // Example: funds 1,000; creditor A oldest bill 90 days, pending 600; B 30 days,
            // pending 700. A gets 600 leaving 400, B gets 400 leaving 0. Once funds reach 0 later
            // creditors get 0 and are unticked.
            var amount = Math.Min(c.Creditor.TotalPending, remaining);
            c.Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
            c.IsSelected = amount > 0;
            remaining -= amount;
        }

        // A positive remainder means every chosen creditor was filled to its full pending amount
        // with money to spare.
        StatusMessage = remaining > 0
            ? $"All chosen creditors filled; {remaining:N2} of the funds is left over."
            : "Funds allocated, oldest bills first.";
    }

    [RelayCommand]
    public async Task SubmitProposalsAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        // Ticked rows with a zero or negative amount are left out rather than rejected.
        var chosen = _allCreditors.Where(c => c.IsSelected && c.Amount > 0).ToList();
        var funds = Funds.Where(f => f.IsSelected).ToList();

        if (funds.Count == 0)
        {
            ErrorMessage = "Tick at least one cash / bank account to pay from.";
            return;
        }

        if (chosen.Count == 0)
        {
            ErrorMessage = "Tick at least one creditor and enter an amount.";
            return;
        }

        // Only the first creditor over its pending amount is reported, and nothing is sent while
        // any row is over.
        var over = chosen.FirstOrDefault(c => c.Amount > c.Creditor.TotalPending);
        if (over is not null)
        {
            ErrorMessage =
                $"{over.Creditor.LedgerName}: the amount is more than the pending {over.Creditor.TotalPending:N2}.";
            return;
        }

        // One proposal batch per payment account, with the creditor's bill
        // split across them.
        var plan = PaymentFundSplitter.Split(
            funds.Select(f => (f.Fund.LedgerId, Math.Max(0m, f.UseAmount))).ToList(),
            chosen.Select(c => (c.Creditor.LedgerId, Math.Round(c.Amount, 2, MidpointRounding.AwayFromZero))).ToList());

        IsBusy = true;
        var sent = 0;
        var names = new List<string>();
        try
        {
            foreach (var (fundId, lines) in plan)
            {
                // A fund given no lines by the split is skipped and gets no request.
                if (lines.Count == 0)
                    continue;

                var dto = new
                {
                    payFromLedgerId = fundId,
                    proposedPaymentDate = DateOnly.FromDateTime(PaymentDate.Date),
                    narration = string.IsNullOrWhiteSpace(Narration) ? null : Narration.Trim(),
                    lines = lines.Select(l => new { partyLedgerId = l.CreditorId, amount = l.Amount }).ToList()
                };

                var batch = await ErpApi.PostAsync<List<PaymentProposalDto>>(
                    Http, $"{Base}/batch", dto, CancellationToken.None);
                // Counts the proposals the server returned, falling back to the number of lines
                // sent if the response is null.
                sent += batch?.Count ?? lines.Count;
                names.Add(funds.First(f => f.Fund.LedgerId == fundId).Fund.LedgerName);
            }

            StatusMessage = $"{sent} payment proposal(s) sent for approval, paid from {string.Join(" + ", names)}.";
            Narration = null;
            // Reloading replaces every row, so all ticks and amounts reset to a fresh workspace.
            await LoadWorkspaceAsync();
        }
        catch (Exception ex)
        {
            // Batches are posted one at a time, so an error can follow earlier successful batches;
            // the message names the accounts already sent.
            ErrorMessage = (sent > 0 ? $"{sent} proposal(s) were sent from {string.Join(" + ", names)} before this error: " : string.Empty) +
                           ErpApi.Friendly(ex);
            // Show what got through.
            if (sent > 0)
                await LoadWorkspaceAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task ShowCreditorBillsAsync(ProposeRow? row)
    {
        if (row is null)
            return;

        // Set before the request so the panel opens at once and the ReferenceEquals check below
        // can tell a later click apart.
        BillsFor = row;
        BillsOnOrBefore = null;
        BillsMinBalance = null;
        _allBills = [];
        Bills.Clear();
        BillsTotalText = "Loading bills...";

        try
        {
            var asOf = DateOnly.FromDateTime(AsOfDate.Date);
            // Uses the workspace's AsOfDate, so the bills match the as-of date the creditor totals
            // were loaded for.
            var data = await ErpApi.GetAsync<LedgerOutstandingBillsDto>(
                Http,
                $"{Base}/creditor-bills?ledgerId={row.Creditor.LedgerId}&asOfDate={asOf:yyyy-MM-dd}",
                CancellationToken.None);

            // The supplier may have changed while these were loading.
            if (!ReferenceEquals(BillsFor, row))
                return;

            // Filters were reset above, so FilterBills here shows every bill at first.
            _allBills = data.Bills.ToList();
            FilterBills();
        }
        catch (Exception ex)
        {
            BillsTotalText = "Could not load outstanding bills: " + ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public void CloseBills() => BillsFor = null;

    [RelayCommand]
    public void ClearBillFilters()
    {
        // Each reset triggers FilterBills through its change hook, so the list is refiltered
        // twice.
        BillsOnOrBefore = null;
        BillsMinBalance = null;
    }

    partial void OnBillsOnOrBeforeChanged(DateTimeOffset? value) => FilterBills();
    partial void OnBillsMinBalanceChanged(decimal? value) => FilterBills();

    private void FilterBills()
    {
        // With the panel closed there is nothing to filter.
        if (BillsFor is null)
            return;

        // With a cutoff set, bills that have no BillDate are excluded; without one all dates pass.
        var cutoff = BillsOnOrBefore.HasValue ? DateOnly.FromDateTime(BillsOnOrBefore.Value.Date) : (DateOnly?)null;

        Bills.Clear();
        foreach (var bill in _allBills.Where(b =>
                     (cutoff is null || (b.BillDate is { } date && date <= cutoff)) &&
                     (BillsMinBalance is not { } min || b.PendingAmount >= min)))
            Bills.Add(bill);

        var total = Bills.Sum(b => b.PendingAmount);
        // The bracketed part appears only when a filter hides bills, e.g. "3 bill(s) · balance
        // payable 1,200.00 (of 5 bills, 2,000.00)".
        BillsTotalText = $"{Bills.Count} bill(s) · balance payable {total:N2}" +
                         (Bills.Count == _allBills.Count
                             ? string.Empty
                             : $" (of {_allBills.Count} bills, {_allBills.Sum(b => b.PendingAmount):N2})");
    }

    /// <summary>
    /// "All" and any unknown label map to null, meaning the request carries no status filter.
    /// </summary>
    private static PaymentProposalStatus? StatusOf(string filter) => filter switch
    {
        "Pending approval" => PaymentProposalStatus.PendingApproval,
        "Approved" => PaymentProposalStatus.Approved,
        "Rejected" => PaymentProposalStatus.Rejected,
        "Cancelled" => PaymentProposalStatus.Cancelled,
        _ => null
    };

    [RelayCommand]
    public async Task LoadQueueAsync()
    {
        if (CompanyId == Guid.Empty)
            return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var status = StatusOf(QueueFilter);
            // The enum value is interpolated, which writes its member name into the query string.
            var url = status is null ? Base : $"{Base}?status={status}";
            var list = await ErpApi.GetAsync<List<PaymentProposalDto>>(Http, url, CancellationToken.None);
            Proposals.Clear();
            // Newest proposals first by proposal time.
            foreach (var p in list.OrderByDescending(p => p.ProposedAtUtc))
                Proposals.Add(p);
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task LoadMineAsync()
    {
        if (CompanyId == Guid.Empty)
            return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var me = settings.Get<Guid?>("CurrentUserId", null);
            // With a stored user id the server is asked for that user's proposals; without one the
            // full list is fetched and filtered below.
            var url = me is { } userId && userId != Guid.Empty
                ? $"{Base}?proposedByUserId={userId}"
                : Base;
            var list = await ErpApi.GetAsync<List<PaymentProposalDto>>(Http, url, CancellationToken.None);
            var myName = settings.Get<string?>("CurrentUserFullName", null) ?? string.Empty;
            MyProposals.Clear();
            // The id is checked again locally; without an id the proposer name is matched
            // case-insensitively, and with no stored name every proposal is kept.
            foreach (var p in list
                         .Where(p => me is { } id && id != Guid.Empty
                             ? p.ProposedByUserId == id
                             : string.IsNullOrEmpty(myName) || string.Equals(p.ProposedByUserName, myName, StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(p => p.ProposedAtUtc))
                MyProposals.Add(p);
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Changing the filter reloads the queue at once; the load is not awaited.
    /// </summary>
    partial void OnQueueFilterChanged(string value) => _ = LoadQueueAsync();

    [RelayCommand]
    public async Task ApproveAsync()
    {
        var p = SelectedProposal;
        if (p == null)
        {
            ErrorMessage = "Select a proposal first.";
            return;
        }
        // The status is the one from the last load; Decide reports any refusal from the server.
        if (p.Status != PaymentProposalStatus.PendingApproval)
        {
            ErrorMessage = "Only a pending proposal can be approved.";
            return;
        }
        await Decide($"{Base}/{p.Id}/approve", new { remarks = string.IsNullOrWhiteSpace(DecisionText) ? null : DecisionText!.Trim() },
            $"Approved: Payment voucher posted for {p.PartyLedgerName} ({p.Amount:N2}).");
    }

    [RelayCommand]
    public async Task RejectAsync()
    {
        var p = SelectedProposal;
        if (p == null)
        {
            ErrorMessage = "Select a proposal first.";
            return;
        }
        if (p.Status != PaymentProposalStatus.PendingApproval)
        {
            ErrorMessage = "Only a pending proposal can be rejected.";
            return;
        }
        // A rejection needs a reason, whereas approval remarks are optional and sent as null when
        // blank.
        if (string.IsNullOrWhiteSpace(DecisionText))
        {
            ErrorMessage = "Type the reason for rejecting in the remarks box.";
            return;
        }
        await Decide($"{Base}/{p.Id}/reject", new { reason = DecisionText!.Trim() }, $"Rejected the proposal for {p.PartyLedgerName}.");
    }

    [RelayCommand]
    public async Task CancelMineAsync(PaymentProposalDto? p)
    {
        if (p is null)
            return;
        if (p.Status != PaymentProposalStatus.PendingApproval)
        {
            ErrorMessage = "Only a pending proposal can be cancelled.";
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The cancel request carries no body; the proposal id in the path identifies it.
            await ErpApi.PostAsync<PaymentProposalDto>(Http, $"{Base}/{p.Id}/cancel", null, CancellationToken.None);
            StatusMessage = $"Cancelled the proposal for {p.PartyLedgerName}.";
            await LoadMineAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shared by approve and reject. The remarks are cleared only on success, so typed text
    /// survives a failed request, and the queue is reloaded so the decided proposal leaves the
    /// pending list.
    /// </summary>
    private async Task Decide(string url, object body, string done)
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            await ErpApi.PostAsync<PaymentProposalDto>(Http, url, body, CancellationToken.None);
            StatusMessage = done;
            DecisionText = null;
            await LoadQueueAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public void Back() => RequestClose?.Invoke();
}
