using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Application.Features.Ledgers.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One additional-expense row on the manufacture voucher: a Ledger plus an optional
/// percentage of the voucher's net cost. Typing a percentage fills the Amount as
/// percentage-of-net-cost, rounded to 2 decimals; the Amount stays editable afterwards.
/// </summary>
public partial class MfgExpenseModel : ObservableObject
{
    private LedgerDto? _ledger;
    [ObservableProperty] private decimal? _percentage;
    [ObservableProperty] private decimal _amount;

    public IEnumerable<LedgerDto>? LedgerChoices { get; set; }

    /// <summary>
    /// Live voucher net cost, injected by the owning view model — the base the Percentage
    /// shortcut is applied against.
    /// </summary>
    public Func<decimal>? NetCostProvider { get; set; }

    /// <summary>Resolved ledger — what gets submitted.</summary>
    public Guid LedgerId { get; private set; }

    /// <summary>
    /// Null writes are ignored while a ledger is held, and the notice is re-raised later on the UI
    /// thread to restore the picker's display.
    /// </summary>
    public LedgerDto? Ledger
    {
        get => _ledger;
        set
        {
            if (value is null)
            {
                if (_ledger is not null)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(Ledger)));
                return;
            }

            if (SetProperty(ref _ledger, value)) LedgerId = value.Id;
        }
    }

    /// <summary>
    /// The only path that can clear the ledger, leaving LedgerId as Guid.Empty.
    /// </summary>
    public void SetLedger(LedgerDto? l)
    {
        _ledger = l;
        LedgerId = l?.Id ?? Guid.Empty;
        OnPropertyChanged(nameof(Ledger));
    }

    /// <summary>
    /// Fills Amount only when both a percentage and a net-cost source exist; clearing the
    /// percentage leaves Amount as it was. Example: net cost 1234.50 at 5% gives 61.725, stored as
    /// 61.73.
    /// </summary>
    partial void OnPercentageChanged(decimal? value)
    {
        if (value is null || NetCostProvider is null) return;
        // Rounded explicitly to 2dp.
        Amount = Math.Round(NetCostProvider() * value.Value / 100m, 2, MidpointRounding.AwayFromZero);
    }
}
