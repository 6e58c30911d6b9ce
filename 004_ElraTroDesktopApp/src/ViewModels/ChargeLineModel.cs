/*
 * Holds one charge row's ledger, amount and narration for binding, keeping LedgerId in step with
 * the chosen ledger.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Application.Features.Ledgers.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class ChargeLineModel : ObservableObject
{
    private LedgerDto? _ledger;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private string? _narration;

    public IEnumerable<LedgerDto>? LedgerChoices { get; set; }

    /// <summary>Resolved ledger — what gets submitted.</summary>
    public Guid LedgerId { get; private set; }

    public LedgerDto? Ledger
    {
        get => _ledger;
        set
        {
            // A null from the binding never clears the ledger; when one was already set, a
            // deferred change notification makes the control read the kept ledger back.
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
    /// Unlike the setter, accepts null, which resets LedgerId to Guid.Empty.
    /// </summary>
    public void SetLedger(LedgerDto? l)
    {
        _ledger = l;
        LedgerId = l?.Id ?? Guid.Empty;
        OnPropertyChanged(nameof(Ledger));
    }
}
