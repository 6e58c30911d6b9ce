/*
 * Drives the bank reconciliation screen against the company's bank-reconciliation endpoints on the
 * server. It loads the bank ledgers, the receipts awaiting a credit and the imported statement
 * lines into observable collections. A statement file is parsed locally and only the parsed lines
 * are posted. Every server call runs through RunAsync, which toggles IsLoading and turns
 * exceptions into ErrorMessage. Each command that changes server state then reloads the lists,
 * saving its own error first so that the reload, which clears ErrorMessage, does not hide it.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Payments;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.BankReconciliation;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Bank reconciliation: import the downloaded statement, match the customer-payment
/// receipts to it, and record which ones the bank has credited. Deliberately careful -
/// the table's rule is that no credit is ever invented from a spreadsheet, so a payment
/// only becomes Credited when somebody confirms it here against the real statement.
/// </summary>
public partial class BankReconciliationViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies the HttpClient that every ErpApi call here is made with.
    /// </summary>
    private readonly IElraTroClient _client;
    /// <summary>
    /// Holds the active company id and the remembered bank ledger id, which both survive between
    /// sessions.
    /// </summary>
    private readonly ISettingsStore _settings;

    public BankReconciliationViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        // Assigning the backing fields instead of the properties skips the generated change
        // handlers, so constructing the view model starts no load; the filters begin at "awaiting"
        // and "unmatched".
        _paymentFilter = PaymentFilters[0];
        _lineFilter = LineFilters[0];
    }

    /// <summary>
    /// The Code of the chosen entry is sent as the query value and the label is what the user sees.
    /// </summary>
    public IReadOnlyList<CodeLabel> PaymentFilters { get; } =
    [
        new("awaiting", "Awaiting bank credit"),
        new("credited", "Credited"),
        new("notcredited", "Not credited"),
        new("all", "All"),
    ];

    public IReadOnlyList<CodeLabel> LineFilters { get; } =
    [
        new("unmatched", "Unmatched"),
        new("matched", "Matched"),
        new("ignored", "Ignored"),
        new("all", "All"),
    ];

    public ObservableCollection<ReconPaymentDto> Payments { get; } = [];
    /// <summary>
    /// Mirrors the Suggestions of the selected payment; it is rebuilt whenever the selection
    /// changes.
    /// </summary>
    public ObservableCollection<StatementLineDto> Suggestions { get; } = [];
    public ObservableCollection<StatementLineDto> Lines { get; } = [];
    public ObservableCollection<BankLedgerOptionDto> BankLedgers { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private int _selectedTab;   // 0 = receipts, 1 = statement lines

    [ObservableProperty] private ReconSummaryDto? _summary;
    [ObservableProperty] private CodeLabel _paymentFilter;
    [ObservableProperty] private string? _paymentSearch;
    [ObservableProperty] private ReconPaymentDto? _selectedPayment;
    [ObservableProperty] private StatementLineDto? _selectedSuggestion;
    [ObservableProperty] private BankLedgerOptionDto? _bankLedger;
    [ObservableProperty] private string? _note;

    [ObservableProperty] private CodeLabel _lineFilter;
    [ObservableProperty] private string? _lineSearch;
    [ObservableProperty] private StatementLineDto? _selectedLine;

    /// <summary>
    /// A missing setting becomes Guid.Empty, which the load methods treat as "no company open".
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    /// <summary>
    /// Every endpoint used below is a relative path under this one, scoped to the active company.
    /// </summary>
    private string Base => $"api/v1/companies/{CompanyId}/bank-reconciliation";

    /// <summary>Acting on a payment only makes sense while it is still awaiting a credit.</summary>
    public bool CanActOnPayment => SelectedPayment?.ReconStatus == "Awaiting";

    /// <summary>Whether the selected payment has statement credits suggested for it.</summary>
    public bool HasSuggestions => Suggestions.Count > 0;

    // ---- Loading --------------------------------------------------------------

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Without a company there is nothing to scope the URLs to, so the load stops with a
        // message and no request is made.
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }
        await RunAsync(async () =>
        {
            var banks = await ErpApi.GetAsync<List<BankLedgerOptionDto>>(
                _client.HttpClient, $"{Base}/bank-ledgers");
            BankLedgers.Clear();
            foreach (var b in banks) BankLedgers.Add(b);

            // Remember which account was being reconciled last time.
            var remembered = _settings.Get<Guid?>("BankRecon.BankLedgerId");
            // The saved id is reused only if that ledger is still returned; otherwise the first
            // ledger is chosen, or null when there are none. Setting it runs OnBankLedgerChanged,
            // which stores the choice again.
            BankLedger = BankLedgers.FirstOrDefault(b => remembered != null && b.Id == remembered)
                         ?? BankLedgers.FirstOrDefault();
        });
        // Payments and lines load after the ledger step, each in its own RunAsync.
        await LoadPaymentsAsync();
        await LoadLinesAsync();
    }

    [RelayCommand]
    public async Task LoadPaymentsAsync()
    {
        if (CompanyId == Guid.Empty) return;
        await RunAsync(async () =>
        {
            // For example, filter "awaiting" with search " ABC 12 " gives
            // "payments?filter=awaiting&search=ABC%2012"; a blank search adds no parameter.
            var url = $"{Base}/payments?filter={PaymentFilter.Code}"
                + (string.IsNullOrWhiteSpace(PaymentSearch)
                    ? "" : $"&search={Uri.EscapeDataString(PaymentSearch.Trim())}");
            var result = await ErpApi.GetAsync<ReconPaymentsResultDto>(_client.HttpClient, url);
            Summary = result.Summary;

            // Keeps the same payment selected across the reload when its id is still in the list;
            // otherwise the first payment is selected, or null on an empty list.
            var keep = SelectedPayment?.Id;
            Payments.Clear();
            foreach (var p in result.Payments) Payments.Add(p);
            SelectedPayment = Payments.FirstOrDefault(p => keep != null && p.Id == keep)
                              ?? Payments.FirstOrDefault();
        });
    }

    [RelayCommand]
    public async Task LoadLinesAsync()
    {
        if (CompanyId == Guid.Empty) return;
        await RunAsync(async () =>
        {
            // Built like the payments URL, but the filter code goes in the status parameter.
            var url = $"{Base}/lines?status={LineFilter.Code}"
                + (string.IsNullOrWhiteSpace(LineSearch)
                    ? "" : $"&search={Uri.EscapeDataString(LineSearch.Trim())}");
            var lines = await ErpApi.GetAsync<List<StatementLineDto>>(_client.HttpClient, url);
            Lines.Clear();
            foreach (var l in lines) Lines.Add(l);
        });
    }

    /// <summary>
    /// Reads the statement the same way the bank import does - same lenient parser, so a
    /// statement that imports there imports here too. Only credits are kept server-side.
    /// </summary>
    [RelayCommand]
    public async Task ImportStatementAsync()
    {
        // The import request carries the ledger id, so a ledger is needed before the file dialog
        // is even shown.
        if (BankLedger == null) { ErrorMessage = "Choose the bank account the statement belongs to."; return; }

        var file = await FileDialogs.OpenAsync("Choose the bank statement (CSV or Excel)",
            "Bank statement", "csv", "xlsx");
        // A cancelled dialog returns null and leaves everything unchanged.
        if (file is null) return;

        await RunAsync(async () =>
        {
            List<string[]> rows;
            // The extension check ignores case; any other extension is handed to the spreadsheet
            // reader.
            if (Path.GetExtension(file).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                rows = BankStatementParser.ParseCsv(await File.ReadAllTextAsync(file));
            }
            else
            {
                rows = SheetReader.Read(file);
            }

            // A parse error or zero lines sets ErrorMessage and returns before anything is posted;
            // since no exception is thrown, RunAsync keeps that message.
            var parsed = BankStatementParser.Parse(rows);
            if (parsed.Error != null) { ErrorMessage = parsed.Error; return; }
            if (parsed.Lines.Count == 0)
            {
                ErrorMessage = "No dated transactions were found in that file.";
                return;
            }

            // Only the file name is sent, not the local path.
            var request = new ImportBankStatementRequest(Path.GetFileName(file),
                parsed.Lines.Select(l => new BankLineInput(
                    l.Date, l.Description, l.Reference, l.Debit, l.Credit, l.Balance)).ToList(),
                BankLedger.Id);

            var result = await ErpApi.PostAsync<ImportBankStatementResult>(
                _client.HttpClient, $"{Base}/import", request);

            // For example, 3 stored, 10 rows, 2 duplicates, 5 debits, no auto-matches and 1
            // ignored row reads "Imported 3 credit(s) from 10 row(s); 2 already imported, 5
            // debit(s) skipped. 1 non-transaction row(s) ignored."
            StatusMessage =
                $"Imported {result.CreditsStored} credit(s) from {result.TotalRows} row(s); " +
                $"{result.DuplicatesSkipped} already imported, {result.NonCreditSkipped} debit(s) skipped"
                + (result.AutoMatched > 0 ? $", {result.AutoMatched} payment(s) matched automatically." : ".")
                + (parsed.IgnoredRows > 0 ? $" {parsed.IgnoredRows} non-transaction row(s) ignored." : "");
        });

        // The reloads call RunAsync, which clears ErrorMessage, so the import's error is saved
        // here and put back only if the reloads set none of their own.
        var importError = ErrorMessage;
        await LoadPaymentsAsync();
        await LoadLinesAsync();
        ErrorMessage ??= importError;
    }

    [RelayCommand]
    public async Task AutoMatchAsync()
    {
        await RunAsync(async () =>
        {
            // With no ledger chosen, the request carries a null id; the server replies with the
            // number of payments it matched.
            var matched = await ErpApi.PostAsync<int>(_client.HttpClient,
                $"{Base}/auto-match", new AutoMatchRequest(BankLedger?.Id));
            StatusMessage = matched > 0
                ? $"{matched} payment(s) matched to the statement by UTR and amount."
                : "No new matches - tick the remaining payments by hand.";
        });
        var matchError = ErrorMessage;
        await LoadPaymentsAsync();
        await LoadLinesAsync();
        ErrorMessage ??= matchError;
    }

    // ---- Acting on a payment ---------------------------------------------------

    [RelayCommand]
    public async Task MarkCreditedAsync()
    {
        var p = SelectedPayment;
        // CanActOnPayment is checked again because the command can run even when the payment is no
        // longer awaiting a credit.
        if (p == null || !CanActOnPayment) return;
        if (BankLedger == null)
        {
            ErrorMessage = "Choose the bank account the money arrived in.";
            return;
        }

        await RunAsync(async () =>
        {
            // The matched statement line is optional and goes as null when no suggestion is
            // selected; a blank note also goes as null.
            await ErpApi.PostAsync(_client.HttpClient, $"{Base}/payments/{p.Id}/credited",
                new MarkCreditedRequest(SelectedSuggestion?.Id, BankLedger.Id,
                    string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()));
            // p was captured before the await, so the message names the payment that was acted on
            // even if the selection has since changed.
            StatusMessage = $"₹ {p.Amount:N2} from {p.PartyName} (order {p.OrderNumber}) "
                            + $"marked credited - its receipt is posted to {BankLedger.Name}.";
        });
        var markError = ErrorMessage;
        await LoadPaymentsAsync();
        await LoadLinesAsync();
        ErrorMessage ??= markError;
    }

    [RelayCommand]
    public async Task MarkNotCreditedAsync()
    {
        var p = SelectedPayment;
        if (p == null || !CanActOnPayment) return;

        await RunAsync(async () =>
        {
            // Unlike marking credited, a blank note is replaced by a default reason instead of
            // null.
            await ErpApi.PostAsync(_client.HttpClient, $"{Base}/payments/{p.Id}/not-credited",
                new MarkNotCreditedRequest(string.IsNullOrWhiteSpace(Note)
                    ? "Not found in the bank statement" : Note.Trim()));
            StatusMessage = $"Payment {p.Reference ?? p.Amount.ToString("N2")} on order "
                            + $"{p.OrderNumber} marked NOT credited - the customer still owes it.";
        });
        var markError = ErrorMessage;
        await LoadPaymentsAsync();
        // Only the payments are reloaded after this action.
        ErrorMessage ??= markError;
    }

    // ---- Statement lines ---------------------------------------------------------

    [RelayCommand]
    public async Task IgnoreLineAsync()
    {
        var l = SelectedLine;
        if (l == null) return;
        // The endpoint takes an empty JSON object as its body.
        await RunAsync(() => ErpApi.PostAsync(_client.HttpClient, $"{Base}/lines/{l.Id}/ignore", new { }));
        var lineError = ErrorMessage;
        await LoadLinesAsync();
        await LoadPaymentsAsync();
        ErrorMessage ??= lineError;
    }

    [RelayCommand]
    public async Task RestoreLineAsync()
    {
        var l = SelectedLine;
        if (l == null) return;
        // Restore mirrors Ignore: the same empty body, then lines and payments reload with the
        // error carried over.
        await RunAsync(() => ErpApi.PostAsync(_client.HttpClient, $"{Base}/lines/{l.Id}/restore", new { }));
        var lineError = ErrorMessage;
        await LoadLinesAsync();
        await LoadPaymentsAsync();
        ErrorMessage ??= lineError;
    }

    /// <summary>
    /// The task is discarded, but load failures are caught inside RunAsync, so changing the filter
    /// only refreshes the list.
    /// </summary>
    partial void OnPaymentFilterChanged(CodeLabel value) => _ = LoadPaymentsAsync();

    /// <summary>
    /// Rebuilds the suggestions for the new payment, preselects the first one and clears the note
    /// so that it is not applied to another payment.
    /// </summary>
    partial void OnSelectedPaymentChanged(ReconPaymentDto? value)
    {
        Suggestions.Clear();
        foreach (var s in value?.Suggestions ?? []) Suggestions.Add(s);
        SelectedSuggestion = Suggestions.FirstOrDefault();
        Note = null;
        // Both properties are computed from the selection and the suggestions, so the view has to
        // be told they changed.
        OnPropertyChanged(nameof(CanActOnPayment));
        OnPropertyChanged(nameof(HasSuggestions));
    }

    partial void OnBankLedgerChanged(BankLedgerOptionDto? value)
    {
        // A null ledger is not saved, so the last remembered account stays stored.
        if (value != null) _settings.Set("BankRecon.BankLedgerId", value.Id);
    }

    partial void OnLineFilterChanged(CodeLabel value) => _ = LoadLinesAsync();

    /// <summary>
    /// ErrorMessage is cleared at the start of each call, so it always reflects the most recent
    /// call; IsLoading is reset in finally even when that call throws.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        IsLoading = true;
        ErrorMessage = null;
        try { await action(); }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsLoading = false; }
    }
}
