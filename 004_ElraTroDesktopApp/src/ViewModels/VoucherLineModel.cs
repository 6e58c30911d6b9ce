using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.Core.Payments;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One voucher line: its ledger, side and amount, and the bills it settles.
/// </summary>
public partial class VoucherLineModel : ObservableObject
{
    public ObservableCollection<BillAllocationModel> BillAllocations { get; } = [];

    /// <summary>
    /// Resolved ledger id. The ledger picker writes here on a full match.
    /// </summary>
    [ObservableProperty] private Guid _ledgerId;

    /// <summary>
    /// The text the ledger column shows. It is only written from <see cref="Ledger"/>, once a
    /// real ledger has been chosen; nothing parses it back into <see cref="LedgerId"/>.
    /// </summary>
    [ObservableProperty] private string _ledgerName = string.Empty;

    [ObservableProperty] private BalanceType _side = BalanceType.Debit;

    [ObservableProperty] private decimal _amount;

    [ObservableProperty] private string? _narration;

    /// <summary>The cost centre for this line's cost-centre bill, if any was picked.</summary>
    [ObservableProperty] private Guid? _costCentreId;

    /// <summary>The ledger this line points at, if a real one has been chosen.</summary>
    public LedgerDto? Ledger
    {
        get => _ledger;
        set
        {
            if (value is null)
            {
                // The input text no longer names a real ledger. Keep the chosen one and have
                // the box read it back: a half-typed name is not the same thing as a chosen one.
                if (_ledger is not null)
                {
                    // Posted rather than raised now, so the picker reads the kept ledger back
                    // after it finishes applying its own null.
                    Avalonia.Threading.Dispatcher.UIThread.Post(
                        () => OnPropertyChanged(nameof(Ledger)));
                }

                return;
            }

            if (SetProperty(ref _ledger, value))
            {
                // Only from here. The id is the voucher's truth; it is never derived from the
                // text the box showed while the match was still half-typed.
                LedgerId = value.Id;

                // The resolved Id IS the truth. Mirror it into the text box so the box cannot
                // show a different string than the one that will be saved.
                LedgerName = value.Name;
            }
        }
    }

    private LedgerDto? _ledger;

    /// <summary>The ledgers the line's picker offers.</summary>
    public IEnumerable<LedgerDto>? LedgerChoices { get; set; }

    /// <summary>
    /// How this line tracks bills. The default, "Don't track", settles no bill.
    /// </summary>
    [ObservableProperty]
    private string _billRefKind = BillRefKinds[0];

    [ObservableProperty] private string _billReference = string.Empty;

    /// <summary>
    /// The ledger's outstanding bills on the other side of this line, oldest first. Reloaded
    /// from the posted ledger when the ledger or the bill reference kind changes.
    /// </summary>
    public ObservableCollection<PendingBillChoice> PendingBills { get; } = [];

    /// <summary>Whether the picker has at least one pending bill to offer.</summary>
    public bool HasPendingBills => PendingBills.Count > 0;

    /// <summary>A note for the operator about the pending bills.</summary>
    [ObservableProperty] private string? _billsNote;

    /// <summary>True while the pending bills are being fetched for <see cref="LedgerId"/>.</summary>
    [ObservableProperty] private bool _isLoadingBills;

    /// <summary>
    /// What the ticked bills take of the current <see cref="Amount"/>, and what is left over
    /// as an advance.
    /// </summary>
    [ObservableProperty] private string _billSummary = string.Empty;

    /// <summary>
    /// True when the shares the operator <b>ticked</b> add up to more than the line amount.
    /// </summary>
    [ObservableProperty] private bool _billsOverApplied;

    /// <summary>Whether this line settles bills picked from the ledger.</summary>
    public bool IsAgainstRef => BillRefKind == "Against Ref";

    /// <summary>
    /// Whether the pending-bills picker is shown: only for <c>Against Ref</c> and once a
    /// ledger has been chosen.
    /// </summary>
    public bool ShowBillPicker
        => IsAgainstRef && LedgerId != Guid.Empty;

    /// <summary>
    /// The reference of the advance for the part of the amount the ticked bills do not take.
    /// It is generated once and kept on the line, so it stays the same on every recalculation.
    /// </summary>
    [ObservableProperty] private string _advanceReference = string.Empty;

    /// <summary>
    /// The bill reference the ticks last wrote, so it can be cleared again when every tick goes.
    /// </summary>
    private string? _autoFilledReference;

    /// <summary>
    /// The shares this voucher already settled, by bill key. Their amounts are added back to
    /// each bill's pending so the operator's ticks survive a reload.
    /// </summary>
    private readonly Dictionary<string, BillShare> _savedShares = new();

