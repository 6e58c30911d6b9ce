using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One credit-sale tender line: the account (+ optional memo) applied to the
/// current invoice, plus the "Pick" panel that lists sales-order slips.
///
/// Search:
/// - no text                          -> most recent slips;
/// - >= 6 letters, no digits          -> name search;
/// - otherwise                        -> document search, as an
///   automation-code search when it holds >= 5 digits.
/// </summary>
public partial class CreditTenderSlot : ViewModelBase
{
    private readonly Func<CreditTenderSlot, Task> _onPick;

    /// <param name="accountSource">Account text.</param>
    public CreditTenderSlot(Func<CreditTenderSlot, Task> onPick, string? accountSource = null)
    {
        _onPick = onPick;
        // Null becomes "" so the bound account text is never null.
        AccountSource = accountSource ?? "";
        Memo = "";

        OpenPickerCommand = new AsyncRelayCommand(OpenPickerAsync);
        SearchChoicesCommand = new AsyncRelayCommand(SearchChoicesAsync);
        ClosePickerCommand = new RelayCommand(ClosePicker);
        PickCommand = new AsyncRelayCommand<CreditChoice?>(PickAsync);
    }

    /// <summary>Account text.</summary>
    [ObservableProperty]
    private string accountSource = "";

    /// <summary>Text applied to the invoice.</summary>
    [ObservableProperty]
    private string info = "Please select customer and quantities before selecting a payment mode";

    [ObservableProperty]
    private bool isPicking;

    [ObservableProperty]
    private string? pickSearch;

    /// <summary>Picker body: a single centered message — initial prompt,
    /// searching, or no-results.</summary>
    [ObservableProperty]
    private string pickBody = "Click Find to load the sales-order slips.";

    public bool HasChoices => Choices.Count > 0;
    public ObservableCollection<CreditChoice> Choices { get; } = new();
    public string Memo { get; set; }

    /// <summary>The slip last picked in the panel, for the pick callback to apply.</summary>
    public CreditChoice? PickedSlip { get; private set; }

    public IAsyncRelayCommand? OpenPickerCommand { get; }
    public IAsyncRelayCommand? SearchChoicesCommand { get; }
    public IRelayCommand? ClosePickerCommand { get; }
    public IRelayCommand<CreditChoice?>? PickCommand { get; }

    private async Task OpenPickerAsync()
    {
        // The Pick button toggles: a second press closes the panel and clears the list instead of
        // searching again.
        if (IsPicking)
        {
            ClosePicker();
            return;
        }
        IsPicking = true;
        await SearchChoicesAsync();
    }

    /// <summary>
    /// In-place search refresh (the Find button and the search box's
    /// Enter): repopulates Choices without toggling the picker.
    /// </summary>
    private Task SearchChoicesAsync() => RunAsync(async () =>
    {
        PickBody = "Searching…";
        // Trimmed so that whitespace alone counts as empty and shows the recent slips.
        var s = (PickSearch ?? "").Trim();
        IReadOnlyList<CreditOrderChoice> rows;
        if (s.Length == 0)
        {
            rows = await CreditTenderSearch.RecentAsync();
        }
        else
        {
            // Name search needs at least six letters and no digit at all; "Smith" has five letters
            // and so goes to document search.
            bool alphaOnly = s.Any(char.IsLetter)
                && !s.Any(char.IsDigit)
                && s.Count(char.IsLetter) >= 6;
            // Any five digits anywhere turn on the automation-code flag; "AB12345" qualifies,
            // "A1234" does not.
            bool digitsOnly = s.Any(char.IsDigit) && s.Count(char.IsDigit) >= 5;

            rows = alphaOnly
                ? await CreditTenderSearch.SearchByNameAsync(s)
                : await CreditTenderSearch.SearchByDocumentAsync(
                    s,
                    automationCode: digitsOnly);
        }

        Choices.Clear();
        foreach (var r in rows)
        {
            Choices.Add(new CreditOrderChoice(
                r.BillId,
                r.Title,
                r.Slip,
                r.OrderNo,
                r.Name,
                r.Debit,
                r.Lines,
                r.Notes,
                PickChoice));
        }
        // HasChoices is computed from Choices, so its change must be raised after each refill.
        OnPropertyChanged(nameof(HasChoices));
        // An empty body hides the message once rows are shown.
        PickBody = rows.Count > 0
            ? ""
            : "No sales-orders found for your query.";
    }, report: false);

    /// <summary>Row click: applies the slip through PickAsync.</summary>
    private void PickChoice(CreditOrderChoice? slip) => _ = PickAsync(slip);

    /// <summary>
    /// Closes the panel first, so a null slip simply dismisses it.
    /// </summary>
    private async Task PickAsync(CreditChoice? slip)
    {
        IsPicking = false;
        if (slip == null) return;
        PickedSlip = slip;
        try
        {
            await _onPick(this);
        }
        catch (Exception ex)
        {
            // Fire-and-forget: the exception must never escape.
            Log(ex, "CreditTenderSlot.PickAsync");
            // Reopens the panel after a failed pick so the user can choose again.
            IsPicking = true;
        }
    }

    private void ClosePicker()
    {
        IsPicking = false;
        // Clearing on close means the next open always shows a fresh search.
        Choices.Clear();
        OnPropertyChanged(nameof(HasChoices));
    }
}

/// <summary>
/// Pick-panel row for a sales-order slip.
/// </summary>
public partial class CreditOrderChoice : CreditChoice
{
    /// <summary>
    /// Exposes Debit unchanged under another name for binding.
    /// </summary>
    public string DebitRaw => Debit;
    public string? Notes { get; }
}
