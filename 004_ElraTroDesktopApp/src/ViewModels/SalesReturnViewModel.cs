/*
 * Drives a sales-return screen that finds the active company's returnable bills, loads one, lets
 * the user tick lines and quantities, and posts a return against it. LoadAsync fills the customer
 * and cash/bank ledger lists once, then calls FindAsync, which lists bills fresh on every call. A
 * bill opens either by typed number or by picking it from Bills, and both paths go through
 * OpenBillAsync into ShowBill. ShowBill rebuilds Lines, wires each row to Recalculate and renews
 * the idempotency key. SaveAsync validates the ticked rows, posts them with that key, then reopens
 * the same bill so the remaining quantities refresh. The partial change hooks keep the settlement
 * choice consistent with the loaded bill.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Returns;
using ElraTro.Desktop.Client;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Choose the earlier bill that came back - Sales Return screen.
///
/// A customer returns the TV, so you open the bill it is on, tick the returned lines
/// and save. The return reverses the sale (stock back in, the party is credited), and
/// is linked to the bill it came back against.
/// </summary>
public partial class SalesReturnViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Becomes true only after both the ledger and the group calls succeed, so a failed first load
    /// is tried again on the next LoadAsync.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<ReturnableInvoiceDto> Bills { get; } = new();
    public ObservableCollection<ReturnLineRow> Lines { get; } = new();
    public ObservableCollection<LedgerDto> CustomerChoices { get; } = new();
    public ObservableCollection<LedgerDto> RefundLedgers { get; } = new();

    /// <summary>
    /// The order matters: SaveAsync maps index 0, 1 and 2 to CreditNote, Refund and PartyAccount,
    /// and IsRefund and the change hooks test indexes 1 and 2 directly.
    /// </summary>
    public IReadOnlyList<string> SettlementOptions { get; } = new[]
    {
        "Credit note - customer spends it on a later bill",
        "Refund now - cash / bank",
        "Adjust in the customer's account",
    };

    [ObservableProperty] private string _search = string.Empty;
    /// <summary>
    /// The bill number as the business writes it. The bill is usually in hand
    /// (the customer carries the printed copy) - the list search is the fallback.
    /// </summary>
    [ObservableProperty] private string _billNumber = string.Empty;
    /// <summary>
    /// From and To bound the bill search, and FindAsync refuses to search when From is after To.
    /// </summary>
    [ObservableProperty] private DateOnly _from;
    [ObservableProperty] private DateOnly _to;
    [ObservableProperty] private LedgerDto? _customer;
    [ObservableProperty] private ReturnableInvoiceDto? _selectedBill;
    [ObservableProperty] private InvoiceForReturnDto? _invoice;
    [ObservableProperty] private DateOnly _returnDate;
    [ObservableProperty] private string _narration = string.Empty;
    [ObservableProperty] private int _settlementIndex;
    [ObservableProperty] private LedgerDto? _refundLedger;
    /// <summary>
    /// Sum of the selected rows' values rounded to two places, kept current by Recalculate whenever
    /// a row raises Changed.
    /// </summary>
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _savedText;
    /// <summary>
    /// Set only after a successful save and cleared whenever a bill is shown or a new return
    /// starts; HasSaved and OpenSaved read it.
    /// </summary>
    [ObservableProperty] private Guid? _savedVoucherId;

    /// <summary>
    /// Raised for the hosting view to navigate; nothing happens when no handler is attached.
    /// </summary>
    public event Action<Guid>? RequestOpenVoucher;
    public event Action? RequestManualCreditNote;

    [RelayCommand]
    private void ManualCreditNote() => RequestManualCreditNote?.Invoke();

    /// <summary>
    /// The number to push the same for every save from this screen. One return is
    /// one payment on the till; a double tap must not post it twice.
    /// </summary>
    private Guid _idempotencyKey = Guid.NewGuid();

    public bool HasInvoice => Invoice is not null;

    /// <summary>
    /// This computed property gets its change notification from OnSettlementIndexChanged, not from
    /// the toolkit.
    /// </summary>
    public bool IsRefund => SettlementIndex == 1;
    /// <summary>
    /// False while no invoice is loaded, which also blocks settlement index 2.
    /// </summary>
    public bool CanAdjustAccount => Invoice?.PartyIsCustomerAccount ?? false;
    public bool HasSaved => SavedVoucherId.HasValue;

    /// <summary>
    /// Empty with no invoice. A missing party name shows as a walk-in customer, and the
    /// already-returned part appears only when ReturnedAmount is above zero.
    /// </summary>
    public string InvoiceTitle => Invoice is null
        ? ""
        : $"{Invoice.VoucherTypeName} {Invoice.VoucherNumber}  ·  {Invoice.VoucherDate:dd-MM-yyyy}  ·  " +
          $"{Invoice.PartyName ?? "Walk-in customer"}  ·  Bill ₹{Invoice.BillAmount:N2}" +
          (Invoice.ReturnedAmount > 0m ? $"  ·  already returned ₹{Invoice.ReturnedAmount:N2}" : "");

    /// <summary>
    /// Falls back to Guid.Empty when no active company is stored; LoadAsync, FindAsync and
    /// OpenBillAsync treat Empty as no company open and stop.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    /// <summary>
    /// Every request URL starts from this company-scoped prefix.
    /// </summary>
    private string Base => $"api/v1/companies/{CompanyId}";

    public SalesReturnViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;

        // The bill it came back against is usually a few days old - open with the last
        // month in view, and let the user widen it.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Backing fields are set directly, so the generated change hooks and notifications do not
        // run during construction.
        _from = today.AddDays(-30);
        _to = today;
        _returnDate = today;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Open a company first.";
            return;
        }

        // The customer box is loaded once (ledgers + their groups); the bills
        // themselves are listed fresh on every Load - the button is the Find.
        if (!_loaded)
        {
            try
            {
                // One page with a size of 100000 fetches all ledgers in one call, and only active
                // ledgers are kept for both lists.
                var hostedLedgers = await _client.Ledgers.GetAllAsync(CompanyId, 1, 100000);
                var ledgers = hostedLedgers.Items.Where(l => l.IsActive).ToList();
                var groups = await _client.AccountGroups.GetAllAsync(CompanyId);
                // The customer box lists only ledgers whose group is in the set DebtorGroupIds
                // returns, sorted by name.
                var debtorGroups = SalesmanAssignmentViewModel.DebtorGroupIds(groups);

                CustomerChoices.Clear();
                foreach (var l in ledgers
                             .Where(l => debtorGroups.Contains(l.AccountGroupId))
                             .OrderBy(l => l.Name))
                    CustomerChoices.Add(l);

                // Who can the refund be paid from: cash and bank.
                bool Under(LedgerDto l, string[] names)
                {
                    // Walks from the ledger's own group up through ParentGroupId, matching names
                    // without regard to case. For example, a ledger in a group whose parent is
                    // Cash-in-Hand matches on the second step. An unknown group returns false, and
                    // the 25-step guard ends the walk if the parent chain loops.
                    Guid? g = l.AccountGroupId;
                    for (int guard = 0; g.HasValue && guard < 25; guard++)
                    {
                        var grp = groups.FirstOrDefault(x => x.Id == g.Value);
                        if (grp is null) return false;
                        if (names.Any(n => string.Equals(n, grp.Name, StringComparison.OrdinalIgnoreCase))) return true;
                        g = grp.ParentGroupId;
                    }

                    return false;
                }

                RefundLedgers.Clear();
                // Cash ledgers sort ahead of bank ledgers, then each set by name.
                foreach (var l in ledgers
                             .Where(l => Under(l, new[] { "Cash-in-Hand", "Bank Accounts", "Bank OD A/c" }))
                             .OrderBy(l => Under(l, new[] { "Cash-in-Hand" }) ? 0 : 1)
                             .ThenBy(l => l.Name))
                    RefundLedgers.Add(l);
                // Keeps a refund ledger already chosen; otherwise it defaults to the first entry,
                // which is a cash ledger when one exists.
                RefundLedger ??= RefundLedgers.FirstOrDefault();
                _loaded = true;
            }
            catch (Exception ex)
            {
                // On failure _loaded stays false, and the bill search below still runs.
                ErrorMessage = ErpApi.Friendly(ex);
            }
        }

        await FindAsync();
    }

    /// <summary>The Find button - and again for every new customer/date/search.</summary>
    [RelayCommand]
    public async Task FindAsync()
    {
        if (CompanyId == Guid.Empty) return;

        if (From > To)
        {
            ErrorMessage = "The From date must be on or before the To date.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Dates go out as yyyy-MM-dd and the server is asked for at most 100 bills.
            var url = $"{Base}/sales-returns/invoices?from={From:yyyy-MM-dd}&to={To:yyyy-MM-dd}&take=100";
            if (!string.IsNullOrWhiteSpace(Search))
                url += "&search=" + Uri.EscapeDataString(Search.Trim());
            if (Customer is not null)
                url += $"&partyLedgerId={Customer.Id}";
            // Bills is replaced only after the fetch succeeds, so on an error the previous list
            // stays on screen.
            var list = await ErpApi.GetAsync<List<ReturnableInvoiceDto>>(_client.HttpClient, url);
            Bills.Clear();
            foreach (var b in list) Bills.Add(b);
            StatusMessage = list.Count == 0
                ? "No bills found - widen the dates or clear the search."
                : $"{list.Count} bill(s). Pick the bill the goods came back from.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public void ClearCustomer() => Customer = null;

    /// <summary>
    /// The number the business writes on the bill - the one the customer carries.
    /// No need to find the bill again once it is in hand.
    /// </summary>
    [RelayCommand]
    public async Task OpenBillByNumberAsync()
    {
        // Whitespace-only input counts as empty after trimming.
        var number = BillNumber?.Trim();
        if (string.IsNullOrEmpty(number))
        {
            ErrorMessage = "Type the bill number printed on the bill.";
            return;
        }

        await OpenBillAsync(null, number);
    }

    private async Task OpenBillAsync(Guid? id, string? number)
    {
        if (CompanyId == Guid.Empty) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A bill id selects the by-id endpoint; otherwise the number lookup is used. The
            // number is non-null on that path because only OpenBillByNumberAsync passes no id, and
            // it checks the number first.
            var bill = id.HasValue
                ? await ErpApi.GetAsync<InvoiceForReturnDto>(_client.HttpClient,
                    $"{Base}/sales-returns/invoices/{id.Value}")
                : await ErpApi.GetAsync<InvoiceForReturnDto>(_client.HttpClient,
                    Base + "/sales-returns/invoice-by-number?number=" + Uri.EscapeDataString(number!));
            ShowBill(bill);
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally { IsBusy = false; }
    }

    private void ShowBill(InvoiceForReturnDto bill)
    {
        // Old rows are unhooked before clearing so discarded rows stop calling Recalculate.
        foreach (var l in Lines) l.Changed -= Recalculate;
        Lines.Clear();
        foreach (var item in bill.Items)
        {
            var row = new ReturnLineRow(item);
            row.Changed += Recalculate;
            Lines.Add(row);
        }

        Invoice = bill;
        // Overwrites the typed number with the bill's own, so a bill picked from the list also
        // shows its number.
        BillNumber = bill.VoucherNumber;
        // A return date earlier than the bill is reset to today; SaveAsync rejects such a date as
        // well.
        if (ReturnDate < bill.VoucherDate)
            ReturnDate = DateOnly.FromDateTime(DateTime.Today);
        // A fresh key per opened bill: retries after a failed save reuse the same key, while the
        // reopen after a successful save renews it.
        _idempotencyKey = Guid.NewGuid();
        SavedVoucherId = null;
        SavedText = null;
        Recalculate();

        // A bill with no items also satisfies All and gets the fully-returned message.
        StatusMessage = Lines.All(l => l.Returnable <= 0m)
            ? "Everything on this bill has already come back."
            : "Tick the items that came back and check the quantity (Space ticks, the quantity can be typed).";
    }

    /// <summary>
    /// Two selected rows valued 100.005 and 50 total 150.005, which rounds to 150.01.
    /// </summary>
    private void Recalculate() => Total = Math.Round(
        Lines.Where(l => l.IsSelected).Sum(l => l.Value), 2, MidpointRounding.AwayFromZero);

    [RelayCommand]
    public void SelectAll()
    {
        // A fully returned line is not "selected all" - it just comes back disabled.
        var target = Lines.Where(l => l.Returnable > 0m).All(l => l.IsSelected) == false;
        foreach (var l in Lines.Where(l => l.Returnable > 0m)) l.IsSelected = target;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        var bill = Invoice;
        if (bill is null)
        {
            ErrorMessage = "Open the bill first.";
            return;
        }

        // Rows ticked with a zero quantity are dropped instead of being sent.
        var selected = Lines.Where(l => l.IsSelected && l.ReturnQuantity > 0m).ToList();
        if (selected.Count == 0)
        {
            ErrorMessage = "Tick at least one item that came back.";
            return;
        }

        // Only the first row over its returnable quantity is reported, with up to three decimals.
        var over = selected.FirstOrDefault(l => l.ReturnQuantity > l.Returnable);
        if (over is not null)
        {
            ErrorMessage = $"{over.Name}: only {over.Returnable:0.###} can come back.";
            return;
        }

        if (ReturnDate < bill.VoucherDate)
        {
            ErrorMessage = $"The return cannot be dated before the bill ({bill.VoucherDate:dd-MM-yyyy}).";
            return;
        }

        // Only a refund needs a paying ledger; the other settlements send none.
        if (IsRefund && RefundLedger is null)
        {
            ErrorMessage = "Choose the cash or bank ledger the refund is paid from.";
            return;
        }

        // Any index other than 1 or 2 falls back to a credit note.
        var settlement = SettlementIndex switch
        {
            1 => SalesReturnSettlement.Refund,
            2 => SalesReturnSettlement.PartyAccount,
            _ => SalesReturnSettlement.CreditNote,
        };

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Narration is trimmed, or sent as null when blank, and RefundLedgerId is filled only
            // for a refund.
            var request = new CreateSalesReturnFromInvoiceCommand(
                CompanyId,
                bill.VoucherId,
                ReturnDate,
                selected.Select(l => new SalesReturnLineInput(l.ItemLineId, l.ReturnQuantity)).ToList(),
                settlement,
                _idempotencyKey,
                RefundLedgerId: settlement == SalesReturnSettlement.Refund ? RefundLedger!.Id : null,
                Narration: string.IsNullOrWhiteSpace(Narration) ? null : Narration.Trim());

            // The confirmation uses the refund ledger name and the party name captured at this
            // point.
            var result = await ErpApi.PostAsync<SalesReturnResultDto>(
                _client.HttpClient, Base + "/sales-returns", request);

            string message = settlement switch
            {
                SalesReturnSettlement.CreditNote =>
                    $"Credit note {result.VoucherNumber} for ₹{result.Amount:N2} saved. The customer gives this number at the counter to spend it (Sales Return in the payment box).",
                SalesReturnSettlement.Refund =>
                    $"Sales return {result.VoucherNumber} saved: refund ₹{result.Amount:N2} from {RefundLedger!.Name}.",
                _ => $"Sales return {result.VoucherNumber} saved: ₹{result.Amount:N2} taken off {bill.PartyName}'s account.",
            };

            // Re-open the bill so the "already returned" figure and the still-returnable
            // quantities reflect what was just saved.
            await OpenBillAsync(bill.VoucherId, null);
            // Assigned after the reopen because ShowBill clears SavedVoucherId; setting it earlier
            // would erase it.
            SavedVoucherId = result.VoucherId;
            StatusMessage = message;
            SavedText = message;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Opens the return that was just saved.</summary>
    [RelayCommand]
    public void OpenSaved()
    {
        // Does nothing until a return has been saved.
        if (SavedVoucherId is { } id)
            RequestOpenVoucher?.Invoke(id);
    }

    [RelayCommand]
    public void NewReturn()
    {
        // Clears the form and renews the key, so the next save counts as a separate return.
        foreach (var l in Lines) l.Changed -= Recalculate;
        Lines.Clear();
        Invoice = null;
        BillNumber = string.Empty;
        Narration = string.Empty;
        SavedVoucherId = null;
        SavedText = null;
        Total = 0m;
        SettlementIndex = 0;
        _idempotencyKey = Guid.NewGuid();
        StatusMessage = "Type the bill number, or find the customer's bill below.";
    }

    partial void OnSelectedBillChanged(ReturnableInvoiceDto? value)
    {
        // The open is started without being awaited; its errors are caught inside OpenBillAsync
        // and shown in ErrorMessage. A null selection does nothing.
        if (value is not null)
            _ = OpenBillAsync(value.VoucherId, null);
    }

    partial void OnInvoiceChanged(InvoiceForReturnDto? value)
    {
        // These computed properties depend on Invoice, so they are raised by hand.
        OnPropertyChanged(nameof(HasInvoice));
        OnPropertyChanged(nameof(InvoiceTitle));
        OnPropertyChanged(nameof(CanAdjustAccount));
        // A newly loaded bill that cannot take an account adjustment drops the choice back to a
        // credit note.
        if (SettlementIndex == 2 && !CanAdjustAccount) SettlementIndex = 0;
    }

    partial void OnSettlementIndexChanged(int value)
    {
        // Rejects index 2 and resets to 0; that assignment re-enters this hook with 0, which
        // raises IsRefund.
        if (value == 2 && !CanAdjustAccount)
        {
            ErrorMessage = "This bill was not made to a credit customer's account - keep it as a credit note or refund it.";
            SettlementIndex = 0;
            return;
        }

        OnPropertyChanged(nameof(IsRefund));
    }

    partial void OnSavedVoucherIdChanged(Guid? value) => OnPropertyChanged(nameof(HasSaved));
}
