using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One ledger &mdash; or every ledger under one group &mdash; over a date range, read three ways at
/// once: month by month, the other ledger each charge came against, and the goods themselves. An account and
/// its goods move together, so reading the one without the other leaves half the picture.
///
/// <para>A group is only ever a way of putting ledgers together: where a ledger sits in the Group Under tree has
/// no effect whatever on its balance or on its debits and credits. So "all ledgers under one group" is simply
/// the ledgers carried directly on that group.</para></summary>
public partial class AccountMovementAnalysisViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private AccountMovementAnalysisDto? _data;

    /// <summary>Raised to ask the window to close.</summary>
    public event Action? RequestClose;

    /// <summary>The ledger being read &mdash; set when a voucher line's account is opened.</summary>
    public Guid? LedgerId { get; private set; }

    /// <summary>The group whose ledgers are being read together &mdash; set when a group is opened.</summary>
    public Guid? AccountGroupId { get; private set; }

    /// <summary>True when it is a group being read rather than one ledger, so the report names them
    /// accordingly.</summary>
    public bool IsGroup => LedgerId is null;

    [ObservableProperty]
    private string _title = "Account Movement Analysis";

    [ObservableProperty]
    private string _subtitle = string.Empty;

    [ObservableProperty]
    private DateTimeOffset? _fromDate;

    [ObservableProperty]
    private DateTimeOffset? _toDate;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _hasData;

    /// <summary>Which of the tables below is on screen &mdash; zero is the month-wise one.</summary>
    [ObservableProperty]
    private int _selectedTab;

    /// <summary>The headline figures, the same on every tab.</summary>
    public ObservableCollection<MovementFigure> Figures { get; } = new();

    /// <summary>The period broken into calendar months.</summary>
    public ObservableCollection<MonthRow> Months { get; } = new();

    /// <summary>The same, grouped by what the charges are.</summary>
    public ObservableCollection<TypeRow> VoucherTypes { get; } = new();

    /// <summary>The ledgers involved &mdash; one per ledger read when it is a group.</summary>
    public ObservableCollection<LedgerRow> Ledgers { get; } = new();

    /// <summary>The ledgers these charges came against &mdash; and their balances, double entry working both
    /// ways.</summary>
    public ObservableCollection<CounterRow> CounterLedgers { get; } = new();

    /// <summary>The goods that moved.</summary>
    public ObservableCollection<ItemRow> Items { get; } = new();

    public AccountMovementAnalysisViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    private Guid GetCompanyId()
    {
        // The active company may be stored as a Guid or as its text form, so both are tried.
        // Anything missing or unparsable comes back as Guid.Empty, which LoadAsync treats as no
        // company open.
        var nullable = _settings.Get<Guid?>("ActiveCompanyId", null);
        if (nullable.HasValue) return nullable.Value;
        var str = _settings.Get<string?>("ActiveCompanyId", null);
        return Guid.TryParse(str, out var parsed) ? parsed : Guid.Empty;
    }

    /// <summary>Opens one ledger's &mdash; or one group's &mdash; analysis over the given period.</summary>
    public Task BeginAsync(DateTimeOffset from, DateTimeOffset to, Guid? ledgerId, Guid? accountGroupId)
    {
        LedgerId = ledgerId is { } l && l != Guid.Empty ? l : (Guid?)null;
        // A ledger wins over a group: when a real ledger id is given the group id is dropped, so
        // at most one of the two is ever set. An empty Guid counts as not given for either.
        AccountGroupId = LedgerId is null ? (accountGroupId is { } g && g != Guid.Empty ? g : (Guid?)null) : null;
        OnPropertyChanged(nameof(IsGroup));

        // The backing fields are written directly so that setting both dates cannot trigger
        // anything twice; the two change notices below are then raised by hand so bound pickers
        // still update. LoadAsync reads the properties, which already hold the new values.
        _fromDate = from;
        _toDate = to;
        OnPropertyChanged(nameof(FromDate));
        OnPropertyChanged(nameof(ToDate));

        return LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) { ErrorMessage = "No company is open."; return; }

        if (FromDate is not { } from || ToDate is not { } to)
        {
            ErrorMessage = "Choose the From and To dates.";
            return;
        }
        // Only the calendar dates are compared, so a From later in the day than To on the same
        // date is still accepted.
        if (from.Date > to.Date)
        {
            ErrorMessage = "The From date is after the To date.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var data = await _client.Reports.GetAccountMovementAnalysisAsync(companyId,
                DateOnly.FromDateTime(from.Date), DateOnly.FromDateTime(to.Date),
                LedgerId, AccountGroupId);
            Fill(data);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not read the analysis: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A zero balance shows as a dash with no side; otherwise two decimals and the side, e.g.
    /// 1250.5 Debit gives "1,250.50 Dr".
    /// </summary>
    public static string Bal(decimal amount, BalanceType side)
        => amount == 0 ? "-" : $"{amount:N2} {(side == BalanceType.Debit ? "Dr" : "Cr")}";

    private static string M(decimal v) => MovementAnalysisViewModel.Money(v);
    /// <summary>
    /// Counts of zero show as a dash so empty months read the same way as zero balances.
    /// </summary>
    private static string N(int v) => v == 0 ? "-" : v.ToString("N0");

    public void Fill(AccountMovementAnalysisDto data)
    {
        _data = data;
        var s = data.Summary;

        Title = "Account Movement Analysis — " + data.ScopeName;
        var period = $"{data.FromDate:dd-MMM-yyyy} to {data.ToDate:dd-MMM-yyyy}";
        // The separator is only added when the data names a group, so a blank group name leaves
        // nothing dangling.
        var under = string.IsNullOrEmpty(data.GroupName) ? string.Empty : "  ·  under " + data.GroupName;
        // A ledger's place in the tree changes nothing about its balance, so for a group this

        // is how many ledgers are being read together &mdash; and nothing more.
        var count = IsGroup ? $"  ·  {s.LedgerCount} ledger{(s.LedgerCount == 1 ? "" : "s")}" : string.Empty;
        Subtitle = period + under + count;

        // A period with no vouchers still counts as having data when a balance was brought forward
        // or left over, so a quiet but non-zero account is shown rather than reported empty.
        HasData = s.VoucherCount > 0 || s.OpeningBalance != 0 || s.ClosingBalance != 0;
        // ErrorMessage is only ever set here, never cleared, because LoadAsync has already cleared
        // it before calling Fill.
        if (!HasData) ErrorMessage = "No entries for " + data.ScopeName + " in this period.";

        Figures.Clear();
        Figures.Add(new MovementFigure("Opening", Bal(s.OpeningBalance, s.OpeningBalanceType), string.Empty));
        Figures.Add(new MovementFigure("Debit", M(s.Debit), "avg " + M(s.AverageMonthlyDebit) + " / month"));
        Figures.Add(new MovementFigure("Credit", M(s.Credit), "avg " + M(s.AverageMonthlyCredit) + " / month"));
        Figures.Add(new MovementFigure("Closing", Bal(s.ClosingBalance, s.ClosingBalanceType), string.Empty));
        Figures.Add(new MovementFigure("Vouchers", N(s.VoucherCount),
            IsGroup ? $"{s.LedgerCount:N0} ledgers" : string.Empty));
        Figures.Add(new MovementFigure("Last entry", MovementAnalysisViewModel.Date(s.LastEntryDate), string.Empty));

        Refill(Months, data.ByMonth.Select(m => new MonthRow(m.Label, N(m.VoucherCount), M(m.Debit), M(m.Credit),
            Bal(m.ClosingBalance, m.ClosingBalanceType))));
        Refill(VoucherTypes, data.ByVoucherType.Select(t => new TypeRow(t.VoucherTypeName, N(t.VoucherCount),
            M(t.Debit), M(t.Credit))));
        Refill(Ledgers, data.Ledgers.Select(l => new LedgerRow(l.LedgerId, l.LedgerName, l.GroupName,
            Bal(l.OpeningBalance, l.OpeningBalanceType), M(l.Debit), M(l.Credit),
            Bal(l.ClosingBalance, l.ClosingBalanceType), N(l.VoucherCount))));
        Refill(CounterLedgers, data.CounterLedgers.Select(c => new CounterRow(c.LedgerName, c.GroupName,
            N(c.VoucherCount), M(c.Debit), M(c.Credit))));
        Refill(Items, data.Items.Select(i => new ItemRow(i.ItemName, MovementAnalysisViewModel.Qty(i.InwardQty, i.UnitSymbol),
            M(i.InwardEffRate), M(i.InwardValue), MovementAnalysisViewModel.Qty(i.OutwardQty, i.UnitSymbol),
            M(i.OutwardEffRate), M(i.OutwardValue))));

        // Reading a single ledger leaves the ledgers tab with nothing to add, so step off it rather than sit
        // on it.
        if (!IsGroup && SelectedTab == 2) SelectedTab = 0;
    }

    /// <summary>
    /// Clearing and re-adding keeps the same collection instance, so bindings to the property never
    /// need to be reset.
    /// </summary>
    private static void Refill<T>(ObservableCollection<T> target, IEnumerable<T> rows)
    {
        target.Clear();
        foreach (var row in rows) target.Add(row);
    }

    /// <summary>Whatever is on screen, as one flat table &mdash; for the exports, which serve the tab in
    /// front of them rather than all of it.</summary>
    public (string Title, string[] Headers, List<object?[]> Rows) CurrentTable()
    {
        var d = _data;
        // Before the first load there is no data; an empty row list makes SaveAsync report that
        // there is nothing to export.
        if (d is null) return ("Analysis", Array.Empty<string>(), new List<object?[]>());

        switch (SelectedTab)
        {
            case 1:
                return ("Voucher types", new[] { "Voucher Type", "Vouchers", "Debit", "Credit" },
                    d.ByVoucherType.Select(t => (object?[])[t.VoucherTypeName, t.VoucherCount, t.Debit,
                        t.Credit]).ToList());
            case 2:
                return ("Ledgers", new[] { "Ledger", "Group", "Opening", "Dr/Cr", "Debit", "Credit", "Closing",
                        "Dr/Cr", "Vouchers" },
                    d.Ledgers.Select(l => (object?[])[l.LedgerName, l.GroupName, l.OpeningBalance,
                        DrCr(l.OpeningBalanceType), l.Debit, l.Credit, l.ClosingBalance,
                        DrCr(l.ClosingBalanceType), l.VoucherCount]).ToList());
            case 3:
                return ("Other side", new[] { "Ledger", "Group", "Vouchers", "Debit", "Credit" },
                    d.CounterLedgers.Select(c => (object?[])[c.LedgerName, c.GroupName, c.VoucherCount, c.Debit,
                        c.Credit]).ToList());
            case 4:
                return ("Items", new[] { "Item", "Unit", "Inward Qty", "Inward Eff. Rate", "Inward Value",
                        "Outward Qty", "Outward Eff. Rate", "Outward Value" },
                    d.Items.Select(i => (object?[])[i.ItemName, i.UnitSymbol, i.InwardQty, i.InwardEffRate,
                        i.InwardValue, i.OutwardQty, i.OutwardEffRate, i.OutwardValue]).ToList());
            default:
                return ("Month-wise", new[] { "Month", "Vouchers", "Debit", "Credit", "Closing", "Dr/Cr" },
                    d.ByMonth.Select(m => (object?[])[m.Label, m.VoucherCount, m.Debit, m.Credit,
                        m.ClosingBalance, DrCr(m.ClosingBalanceType)]).ToList());
        }
    }

    internal static string DrCr(BalanceType t) => t == BalanceType.Debit ? "Dr" : "Cr";

    [RelayCommand] public Task ExportCsvAsync() => SaveAsync(ReportFiles.Kind.Csv);
    [RelayCommand] public Task ExportExcelAsync() => SaveAsync(ReportFiles.Kind.Excel);
    [RelayCommand] public Task PrintAsync() => SaveAsync(ReportFiles.Kind.Print);

    private async Task SaveAsync(ReportFiles.Kind kind)
    {
        var (title, headers, rows) = CurrentTable();
        if (rows.Count == 0) { StatusMessage = "Nothing to export on this tab."; return; }
        try
        {
            // The export title joins the screen title with the tab's title, and the headline
            // figures travel with every tab's export.
            var path = await ReportFiles.SaveAsync(kind, $"{Title} - {title}", Subtitle, headers, rows,
                Figures.Select(f => (f.Label, f.Value)).ToList(), null);
            // A null path is taken to mean nothing was written, and is reported that way rather
            // than as a failure.
            StatusMessage = path is null ? "Nothing to export." : "Saved to " + path;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Not exported: " + ex.Message;
        }
    }

    [RelayCommand]
    public void Close() => RequestClose?.Invoke();

    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        if (key == Key.Escape) { Close(); return true; }
        // The reload is started without being awaited so the key handler returns at once;
        // LoadAsync catches its own errors.
        if (key == Key.F5) { _ = LoadAsync(); return true; }
        return false;
    }

    /// <summary>One calendar month &mdash; debit, credit, and where the balance stood at the end of it.</summary>
    public sealed record MonthRow(string Label, string Vouchers, string Debit, string Credit, string Closing);

    /// <summary>One kind of charge &mdash; Sales, Receipt, Purchase &mdash; with how much of it there was.</summary>
    public sealed record TypeRow(string Name, string Vouchers, string Debit, string Credit);

    /// <summary>One ledger in the account &mdash; or, for a group, one of its ledgers &mdash; with its own
    /// opening, charges, and closing.</summary>
    public sealed record LedgerRow(Guid LedgerId, string Name, string Group, string Opening, string Debit,
        string Credit, string Closing, string Vouchers);

    /// <summary>One ledger the charges came against, and the side it is left on &mdash; what was bought from or
    /// sold to, against what came in or went out.</summary>
    public sealed record CounterRow(string Name, string Group, string Vouchers, string Debit, string Credit);

    /// <summary>One line of goods &mdash; what went in, and what went out, side by side.</summary>
    public sealed record ItemRow(string Name, string InQty, string InRate, string InValue, string OutQty,
        string OutRate, string OutValue);
}