    /// <summary>The bill reference kinds a line can take.</summary>
    public static IReadOnlyList<string> BillRefKinds { get; }
        = ["Don't track", "New Ref", "Against Ref", "Advance", "On Account"];

    /// <summary>Set by the form: resolves this line's open bills for its ledger.</summary>
    public Func<Guid, CancellationToken, Task<IReadOnlyList<LedgerPendingBillDto>>>? PendingBillsLoader { get; set; }

    private CancellationTokenSource? _billsCts;

    /// <summary>
    /// Whether the amount is still the bills' business: it holds what the ticks last wrote,
    /// or, when they wrote nothing, no amount has been typed yet.
    /// </summary>
    private bool AmountFollowsBills
        => _autoAmount is decimal auto ? Amount == auto : Amount <= 0;

    private decimal? _autoAmount;

    private bool _syncingBills;

    /// <summary>
    /// Reopen the bills the operator <b>already settled</b> on this voucher, with their
    /// ticks, so the next load of the pending bills shows them ticked again.
    /// </summary>
    public void RestoreSavedShares(IEnumerable<BillShare> shares, string? advanceReference)
    {
        _savedShares.Clear();

        foreach (var share in shares)
            _savedShares[BillSettlement.Key(share.Reference)] = share;

        _savedTicksApplied = false;
        AdvanceReference = advanceReference ?? string.Empty;
    }

    private bool _savedTicksApplied;

    /// <summary>
    /// Drop what the picker says the operator had ticked - on a change of ledger or bill
    /// reference kind, the old ticks no longer name the bills the operator chose.
    /// </summary>
    private void ClearTicks()
    {
        _autoAmount = null;
        BillsNote = null;

        if (PendingBills.Count == 0)
        {
            UpdateBillSummary();
            return;
        }

        _syncingBills = true;

        try
        {
            foreach (var bill in PendingBills)
            {
                bill.IsSelected = false;
                // The shares are zeroed with the ticks, so no hidden share stays behind to be
                // saved.
                bill.Applied = 0;
            }
        }
        finally
        {
            _syncingBills = false;
        }

        UpdateBillSummary();
    }

