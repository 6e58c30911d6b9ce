using System.Collections.ObjectModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Returns;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One credit note or exchange slip being quoted on a bill, looked up by its number through
/// <c>api/v1/companies/{company}/credit-references/lookup</c>.
/// </summary>
public partial class CreditTenderSlot : ObservableObject
{
    public CreditTenderSlot(CreditReferenceKind kind) => Kind = kind;

    public CreditReferenceKind Kind { get; }

    /// <summary>What this slot is called on the screen: "Sales return" or "Exchange".</summary>
    public string Label => Kind == CreditReferenceKind.Exchange ? "Exchange" : "Sales return";

    /// <summary>Prompt text for the number box - it tells you which number this slot is looking for.</summary>
    public string Watermark => Kind == CreditReferenceKind.Exchange
        ? "Exchange no. - or Find to pick"
        : "Credit note no. - or Find to pick";

    /// <summary>Raised when <see cref="Amount"/> or <see cref="Reference"/> changes.</summary>
    public event Action? Changed;

    [ObservableProperty] private string _number = string.Empty;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private CreditReferenceDto? _reference;
    [ObservableProperty] private string? _info;
    [ObservableProperty] private bool _isLooking;
    [ObservableProperty] private bool _isPicking;

    /// <summary>The credit notes or exchanges still left that could be used - fills the picker.</summary>
    public ObservableCollection<CreditChoice> Choices { get; } = new();

    /// <summary>What is left to settle on the bill, for the default amount and the cap. Set by <see cref="FindAsync"/>.</summary>
    private Func<decimal> _stillNeeded = () => 0m;

    /// <summary>The picker's search box.</summary>
    [ObservableProperty] private string _pickSearch = string.Empty;

    /// <summary>Kept from the last <see cref="FindAsync"/> so the picker can run its own searches.</summary>
    private IElraTroClient? _client;
    private Guid _companyId;
    private Action? _afterUse;

    /// <summary>What is left on it to use; 0 while none is on the slot.</summary>
    public decimal Available => Reference?.Available ?? 0m;

    public bool HasReference => Reference != null;

    public bool HasChoices => Choices.Count > 0;

