using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Collections;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.RouteCollections;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One pending receipt inside a collector's card: a run sheet the collector has not handed over yet.
/// Ticking it is how the cashier says "I have your cash".
/// </summary>
public partial class PendingHandOverRow : ObservableObject
{
    private readonly Action _changed;

    public PendingHandOverRow(CollectorReceipt receipt, Action changed)
    {
        Receipt = receipt;
        _changed = changed;
    }

    public CollectorReceipt Receipt { get; }

    public string Text => $"{Receipt.Number} · {Receipt.Date:dd-MM-yyyy}";
    public string AmountText => "Rs. " + RouteCollectionRules.Money(Receipt.Total);

    [ObservableProperty]
    private bool _isTicked;

    /// <summary>
    /// Every tick change asks the screen to recount the ticked receipts and their total.
    /// </summary>
    partial void OnIsTickedChanged(bool value) => _changed();
}

/// <summary>One collector's card: who they are, what they are holding, and the slips to tick off.</summary>
public sealed class CollectorCard
{
    public CollectorCard(CollectorSummary s, Action changed)
    {
        Summary = s;
        foreach (var r in s.Pending) Pending.Add(new PendingHandOverRow(r, changed));
    }

    public CollectorSummary Summary { get; }
    public ObservableCollection<PendingHandOverRow> Pending { get; } = new();

    public string Name => Summary.Collector;

    public string Figures =>
        $"{Summary.Receipts} receipt(s) · collected Rs. {RouteCollectionRules.Money(Summary.Collected)} · handed over Rs. {RouteCollectionRules.Money(Summary.HandedOver)}";

    /// <summary>"With &lt;collector&gt;: Rs. 1,400.00 (oldest 02-08-2026)" - or that there is nothing outstanding.</summary>
    public string PendingText => Summary.PendingAmount > 0
        ? $"With {Summary.Collector}: Rs. {RouteCollectionRules.Money(Summary.PendingAmount)}" +
          (Summary.OldestPending is { } d ? $" (oldest {d:dd-MM-yyyy})" : string.Empty)
        : "Nothing pending";

    /// <summary>
    /// Cards with nothing pending report false, matching PendingText's "Nothing pending".
    /// </summary>
    public bool HasPending => Summary.PendingAmount > 0;
}