    /// <summary>
    /// Reload bills from the posted ledger for the ledger. The latest load wins: an earlier
    /// one still running is cancelled.
    /// </summary>
    public async Task ReloadPendingBillsAsync()
    {
        // The earlier load is cancelled before the picker check, so a load still running when the
        // picker is hidden cannot fill the list afterwards.
        _billsCts?.Cancel();

        if (!ShowBillPicker || PendingBillsLoader is null)
        {
            PendingBills.Clear();
            OnPropertyChanged(nameof(HasPendingBills));
            // "Loading 1 bill…" must not survive the picker going away, or stay true
            // forever when the picker is hidden before the load finishes.
            IsLoadingBills = false;
            UpdateBillSummary();
            return;
        }

        var cts = new CancellationTokenSource();
        _billsCts = cts;
        IsLoadingBills = true;
        BillsNote = null;

        try
        {
            var bills = await PendingBillsLoader(LedgerId, cts.Token);

            // A newer load replaced this one while it ran; its result is dropped so it cannot
            // overwrite the newer list.
            if (cts.IsCancellationRequested)
                return;

            // What is already ticked - the operator may have ticked bills before the ledger resolved.
            var wasSelected = PendingBills
                .Where(b => b.IsSelected)
                .ToDictionary(
                    b => BillSettlement.Key(b.BillReference),
                    b => b.Applied);

            // What this voucher itself settled - kept even when its bill has no pending left
            // (a fully settled cheque is exactly the one whose ticks the operator must see).
            if (!_savedTicksApplied)
                foreach (var saved in _savedShares.Values)
                    wasSelected.TryAdd(BillSettlement.Key(saved.Reference), saved.Amount);

            var choices = new List<PendingBillChoice>();
            var seen = new HashSet<string>();

            foreach (var b in bills)
            {
                // A line settles the bills pending on the other side of the ledger: a Credit
                // line the party's Debit bills, a Debit line its Credit bills.
                if (b.PendingBalanceType == Side)
                    continue;

                var key = BillSettlement.Key(b.BillReference);

                // Keys are compared through BillSettlement.Key, so two rows whose references give
                // the same key are shown once, and only the first is kept.
                if (!seen.Add(key))
                    continue;

                // `b.PendingAmount` is the bill's LEDGER-wide pending. A bill this voucher
                // already settled (re)opens with its whole settled part added back, so the
                // operator's ticks survive a reload.
                var pending = b.PendingAmount + (_savedShares.TryGetValue(key, out var saved) ? saved.Amount : 0);

                choices.Add(new PendingBillChoice(
                    b.BillReference,
                    BillSettlement.Round2(pending),
                    b.PendingBalanceType,
                    b.BillDate,
                    b.DueDate,
                    b.OverdueDays,
                    b.Narration));
            }

            // A bill this voucher settled in full may not come back from the loader at all; it is
            // rebuilt from the saved share on the opposite side, so its tick can still be shown.
            foreach (var saved in _savedShares.Values.Where(s => !seen.Contains(BillSettlement.Key(s.Reference))))
            {
                choices.Add(new PendingBillChoice(
                    saved.Reference, saved.Amount,
                    Side == BalanceType.Debit ? BalanceType.Credit : BalanceType.Debit,
                    null, null, null, "settled by this voucher"));
            }

            // Oldest first, so the list reads in the order the bills are to be settled.
            var sortedChoices = BillSettlement.OldestFirst(choices.Select(c =>
                new OpenBill(c.BillReference, c.PendingAmount, c.BillDate, c.DueDate)))
                .Select(o => choices.First(c => c.BillReference == o.Reference))
                .ToList();

            try
            {
                // The flag is raised before the handlers are detached and the list refilled, so
                // setting IsSelected and Applied on the new choices does not run
                // OnBillChoiceChanged and rewrite the amount.
                _syncingBills = true;

                // Handlers are detached from the outgoing choices, so a late change on a bill no
                // longer shown cannot reach this line.
                foreach (var bill in PendingBills)
                    bill.Changed = null;

                PendingBills.Clear();

                foreach (var bill in sortedChoices)
                {
                    if (wasSelected.TryGetValue(BillSettlement.Key(bill.BillReference), out var applied) && applied > 0)
                    {
                        bill.IsSelected = true;
                        // The operator had a specific amount here (possibly partial); it is
                        // capped at what the bill still pends.
                        bill.Applied = Math.Min(applied, bill.PendingAmount);
                    }

                    // The handler is attached only after the restored tick and share are set, so
                    // restoring them is not treated as an operator edit.
                    bill.Changed = OnBillChoiceChanged;
                    PendingBills.Add(bill);
                }
            }
            finally
            {
                _syncingBills = false;
            }

            _savedTicksApplied = true;

            if (PendingBills.Count == 0)
            {
                BillsNote = "No pending bills for this ledger on the voucher date - type a reference, or choose Advance / On Account.";
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer load (or we are leaving the screen) - its own task will say.
            return;
        }
        catch (Exception ex)
        {
            if (!cts.IsCancellationRequested)
            {
                foreach (var bill in PendingBills)
                    bill.Changed = null;

                PendingBills.Clear();
            }

            BillsNote = $"Could not load the pending bills: {ex.Message}";
        }
        finally
        {
            // Only the load that is still current may turn the indicator off - otherwise an
            // abandoned task finishing late clears it out from under the one still running.
            if (ReferenceEquals(_billsCts, cts))
                IsLoadingBills = false;
        }

        OnPropertyChanged(nameof(HasPendingBills));
        UpdateBillSummary();
    }

    /// <summary>What the <b>other</b> ticked bills already hold of this line's amount.</summary>
    private decimal AppliedExcept(PendingBillChoice except)
        => BillSettlement.Round2(
            PendingBills.Where(b => b.IsSelected && !ReferenceEquals(b, except)).Sum(b => b.Applied));

    /// <summary>
    /// Keeps a bill's share and the line amount in step when the operator ticks a bill or
    /// types its share.
    /// </summary>
    private void OnBillChoiceChanged(PendingBillChoice bill, string property)
    {
        if (_syncingBills)
            return;

        // Read before any share changes, so the choice between following the bills and respecting
        // a typed amount rests on the amount as it was before this edit.
        var follow = AmountFollowsBills;

        _syncingBills = true;

        try
        {
            BillsNote = null;

            if (property == nameof(PendingBillChoice.IsSelected))
            {
                if (bill.IsSelected)
                {
                    // The newly ticked bill takes its share of what the amount leaves.
                    bill.Applied = BillSettlement.ShareForNewBill(bill.PendingAmount, Amount, AppliedExcept(bill), follow);

                    if (bill.Applied <= 0)
                    {
                        bill.IsSelected = false;
                        BillsNote = $"The amount ₹{Amount:N2} is already fully applied - raise the amount, or untick another bill first.";
                    }
                }
                else
                {
                    bill.Applied = 0;
                }
            }
            else
            {
                // The cell. Bounded by what the bill pends and by the amount not yet applied,
                // so the operator is shown it here.
                var entered = Math.Max(0, BillSettlement.Round2(bill.Applied));

                if (entered > bill.PendingAmount)
                {
                    entered = bill.PendingAmount;
                    BillsNote = $"{bill.BillReference} has only ₹{bill.PendingAmount:N2} pending.";
                }

                // While the amount follows the bills, the share is capped only by what the bill
                // pends, because the amount grows to match; otherwise it is also capped by what
                // the amount leaves.
                if (!follow)
                {
                    // For example, an amount of 1,000 with 700 on other bills leaves 300, so a
                    // typed 450 becomes 300.
                    var left = Math.Max(0, BillSettlement.Round2(Amount - AppliedExcept(bill)));

                    if (entered > left)
                    {
                        entered = left;
                        BillsNote = $"Limited to ₹{left:N2} - the rest of the amount is already applied to other bills.";
                    }
                }

                bill.Applied = entered;

                if (entered > 0 && !bill.IsSelected)
                    bill.IsSelected = true;

                if (entered <= 0 && bill.IsSelected)
                    bill.IsSelected = false;
            }

            // While the amount follows the bills, it becomes the sum of the ticked shares.
            if (follow)
            {
                var total = BillSettlement.Round2(
                    PendingBills.Where(b => b.IsSelected).Sum(b => b.Applied));

                // A total of zero clears the marker, so AmountFollowsBills falls back to "no
                // amount typed yet" and the next tick still drives the amount.
                _autoAmount = total > 0 ? total : null;

                // This assignment runs with the flag still raised, so OnAmountChanged keeps
                // _autoAmount and does not treat it as a hand-typed value.
                Amount = total;
            }
        }
        finally
        {
            _syncingBills = false;
        }

        UpdateBillSummary();
    }

    [RelayCommand]
    private void AutoPickOldestBills()
    {
        // Oldest-first allocation needs a positive amount to share out; with zero there is nothing
        // to place.
        if (Amount <= 0)
        {
            BillsNote = "Type the amount received / paid first, then pick the oldest bills.";
            return;
        }

        // Shares are looked up by exact reference below, so a bill whose reference is not returned
        // as-is gets no share and is unticked.
        var shares = BillSettlement.AllocateOldestFirst(PendingBills.Select(b =>
            new OpenBill(b.BillReference, b.PendingAmount, b.BillDate, b.DueDate)), Amount)
            .ToDictionary(s => s.Reference, s => s.Amount);

        _syncingBills = true;

        try
        {
            // After an auto-pick the amount is the operator's typed one, not something the ticks
            // wrote, so later ticks no longer change it.
            _autoAmount = null;
            BillsNote = null;

            foreach (var bill in PendingBills)
            {
                var applied = shares.TryGetValue(bill.BillReference, out var share) ? share : 0;

                bill.Applied = applied;
                bill.IsSelected = applied > 0;
            }
        }
        finally
        {
            _syncingBills = false;
        }

        UpdateBillSummary();
    }

    private IReadOnlyList<BillShare> TickedShares()
        => PendingBills.Where(b => b.IsSelected && b.Applied > 0)
            .Select(b => new BillShare(b.BillReference, BillSettlement.Round2(b.Applied)))
            .ToList();

    /// <summary>
    /// Explain the bill handling for the operator: a part-covered amount says exactly what
    /// was applied and what is kept as an advance.
    /// </summary>
    private void UpdateBillSummary()
    {
        if (!IsAgainstRef)
        {
            // This line has not been aimed at any bill. A screen that said otherwise would be
            // claiming a settlement nothing in this record makes.
            BillSummary = string.Empty;
            BillsOverApplied = false;
            return;
        }

        var shares = TickedShares();

        if (shares.Count == 0)
        {
            BillsOverApplied = false;

            // Nothing is ticked any more, so the references the ticks wrote go with them.
            if (!string.IsNullOrEmpty(AdvanceReference) && _savedTicksApplied)
                AdvanceReference = string.Empty;

            // The bill reference is cleared only while it still matches what the ticks wrote; a
            // reference the operator typed afterwards is left alone.
            if (_autoFilledReference is not null && BillReference == _autoFilledReference)
                BillReference = string.Empty;

            _autoFilledReference = null;
            BillSummary = PendingBills.Count > 0
                ? $"{PendingBills.Count} pending bill(s) - tick the ones this amount settles"
                : string.Empty;
            return;
        }

        var applied = BillSettlement.Round2(shares.Sum(s => s.Amount));
        var total = BillSettlement.Round2(Amount);
        // Over-application is only flagged, not corrected, so the operator can choose which share
        // or the amount to change.
        BillsOverApplied = applied > total;

        // Whatever the bills will not take comes back as an advance of its own.
        var advance = BillSettlement.Advance(shares, total);

        // Once generated, the advance reference is kept while any advance remains, so it stays the
        // same as the amount changes; it is removed when the bills take the whole amount.
        if (advance > 0 && string.IsNullOrWhiteSpace(AdvanceReference))
            AdvanceReference = BillSettlement.NewAdvanceReference(DateTime.Now, null);
        else if (advance <= 0 && !string.IsNullOrEmpty(AdvanceReference))
            AdvanceReference = string.Empty;

        // The line's reference follows the first ticked bill.
        if (!string.Equals(BillReference, shares[0].Reference, StringComparison.Ordinal))
            BillReference = shares[0].Reference;

        _autoFilledReference = shares[0].Reference;

        var summary = $"Applied ₹{applied:N2} of ₹{total:N2} to {shares.Count} bill(s)";

        if (BillsOverApplied)
            summary += $" - ₹{applied - total:N2} more than the line amount; lower a bill or raise the amount";
        else if (advance > 0)
            summary += $" · ₹{advance:N2} more than the bills is kept as Advance {AdvanceReference}";

        BillSummary = summary;
    }

    /// <summary>
    /// The bill allocations as the ledger expects them: one per ticked bill, plus an advance
    /// for what the bills do not take.
    /// </summary>
    public List<BillAllocationInput>? ToBillAllocations()
    {
        if (IsAgainstRef)
        {
            var ticked = TickedShares();

            if (ticked.Count > 0)
            {
                // The bills take their share and the rest of the amount is the party's
                // advance of its own.
                var allocations = ticked
                    .Select(s => new BillAllocationInput(BillRefType.AgainstReference, s.Reference.Trim(), s.Amount))
                    .ToList();

                // Uses the unrounded Amount, while the summary rounds it first; the figures can
                // differ only below the second decimal place.
                var advance = BillSettlement.Advance(ticked, Amount);

                if (advance > 0)
                {
                    // When the summary has not yet set a reference, a fresh one is made here and
                    // is not stored on the line, so it can differ each time this is called.
                    var reference = string.IsNullOrWhiteSpace(AdvanceReference)
                        ? BillSettlement.NewAdvanceReference(DateTime.Now, null)
                        : AdvanceReference.Trim();

                    allocations.Add(new BillAllocationInput(BillRefType.Advance, reference, advance));
                }

                return allocations;
            }
        }

        // Without ticked bills, even an Against Ref line falls back to the single typed reference
        // and amount.
        return ToTypedAllocation() is { } allocation ? [allocation] : null;
    }

    public BillAllocationInput? ToTypedAllocation()
    {
        BillRefType? type = BillRefKind switch
        {
            "New Ref" => BillRefType.NewReference,
            "Against Ref" => BillRefType.AgainstReference,
            "Advance" => BillRefType.Advance,
            "On Account" => BillRefType.OnAccount,
            _ => null,
        };

        // A kind with no allocation type, or a blank reference, gives no allocation at all.
        if (type is null || string.IsNullOrWhiteSpace(BillReference))
            return null;

        // The ledger caps monetary precision at 2dp, so the amount is rounded here.
        return new BillAllocationInput(
            type.Value,
            BillReference.Trim(),
            Math.Round(Amount, 2, MidpointRounding.AwayFromZero));
    }

    partial void OnLedgerIdChanged(Guid value)
    {
        OnPropertyChanged(nameof(ShowBillPicker));
        // Saved shares belong to the ledger they were settled on; they are dropped so they are not
        // added back to another ledger's bills.
        _savedShares.Clear();
        ClearTicks();
        // The reload is not awaited; it cancels any earlier load itself, and only the latest one
        // fills the list.
        _ = ReloadPendingBillsAsync();
    }

    partial void OnAmountChanged(decimal value)
    {
        // An amount typed by hand is the operator's own; it no longer follows the bills.
        if (!_syncingBills && _autoAmount is decimal auto && value != auto)
            _autoAmount = null;

        UpdateBillSummary();
    }

    partial void OnBillRefKindChanged(string value)
    {
        OnPropertyChanged(nameof(IsAgainstRef));
        OnPropertyChanged(nameof(ShowBillPicker));
        ClearTicks();
        _ = ReloadPendingBillsAsync();
    }
}