    /// <summary>Typing a new number puts back the one that was looked up.</summary>
    partial void OnNumberChanged(string value)
    {
        // Only a number that differs from the looked-up one, ignoring case and surrounding spaces,
        // clears the slot, so setting the box to the same number (as Pick does) keeps the
        // reference and amount.
        if (Reference is not null && !string.Equals(Reference.Number, value?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Reference = null;
            Amount = 0;
            Info = null;
        }
    }

    /// <summary>
    /// Changed fires for every amount edit so the bill can recompute what is still needed.
    /// </summary>
    partial void OnAmountChanged(decimal value) => Changed?.Invoke();

    partial void OnReferenceChanged(CreditReferenceDto? value)
    {
        OnPropertyChanged(nameof(Available));
        OnPropertyChanged(nameof(HasReference));
        Changed?.Invoke();
    }

    /// <summary>Back to empty.</summary>
    public void Reset()
    {
        // Clearing Number first lets OnNumberChanged run while a reference is still set;
        // Reference, Amount and Info are then cleared explicitly anyway.
        Number = string.Empty;
        Reference = null;
        Amount = 0;
        Info = null;
        PickSearch = string.Empty;
        IsPicking = false;
        Choices.Clear();
        OnPropertyChanged(nameof(HasChoices));
    }

    /// <summary>
    /// Looks the typed number up (Enter in the number box). With nothing typed, or when the number
    /// is not found, the unused ones are offered to pick from instead.
    /// </summary>
    /// <param name="afterUse">Called once a number is on the slot.</param>
    public async Task FindAsync(IElraTroClient client, Guid companyId,
        Func<decimal> stillNeeded, Action? afterUse = null)
    {
        // Kept so the picker's own Search and Pick can reach the server and apply the same cap
        // later without being passed these again.
        _client = client;
        _companyId = companyId;
        _stillNeeded = stillNeeded;
        _afterUse = afterUse;

        var number = Number?.Trim();
        if (string.IsNullOrEmpty(number))
        {
            // Nothing typed: there is nothing to look up, so offer all of them - still left to use.
            PickSearch = string.Empty;
            // Returns without touching Reference or Amount, so a number already on the slot stays
            // until one is picked.
            await LoadChoicesAsync(search: null);
            return;
        }

        IsLooking = true;
        try
        {
            var found = await ErpApi.GetAsync<CreditReferenceDto>(client.HttpClient,
                $"api/v1/companies/{companyId}/credit-references/lookup" +
                $"?kind={Kind}&number={Uri.EscapeDataString(number)}");
            // Only a 404 falls through to the partial-match picker; any other failure clears the
            // slot and shows the message instead.
            Use(found);
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            Reference = null;
            Amount = 0;

            // The number didn't match one exactly - it may match one that is only partly typed,
            // so offer those rather than sending the clerk away empty-handed.
            PickSearch = number;
            // The partial list comes from LoadChoicesAsync, which sets its own Info; this message
            // only replaces it when nothing matched.
            await LoadChoicesAsync(number);
            if (Choices.Count == 0)
            {
                Info = $"No unused {Label.ToLowerInvariant()} matches \"{number}\" - check the number, " +
                       $"or clear the box and press Find to see them all.";
            }
        }
        catch (Exception ex)
        {
            Reference = null;
            Amount = 0;
            Info = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLooking = false;
        }
    }

    /// <inheritdoc cref="FindAsync(IElraTroClient, Guid, Func{decimal}, Action?)"/>
    public Task LookupAsync(IElraTroClient client, Guid companyId, decimal stillNeeded)
        => FindAsync(client, companyId, () => stillNeeded);

    /// <summary>The Choose list's own Search - goes back for it, narrowed by what is typed there.</summary>
    [RelayCommand]
    public Task SearchChoicesAsync() => LoadChoicesAsync(PickSearch);

    /// <summary>Closes the list without picking anything.</summary>
    [RelayCommand]
    public void ClosePicker() => IsPicking = false;

    /// <summary>
    /// One of the choices: set the number box and put the number on the slot through the same path
    /// a typed number takes (default amount, balance line).
    /// </summary>
    [RelayCommand]
    public void Pick(CreditChoice? choice)
    {
        // A null choice from the command parameter is ignored.
        if (choice is null) return;
        Number = choice.Reference.Number;
        Use(choice.Reference);
        IsPicking = false;
    }

    /// <summary>
    /// Goes back for the notes or exchanges - all that are still left, narrowed by the search text -
    /// and shows them to choose from.
    /// </summary>
    private async Task LoadChoicesAsync(string? search)
    {
        // Before the first FindAsync there is no client, so the picker's Search does nothing.
        if (_client is null) return;
        IsLooking = true;
        try
        {
            var query = $"api/v1/companies/{_companyId}/credit-references?kind={Kind}";
            if (!string.IsNullOrWhiteSpace(search))
                query += "&search=" + Uri.EscapeDataString(search.Trim());

            var left = await ErpApi.GetAsync<List<CreditReferenceDto>>(_client.HttpClient, query);
            // The list is replaced rather than merged, so each search shows only the server's
            // latest answer; HasChoices is raised by hand because the collection changing does not
            // notify it.
            Choices.Clear();
            foreach (var item in left)
                Choices.Add(new CreditChoice(item));
            OnPropertyChanged(nameof(HasChoices));

            IsPicking = true;
            Info = left.Count == 0
                ? string.IsNullOrWhiteSpace(search)
                    ? $"There is no unused {Label.ToLowerInvariant()} right now."
                    : $"No unused {Label.ToLowerInvariant()} matches \"{search.Trim()}\"."
                : $"{left.Count} unused - click one to use it on this bill.";
        }
        catch (Exception ex)
        {
            Info = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLooking = false;
        }
    }

    private void Use(CreditReferenceDto found)
    {
        Reference = found;
        // A reference with nothing left stays on the slot so its usage or problem can be shown,
        // but the amount is forced to 0 and afterUse is not called.
        if (found.Available <= 0)
        {
            Amount = 0;
            Info = found.Problem ??
                   $"{Label} {found.Number} is already fully used" +
                   (found.Usages.Count > 0 ? $" (on {string.Join(", ", found.Usages.Select(u => u.VoucherNumber))})." : ".");
            return;
        }

        // Hide the picker that was just used - it's no longer needed.
        IsPicking = false;

        // Default amount: what this number can settle, capped to whatever is left on the bill.
        Amount = Math.Round(Math.Max(0m, Math.Min(found.Available, _stillNeeded())),
            2, MidpointRounding.AwayFromZero);

        var head = $"{Label} {found.Number} of {found.Date:dd-MM-yyyy}";
        var who = found.CustomerName is { } name ? " · " + name : "";
        Info = $"{head}{who} · value ₹{found.Amount:N2}, left ₹{found.Available:N2}" +
               (found.Available > Amount ? $" · ₹{found.Available - Amount:N2} stays for another bill" : "");
        _afterUse?.Invoke();
    }

    /// <summary>The problem line for this reference, or null when it is fine.</summary>
    public string? Problem()
    {
        if (Amount <= 0) return null;
        if (Reference is null) return "Look up the " + Label.ToLowerInvariant() + " number first (Enter in its box).";
        // The half-paisa slack lets an amount rounded to two places still pass when Available
        // carries more decimals; only a clear overshoot is reported.
        if (Amount > Reference.Available + 0.005m)
            return $"{Label} {Reference.Number} has only ₹{Reference.Available:N2} left.";
        return null;
    }

    /// <summary>The line to add on top of the bill's own ones, for what this reference is settling. Null when there is nothing quoted.</summary>
    public VoucherLineInput? ToLine(BalanceType side, string? billNote = null)
    {
        // A zero amount or an unlooked-up number adds no line, matching Problem, which also
        // ignores a zero amount.
        if (Amount <= 0 || Reference is null) return null;

        // Rounded again here because Amount can be typed with more than two decimals; line amount
        // and bill allocation share the same rounded value.
        var amount = Math.Round(Amount, 2, MidpointRounding.AwayFromZero);
        var text = $"{Label} {Reference.Number} used" +
                   (billNote is { Length: > 0 } ? " - " + billNote : "");

        return new VoucherLineInput(
            LedgerId: Reference.LedgerId,
            Side: side,
            Amount: amount,
            Narration: text,
            BillAllocations: new List<BillAllocationInput>
            {
                new(BillRefType.Advance, Reference.Number, amount, null),
            });
    }
}

/// <summary>One row of the credit-note / exchange picker - a reference that still has something to settle.</summary>
public sealed class CreditChoice
{
    public CreditChoice(CreditReferenceDto reference) => Reference = reference;

    public CreditReferenceDto Reference { get; }

    public string Title => $"{Reference.Number}   ·   left ₹{Reference.Available:N2}";

    /// <summary>
    /// The original value is shown only when part of it has already been used.
    /// </summary>
    public string Detail =>
        $"{Reference.Date:dd-MM-yyyy}" +
        (Reference.CustomerName is { Length: > 0 } name ? " · " + name : "") +
        (Reference.CustomerPhone is { Length: > 0 } phone ? " · " + phone : "") +
        (Reference.SourceInvoiceNumber is { Length: > 0 } source ? " · from bill " + source : "") +
        (Reference.Available < Reference.Amount ? $" · of ₹{Reference.Amount:N2}" : "");
}