/// <summary>
/// "Who has my money, and has it actually arrived?" - every collector's outstanding cash, with the
/// tick-off that records a handover.
/// </summary>
public partial class CollectionsBySalesmanViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private int _loadVersion;

    public CollectionsBySalesmanViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        // The period starts as today only, From equal to To.
        _to = DateOnly.FromDateTime(DateTime.Today);
        _from = _to;
        _receivedBy = settings.Get<string>("CurrentUserFullName")
            ?? string.Empty;
    }

    /// <summary>Who is allowed to say the money has actually arrived - the cashier and the accountant.</summary>
    public bool CanHandOver => UserRights.Has(_settings, "Vouchers.Approve");

    public ObservableCollection<CollectorCard> Collectors { get; } = new();

    [ObservableProperty] private DateOnly _from;
    [ObservableProperty] private DateOnly _to;

    /// <summary>The person receiving the money; starts as the current user.</summary>
    [ObservableProperty] private string _receivedBy;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isPosting;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private string _totalsText = string.Empty;
    [ObservableProperty] private string _selectedText = "Nothing ticked";
    [ObservableProperty] private bool _canMarkReceived;

    /// <summary>Tells collectors who marks their cash as received.</summary>
    public string CollectorNote => "Hand the cash to the cashier / accountant - they mark it received here.";

    /// <summary>
    /// With no company chosen this is Guid.Empty, which LoadAsync refuses before calling the
    /// server.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

    /// <summary>
    /// A blank or whitespace-only name disables Mark received.
    /// </summary>
    partial void OnReceivedByChanged(string value) => Recalc();

    /// <summary>
    /// Posting disables Mark received, and its end enables the button again.
    /// </summary>
    partial void OnIsPostingChanged(bool value) => Recalc();

    private static CollectorReceipt ToReceipt(RouteCollectionSummaryDto r) =>
        new(r.Id, r.Number, r.CollectionDate, r.CollectorName, r.Status, r.TotalAmount, r.HandedOverAmount);

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }
        if (From > To) { ErrorMessage = "The From date is after the To date."; return; }

        // Each load takes a new version; a load that finishes after a newer one has started must
        // not replace its cards, error or spinner, so every write below checks this number.
        var version = ++_loadVersion;
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Every receipt in the chosen period, so the "Collected" total agrees with Run Sheets for the same dates.
            var period = await RouteCollectionApis.RouteCollectionsAsync(_client.HttpClient, CompanyId, From, To);

            // The backlog behind it: receipts still in the Collected state from a year before To.
            var history = await RouteCollectionApis.RouteCollectionsAsync(
                _client.HttpClient, CompanyId, To.AddDays(-366), To, null, "Collected");

            // Staleness guard: a newer load has started.
            if (version != _loadVersion) return;

            var summaries = CollectorSummaries.Summarise(period.Select(ToReceipt), history.Select(ToReceipt));

            Collectors.Clear();
            // New cards start with nothing ticked, so any earlier ticks are dropped on every
            // reload.
            foreach (var s in summaries) Collectors.Add(new CollectorCard(s, Recalc));

            var (collected, handedOver, outstanding) = CollectorSummaries.Totals(summaries);
            TotalsText = summaries.Count == 0
                ? "No line receipts in this period."
                : $"Collected Rs. {RouteCollectionRules.Money(collected)} · handed over Rs. {RouteCollectionRules.Money(handedOver)} · still with collectors Rs. {RouteCollectionRules.Money(outstanding)}";
        }
        catch (Exception ex)
        {
            if (version == _loadVersion) ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            if (version == _loadVersion) IsLoading = false;
            // Recalc runs even for a superseded load, because the cards may already have been
            // replaced and the ticked count must match them.
            Recalc();
        }
    }

    private IEnumerable<PendingHandOverRow> Ticked =>
        Collectors.SelectMany(c => c.Pending).Where(p => p.IsTicked);

    /// <summary>Keeps "N receipt(s) ticked · Rs...." and the Mark-received button in step with the ticks.</summary>
    private void Recalc()
    {
        var ticked = Ticked.ToList();

        SelectedText = ticked.Count == 0
            ? "Nothing ticked"
            : $"{ticked.Count} receipt(s) ticked · Rs. {RouteCollectionRules.Money(Math.Round(ticked.Sum(t => t.Receipt.Total), 2, MidpointRounding.AwayFromZero))}";

        // All four conditions must hold: the right, no post in progress, at least one tick and a
        // receiver's name.
        CanMarkReceived = CanHandOver && !IsPosting && ticked.Count > 0 && !string.IsNullOrWhiteSpace(ReceivedBy);
    }

    [RelayCommand]
    public async Task MarkReceivedAsync()
    {
        // CanMarkReceived is recomputed here rather than trusted, because rights or ticks may have
        // changed since the last Recalc.
        Recalc();
        if (!CanMarkReceived)
        {
            ErrorMessage = CanHandOver
                ? "Tick the receipts handed over and enter who received them."
                : "Only a cashier / accountant can mark cash received.";
            return;
        }

        // The list is copied before posting, so ticks changed while the loop awaits do not alter
        // what is sent.
        var ticked = Ticked.Select(t => t.Receipt).ToList();

        IsPosting = true;
        ErrorMessage = null;
        var done = 0;
        try
        {
            // Receipts are posted one at a time and a failure stops the loop, so earlier receipts
            // stay handed over and "done" counts them for the error message.
            foreach (var r in ticked)
            {
                // The full receipt total is sent as the handed-over amount; a partial handover
                // cannot be entered here.
                await RouteCollectionApis.HandOverRouteCollectionAsync(
                    _client.HttpClient, CompanyId, r.Id, ReceivedBy.Trim(), r.Total,
                    string.IsNullOrWhiteSpace(Note) ? null : Note.Trim());
                done++;
            }

            StatusMessage = $"{done} receipt(s) marked received by {ReceivedBy.Trim()}.";
            Note = string.Empty;
        }
        catch (Exception ex)
        {
            // With nothing posted only the error is shown; otherwise the count says how many went
            // through before it failed.
            ErrorMessage = (done > 0 ? $"{done} of {ticked.Count} marked received, then: " : string.Empty)
                           + ErpApi.Friendly(ex);
        }
        finally
        {
            IsPosting = false;
            // Reloading after success or failure shows what the server now holds, including the
            // receipts already handed over before a failure, and clears the ticks.
            var postError = ErrorMessage;
            await LoadAsync();
            if (postError is not null) ErrorMessage = postError;
        }
    }

    /// <summary>Ticks or unticks every pending receipt in one collector's card.</summary>
    public void TickAllOf(CollectorCard card, bool value)
    {
        foreach (var p in card.Pending) p.IsTicked = value;
    }
}
