using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The End-of-day cash count - the denomination sheet. Count every note and coin in the drawer,
/// and the total is compared with the closing cash the day's books say should be there.
/// It loads the day's closing cash and any count already saved for the selected date.
/// </summary>
public partial class EodDenominationViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    // The auto-fill flag: setting every note and coin at once must not re-total on each one.
    private bool _filling;
    private int _loadVersion;

    [ObservableProperty] private DateOnly _date = DateOnly.FromDateTime(DateTime.Today);
    [ObservableProperty] private int _notes2000;
    [ObservableProperty] private int _notes500;
    [ObservableProperty] private int _notes200;
    [ObservableProperty] private int _notes100;
    [ObservableProperty] private int _notes50;
    [ObservableProperty] private int _notes20;
    [ObservableProperty] private int _notes10;
    [ObservableProperty] private int _notes5;
    [ObservableProperty] private int _coins2;
    [ObservableProperty] private int _coins1;
    [ObservableProperty] private decimal _totalDenominationAmount;
    [ObservableProperty] private decimal _systemClosingCash;
    [ObservableProperty] private decimal _difference;
    [ObservableProperty] private string _remarks = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _matchText = string.Empty;
    [ObservableProperty] private string? _lastSavedText;
    [ObservableProperty] private bool _isLoading;

    public EodDenominationViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    /// <summary>Raised when the modal asks to close.</summary>
    public event Action? RequestClose;

    /// <summary>
    /// Guid.Empty means no company is open; load and save both stop on it.
    /// </summary>
    private Guid CompanyId =>
        _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

    /// <summary> the date field in the modal - the calendar's date of the day.</summary>
    public DateTimeOffset? DatePicked
    {
        // The calendar binds it through DateConverters.OffsetToDateTime; the date is given midnight
        // and the local offset, and the setter keeps only the calendar date.
        get => new DateTimeOffset(Date.ToDateTime(TimeOnly.MinValue));
        set { if (value is { } d) Date = DateOnly.FromDateTime(d.Date); }
    }

    /// <summary>Open on a day - today by default - loading that day's count.</summary>
    public Task InitializeAsync(DateOnly? date = null)
    {
        // A new date is not loaded here: setting Date runs OnDateChanged, which starts the load
        // itself, and loading here as well would fetch the same day twice.
        if (date is { } d && d != Date)
        {
            Date = d;
            return Task.CompletedTask;
        }
        return LoadClosingCashAsync();
    }

    /// <summary>
    /// The day's closing cash from the books, and any count already saved against it. A day
    /// with no count yet comes back with the drawer's expectation and empty counters.
    /// </summary>
    [RelayCommand]
    public async Task LoadClosingCashAsync()
    {
        if (CompanyId == Guid.Empty) { StatusMessage = "Open a company first."; return; }

        // Each load takes a new version; a reply that comes back after a newer load has started is
        // dropped, so switching dates quickly never shows an older day's figures.
        var version = ++_loadVersion;
        IsLoading = true;
        StatusMessage = "Getting the day's closing cash...";

        try
        {
            var daybook = await _client.Reports.GetCashDaybookAsync(CompanyId, Date);
            if (version != _loadVersion) return;

            SystemClosingCash = daybook.ClosingCash;
            Fill(daybook.Denomination);
            StatusMessage = daybook.Denomination is null
                ? $"Closing cash in the books: ₹{SystemClosingCash:N2}. Count the drawer and enter the notes and coins."
                : "The count saved for this day is shown - change it and save again if needed.";
        }
        catch (Exception ex)
        {
            if (version == _loadVersion)
                StatusMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            // Only the newest load clears the busy flag, so an older load finishing first cannot
            // hide the spinner while a newer one is still running.
            if (version == _loadVersion) IsLoading = false;
        }
    }

    private void Fill(CashDenominationDto? d)
    {
        // Each counter setter calls CalculateTotal; the flag holds those calls back until all ten
        // are set, and one total runs at the end.
        _filling = true;
        Notes2000 = d?.Notes2000 ?? 0;
        Notes500 = d?.Notes500 ?? 0;
        Notes200 = d?.Notes200 ?? 0;
        Notes100 = d?.Notes100 ?? 0;
        Notes50 = d?.Notes50 ?? 0;
        Notes20 = d?.Notes20 ?? 0;
        Notes10 = d?.Notes10 ?? 0;
        Notes5 = d?.Notes5 ?? 0;
        Coins2 = d?.Coins2 ?? 0;
        Coins1 = d?.Coins1 ?? 0;
        Remarks = d?.Remarks ?? string.Empty;
        LastSavedText = d?.LastUpdatedUtc is { } when
            ? $"Last saved {when.ToLocalTime():dd-MMM-yyyy hh:mm tt}" : null;
        _filling = false;
        // Runs only after the flag is cleared, because CalculateTotal returns early while _filling
        // is set.
        CalculateTotal();
    }

    /// <summary>
    /// Recount the drawer from the denominations in hand. The match or mismatch band beside it
    /// changes the moment the total does, which is the whole point of counting.
    /// </summary>
    public void CalculateTotal()
    {
        if (_filling) return;

        TotalDenominationAmount =
            Notes2000 * 2000m + Notes500 * 500m + Notes200 * 200m + Notes100 * 100m + Notes50 * 50m +
            Notes20 * 20m + Notes10 * 10m + Notes5 * 5m + Coins2 * 2m + Coins1 * 1m;

        // A positive value is excess over the books, a negative one is short; the short text shows
        // it as a positive amount.
        Difference = TotalDenominationAmount - SystemClosingCash;
        MatchText = Difference == 0
            ? "Matched"
            : Difference > 0 ? $"Excess ₹{Difference:N2}" : $"Short ₹{-Difference:N2}";
    }

    /// <summary>
    /// Count the closing cash straight out as notes and coins, largest first - the starting
    /// point when the drawer actually holds the books' figure. The user corrects it from there.
    /// </summary>
    [RelayCommand]
    public void AutoFill()
    {
        // Paise are dropped and a negative closing cash counts as zero, so a figure of ₹-50 fills
        // every counter with zero.
        var remaining = Math.Max(0m, Math.Floor(SystemClosingCash));
        var counts = new int[Faces.Length];
        for (var i = 0; i < Faces.Length; i++)
        {
            // Greedy split, largest first: ₹2,787 gives 1×2000, 1×500, 1×200, 1×50, 1×20, 1×10,
            // 1×5 and 1×2, with a remainder of 0.
            counts[i] = (int)Math.Floor(remaining / Faces[i].Value);
            remaining -= counts[i] * Faces[i].Value;
        }

        // counts follows the Faces order, so the index for each counter below must stay in step
        // with that array.
        _filling = true;
        Notes2000 = counts[0];
        Notes500 = counts[1];
        Notes200 = counts[2];
        Notes100 = counts[3];
        Notes50 = counts[4];
        Notes20 = counts[5];
        Notes10 = counts[6];
        Notes5 = counts[7];
        Coins2 = counts[8];
        Coins1 = counts[9];
        _filling = false;
        CalculateTotal();
        StatusMessage = "Filled from the closing cash - correct the counts to what is in the drawer.";
    }

    [RelayCommand]
    public void Reset()
    {
        // Clearing counters and remarks leaves SystemClosingCash as loaded, so the band shows the
        // whole closing cash as short.
        Fill(null);
        StatusMessage = "Counts cleared.";
    }

    /// <summary>
    /// Save the day's count. A mismatch is allowed, because a till that is off in balance has to
    /// be recordable somewhere - the gap is stored beside the count.
    /// </summary>
    [RelayCommand]
    public async Task SaveDenominationAsync()
    {
        if (CompanyId == Guid.Empty) { StatusMessage = "Open a company first."; return; }
        // Recomputes first so the count and the closing cash sent are what the screen shows, even
        // if a fill left the total stale.
        CalculateTotal();
        IsLoading = true;
        StatusMessage = "Saving the cash count...";

        try
        {
            var dto = new SaveCashDenominationDto(
                Date,
                Notes2000, Notes500, Notes200, Notes100, Notes50, Notes20, Notes10, Notes5,
                Coins2, Coins1,
                SystemClosingCash,
                string.IsNullOrWhiteSpace(Remarks) ? null : Remarks.Trim());

            var saved = await ErpApi.PostAsync<CashDenominationDto>(
                _client.HttpClient, $"api/v1/companies/{CompanyId}/reports/cash-daybook/denominations", dto);
            LastSavedText = saved.LastUpdatedUtc is { } when
                ? $"Last saved {when.ToLocalTime():dd-MMM-yyyy hh:mm tt}" : "Saved";
            // The match text comes from the server's reply, not from the local Difference.
            StatusMessage = saved.IsMatched
                ? $"Saved. The drawer matches the books (₹{saved.TotalAmount:N2})."
                : $"Saved. Difference of ₹{saved.Difference:N2} recorded - note the reason in Remarks.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Not saved: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    partial void OnDateChanged(DateOnly value)
    {
        // DatePicked is computed from Date, so its change has to be raised by hand for the
        // calendar to refresh.
        OnPropertyChanged(nameof(DatePicked));
        // Fire-and-forget: the load writes its own errors to StatusMessage and never throws, so
        // the discarded task loses nothing.
        _ = LoadClosingCashAsync();
    }

    partial void OnNotes2000Changed(int value) => CalculateTotal();
    partial void OnNotes500Changed(int value) => CalculateTotal();
    partial void OnNotes200Changed(int value) => CalculateTotal();
    partial void OnNotes100Changed(int value) => CalculateTotal();
    partial void OnNotes50Changed(int value) => CalculateTotal();
    partial void OnNotes20Changed(int value) => CalculateTotal();
    partial void OnNotes10Changed(int value) => CalculateTotal();
    partial void OnNotes5Changed(int value) => CalculateTotal();
    partial void OnCoins2Changed(int value) => CalculateTotal();
    partial void OnCoins1Changed(int value) => CalculateTotal();

    /// <summary>Every denomination with its face value, largest first, in the Auto Fill order.</summary>
    private static readonly (string Name, decimal Value)[] Faces =
    {
        ("Notes2000", 2000m),  ("Notes500", 500m),
        ("Notes200", 200m),    ("Notes100", 100m),
        ("Notes50", 50m),      ("Notes20", 20m),
        ("Notes10", 10m),      ("Notes5", 5m),
        ("Coins2", 2m),       ("Coins1", 1m),
    };
}
