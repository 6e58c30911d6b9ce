/*
 * Loads everything the counter billing screen needs once a company is open, and refreshes parts of
 * it later. InitializeAsync fetches stock items while the sale history loads. It then fills the
 * party, ledger, tax, payment and voucher-type pick lists from active ledgers, and only after that
 * restores counter settings, the company header, printers and the open shift, because each of
 * those reads the lists or values set before it. The _loadingSettings flag is held true while
 * saved choices are assigned to bound properties. RefreshTodayAsync fills the today/last-bill
 * widget, and RefreshItemsAndRetryAsync re-fetches the item cache at most once per 20 seconds
 * before retrying a failed scan.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Shared.Pagination;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Tax;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Application.Features.Vouchers.Dtos;
using Avalonia.Threading;
using System.Net.Http.Json;
using Avalonia.Controls;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The keyboard-driven counter billing screen.
/// </summary>
public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ElraTro.Desktop.App.Controls.ISpotAlterHost
{
    public async Task InitializeAsync()
    {
        // A missing or null setting becomes Guid.Empty, which stops here before the try block, so
        // neither the loading flag nor the today refresh in finally runs.
        _companyId = _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
        if (_companyId == Guid.Empty)
        {
            SetStatus("No company is open. Use File > Switch Company first.", error: true);
            return;
        }

        try
        {
            IsLoading = true;
            SetStatus("Loading items and counter settings...");
            // The sale history loads concurrently with the item cache.
            var historyTask = LoadSaleHistoryAsync();
            // The history task is already running, so the two requests overlap; the item list is
            // awaited first, then the history result.
            var items = await _client.Inventory.GetStockItemsAsync(_companyId);
            CachedItems = items.ToList();
            _historyRates = await historyTask;
            // Only active ledgers are offered in the counter's dropdowns.
            var ledgerPage = await _client.Ledgers.GetAllAsync(_companyId, 1, 100000);
            var ledgerDtos = ledgerPage.Items.Where(l => l.IsActive).ToList();
            // Built from the active ledgers only; a duplicate Id would throw here and surface
            // through the outer catch as a load error.
            _ledgerById = ledgerDtos.ToDictionary(l => l.Id);
            // Party ledgers: debtors only.
            try
            {
                // If this call throws, PartyChoices is never cleared and keeps whatever it held
                // before.
                var accountGroups = await _client.AccountGroups.GetAllAsync(_companyId);
                var debtorGroups = SalesmanAssignmentViewModel.DebtorGroupIds(accountGroups);
                PartyChoices.Clear();
                // None heads the list so a bill can be saved with no party, and the debtor ledgers
                // follow in name order.
                PartyChoices.Add(LedgerChoice.None);
                foreach (var l in ledgerDtos.Where(l => debtorGroups.Contains(l.AccountGroupId))
                             .OrderBy(l => l.Name))
                    PartyChoices.Add(new LedgerChoice(l.Id, l.Name, l.AccountGroupName));
            }
            catch
            {
                // party is optional at the counter — cash/card billing stays unblocked
            }
            // Self-heal missing GST ledgers: EnsureGstLedgers creates the standard names.
            if (GstLedgerRules.Incomplete(ledgerDtos
                .Where(l => string.Equals(l.AccountGroupName, "Duties & Taxes", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(l.AccountGroupName, "Duties and Taxes", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Name)))
            {
                try
                {
                    // Created ledgers are appended to ledgerDtos before the choice lists are built
                    // below, so the new GST ledgers appear in this session's pickers.
                    var created = (await _client.Ledgers.EnsureGstLedgersAsync(_companyId)).Created;
                    if (created.Count > 0)
                    {
                        ledgerDtos.AddRange(created);
                        VoucherEntryViewModel.InvalidateMasterCaches();
                    }
                }
                catch
                {
                    // non-fatal: the pickers stay usable without the GST ledgers
                }
            }
            var ledgers = ledgerDtos.Select(l => new LedgerChoice(l.Id, l.Name, l.AccountGroupName))
                .OrderBy(l => l.Name).ToList();
            LedgerChoices.Clear();
            foreach (var l in ledgers) LedgerChoices.Add(l);
            TaxLedgerChoices.Clear();
            // Auto and None always lead the tax list; Auto is also the fallback when no saved tax
            // ledger is found.
            TaxLedgerChoices.Add(LedgerChoice.Auto);
            TaxLedgerChoices.Add(LedgerChoice.None);
            foreach (var l in ledgers.Where(l => IsGroup(l, "Duties & Taxes", "Duties and Taxes")))
                TaxLedgerChoices.Add(l);
            AnyLedgerChoices.Clear();
            AnyLedgerChoices.Add(LedgerChoice.None);
            foreach (var l in ledgers) AnyLedgerChoices.Add(l);
            PaymentLedgerChoices.Clear();
            PaymentLedgerChoices.Add(LedgerChoice.None);
            // Payment pickers offer only cash and bank groups, matched case-insensitively through
            // IsGroup.
            foreach (var l in ledgers.Where(l => IsGroup(l, "Cash-in-Hand", "Cash-in-hand", "Cash in Hand",
                         "Bank Accounts", "Bank OD A/c", "Bank OCC A/c")))
                PaymentLedgerChoices.Add(l);
            // A count of 1 means only None was added, i.e. no cash or bank ledger exists, so every
            // ledger is offered instead of leaving the payment pickers empty.
            if (PaymentLedgerChoices.Count == 1)
                foreach (var l in ledgers) PaymentLedgerChoices.Add(l);
            // The register bills sale vouchers only.
            VoucherTypeChoices.Clear();
            var voucherTypes = await _client.VoucherTypes.GetAllAsync(_companyId);
            // Sales sort ahead of sales orders, so FirstOrDefault picks a sales type when no saved
            // type matches.
            foreach (var v in voucherTypes
                .Where(v => v.Category == VoucherCategory.Sales || v.Category == VoucherCategory.SalesOrder)
                .OrderBy(v => v.Category == VoucherCategory.Sales ? 0 : 1))
                VoucherTypeChoices.Add(new VoucherTypeChoice(v.Id, v.Name, v.Category));

            // Order matters: settings need the filled choice lists, printers read the
            // ReceiptPrinter set by settings, and the shift lookup uses the CounterNumber restored
            // by settings.
            await LoadCounterSettingsAsync(ledgers);
            await LoadCompanyHeaderAsync();
            await LoadPrintersAsync();
            await RefreshShiftAsync();
            RecalculateTotals();
            SetStatus(CachedItems.Count == 0
                ? "No stock items yet. Add items under Masters > Stock Items to start billing."
                : $"Ready. {CachedItems.Count:N0} items loaded. Scan a barcode or type a name and press Enter.");
        }
        catch (Exception ex)
        {
            SetStatus($"Could not load POS data: {ex.Message}", error: true);
        }
        finally
        {
            IsLoading = false;
            // Runs whether loading succeeded or failed, without being awaited; it returns at once
            // if no voucher type was selected.
            _ = RefreshTodayAsync();
        }
    }

    /// <summary>
    /// A ledger with no group never matches; names compare case-insensitively, so "Cash-in-hand"
    /// and "cash-in-hand" both match.
    /// </summary>
    private static bool IsGroup(LedgerChoice l, params string[] names)
        => l.Group != null && names.Any(n => string.Equals(l.Group, n, StringComparison.OrdinalIgnoreCase));

    private async Task LoadCounterSettingsAsync(List<LedgerChoice> ledgers)
    {
        _loadingSettings = true;
        try
        {
            // A counter that was never configured uses "01".
            CounterNumber = _settings.Get<string>(SettingKey("counter")) ?? "01";
            // Last configured POS spool first; the installed spooler list is only the default
            ReceiptPrinter = PrintProfiles.Load(_settings, "POS").PrinterName
                ?? _settings.Get<string>(SettingKey("printer")) ?? InstalledPrinters.Default();
            // Raised without assigning anything here, so bindings re-read both paper properties
            // after the restore.
            OnPropertyChanged(nameof(Paper58mm));
            OnPropertyChanged(nameof(PaperText));
            var vtId = _settings.Get<Guid?>(SettingKey("voucherType"));
            // With no saved id or no match, the first entry is used, which is a Sales type
            // whenever one exists; it is null if the list is empty.
            SelectedVoucherType = VoucherTypeChoices.FirstOrDefault(v => v.Id == vtId)
                ?? VoucherTypeChoices.FirstOrDefault();
            SalesLedger = FindChoice("sales", LedgerChoices);
            if (SalesLedger == null)
            {
                // No sales account at all: create the standard one server-side instead of
                // leaving the register unbillable.
                try
                {
                    var created = await _client.Ledgers.EnsureSalesAccountAsync(_companyId);
                    // Reuses the list entry with the created ledger's Id when present; otherwise
                    // it builds a new choice, since LedgerChoices was filled before this ledger
                    // existed.
                    SalesLedger = LedgerChoices.FirstOrDefault(l => l.Id == created.Id)
                        ?? new LedgerChoice(created.Id, created.Name, created.AccountGroupName);
                }
                catch
                {
                    // non-fatal: fall back to any Sales Accounts ledger
                    SalesLedger = ledgers.FirstOrDefault(l => IsGroup(l, "Sales Accounts"));
                }
            }
            // Tax falls back to Auto, never to null.
            TaxLedger = FindChoice("tax", TaxLedgerChoices) ?? LedgerChoice.Auto;
            // Cash: the saved choice, then a Cash-in-Hand ledger, then any ledger named cash.
            CashLedger = FindChoice("cash", PaymentLedgerChoices)
                ?? PaymentLedgerChoices.FirstOrDefault(l => IsGroup(l, "Cash-in-Hand", "Cash-in-hand", "Cash in Hand"))
                ?? PaymentLedgerChoices.FirstOrDefault(l => l.Name.Contains("cash", StringComparison.OrdinalIgnoreCase));
            CardLedger = FindChoice("card", PaymentLedgerChoices)
                ?? PaymentLedgerChoices.FirstOrDefault(l =>
                    l.Name.Contains("card", StringComparison.OrdinalIgnoreCase) ||
                    l.Name.Contains("edc", StringComparison.OrdinalIgnoreCase))
                ?? LedgerChoice.None;
            UpiLedger = FindChoice("upi", PaymentLedgerChoices)
                ?? PaymentLedgerChoices.FirstOrDefault(l =>
                    l.Name.Contains("upi", StringComparison.OrdinalIgnoreCase) ||
                    l.Name.Contains("paytm", StringComparison.OrdinalIgnoreCase) ||
                    l.Name.Contains("phonepe", StringComparison.OrdinalIgnoreCase))
                ?? LedgerChoice.None;
            ChequeLedger = FindChoice("cheque", PaymentLedgerChoices)
                ?? PaymentLedgerChoices.FirstOrDefault(l => l.Name.Contains("cheque", StringComparison.OrdinalIgnoreCase))
                ?? LedgerChoice.None;
            // Exchange and coupon ledgers are searched across all ledgers, not only cash and bank
            // groups.
            ExchangeLedger = FindChoice("exchange", AnyLedgerChoices)
                ?? AnyLedgerChoices.FirstOrDefault(l =>
                    l.Name.Contains("exchange", StringComparison.OrdinalIgnoreCase) ||
                    l.Name.Contains("sales return", StringComparison.OrdinalIgnoreCase))
                ?? LedgerChoice.None;
            CouponLedger = FindChoice("coupon", AnyLedgerChoices)
                ?? AnyLedgerChoices.FirstOrDefault(l =>
                    l.Name.Contains("coupon", StringComparison.OrdinalIgnoreCase) ||
                    l.Name.Contains("gift voucher", StringComparison.OrdinalIgnoreCase))
                ?? LedgerChoice.None;
            // Party is per bill — never restore the last counter party.
            PartyLedger = LedgerChoice.None;
        }
        finally
        {
            _loadingSettings = false;
        }
    }

    /// <summary>
    /// On failure only the store name falls back, to the saved company name; address, GSTIN and
    /// phone keep their earlier values.
    /// </summary>
    private async Task LoadCompanyHeaderAsync()
    {
        try
        {
            var company = await _client.Companies.GetByIdAsync(_companyId);
            _company = company;
            // A blank or whitespace-only mailing name falls back to the company name.
            var mailing = string.IsNullOrWhiteSpace(company.MailingName) ? company.Name : company.MailingName;
            _storeName = mailing;
            _storeAddress = company.Address;
            _storeGstin = company.Gstin;
            _storePhone = company.PhoneNumber;
        }
        catch
        {
            _storeName = _settings.Get<string>("ActiveCompanyName") ?? _storeName;
        }
    }

    private async Task LoadPrintersAsync()
    {
        var names = new List<string>();
        try
        {
            // Printers reported by the server come first, and local installed printers not already
            // listed are appended after them.
            var printers = await _client.HttpClient.GetFromJsonAsync<List<PrinterInfo>>(
                "api/v1/system/printers", ErpJson.Options);
            names.AddRange((printers ?? new()).Select(p => p.Name));
        }
        catch
        {
            // optional — installed printer discovery still works
        }
        // Discovery is best-effort: the desktop's own installed devices (+ the saved one)
        // are always the fallback, so the picker never comes up empty.
        foreach (var name in InstalledPrinters.List()
                     .Where(name => !names.Contains(name)))
            names.Add(name);
        // ReceiptPrinter was normally set during settings restore, so the print profile is read
        // again only when it is null.
        var printerToSelect = ReceiptPrinter ?? PrintProfiles.Load(_settings, "POS").PrinterName;
        // A saved printer absent from both lists is put at the front, so the picker can still show
        // it as selected.
        if (!string.IsNullOrEmpty(printerToSelect) && !names.Contains(printerToSelect))
            names.Insert(0, printerToSelect);
        // The prior flag value is restored rather than forced to false, so it stays true if a
        // caller had already set it.
        var previous = _loadingSettings;
        _loadingSettings = true;
        try
        {
            Printers.Clear();
            foreach (var name in names) Printers.Add(name);
            // Re-apply the saved choice so the picker shows it as selected
            ReceiptPrinter = printerToSelect;
        }
        finally
        {
            _loadingSettings = previous;
        }
    }

    private async Task RefreshShiftAsync()
    {
        try
        {
            // The open shift is looked up per counter, using the CounterNumber restored from
            // settings.
            _activeShift = await _client.PosShifts.GetActiveShiftAsync(_companyId, CounterNumber);
            HasActiveShift = _activeShift != null;
            ActiveShiftInfo = _activeShift != null
                ? $"Shift {_activeShift.ShiftNumber} · {_activeShift.CashierName} · Counter {_activeShift.CounterNumber}"
                : $"No shift open on counter {CounterNumber}";
            // The cashier shown is the open shift's cashier.
            if (_activeShift != null) CashierName = _activeShift.CashierName;
        }
        catch
        {
            // Any failure clears the shift state so the screen shows no open shift rather than a
            // stale one.
            _activeShift = null;
            HasActiveShift = false;
            ActiveShiftInfo = "Shift status unavailable";
        }
    }

    /// <summary>Today's bill count/total on the counter's sales type, plus the last bill.</summary>
    public async Task RefreshTodayAsync()
    {
        if (_companyId == Guid.Empty || SelectedVoucherType == null) return;
        // Each call takes a new ticket; only the call still holding the latest ticket applies its
        // results at the check below.
        var ticket = ++_todayRefresh;
        var typeId = SelectedVoucherType.Id; // captured on the UI thread before any await
        try
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            var bills = new List<VoucherListItemDto>();
            // Pages of 500, at most 40 pages (20,000 bills). With 1,200 bills, pages 1 and 2 are
            // full and page 3 returns 200, which is under 500, so the loop stops.
            for (var page = 1; page <= 40; page++)
            {
                var batch = await _client.Vouchers.GetVouchersAsync(
                    _companyId, today, today, typeId, page, 500);
                bills.AddRange(batch.Items);
                if (batch.Items.Count < 500 || bills.Count >= batch.TotalCount) break;
            }
            // Repeat/last-bill target
            var latest = await _client.Vouchers.GetLatestAsync(_companyId, typeId);
            // Checked after the last await, so a slower older refresh cannot overwrite newer
            // figures.
            if (ticket != _todayRefresh) return; // a newer refresh superseded this one
            // Cancelled bills stay out of the figures.
            var live = bills.Where(b => b.Status != VoucherStatus.Cancelled).ToList();
            // The total and count cover non-cancelled bills only, while the last bill below may
            // still be a cancelled one.
            TodayValue = live.Sum(b => b.Amount);
            TodayCaption = live.Count == 1 ? "1 bill today" : $"{live.Count} bills today";
            if (latest != null)
            {
                // Set only when no last-bill id is held yet, so an id already held is not
                // replaced.
                _lastBillId ??= latest.Id;
                HasLastBill = true;
                LastBillAmount = latest.Amount;
                LastBillNumber = latest.VoucherNumber;
                // The caption is the bill number plus "today", or the bill date as day and short
                // month; " · cancelled" is appended for a cancelled bill.
                LastBillCaption = latest.VoucherNumber + " · " +
                    (latest.VoucherDate == today ? "today" : latest.VoucherDate.ToString("dd-MMM")) +
                    (latest.Status == VoucherStatus.Cancelled ? " · cancelled" : "");
            }
            else
            {
                HasLastBill = false;
                LastBillAmount = 0;
                LastBillCaption = "No bill yet";
            }
        }
        catch
        {
            // The widget is cosmetic — never let it fail a bill
        }
    }

    private async Task RefreshItemsAndRetryAsync(string input, string typed)
    {
        // Within 20 seconds of the last refresh, a miss is reported at once without calling the
        // server.
        if (DateTime.UtcNow - _itemsRefreshedAt < TimeSpan.FromSeconds(20))
        {
            SetStatus($"No item found for \"{input}\".", error: true);
            return;
        }

        // The timestamp is taken before fetching, so a failed fetch also starts the 20-second
        // window.
        _itemsRefreshedAt = DateTime.UtcNow;
        try
        {
            var items = await _client.Inventory.GetStockItemsAsync(_companyId);
            CachedItems = items.ToList();
            // The same kind of match is checked against the fresh cache: exact barcode or part
            // number, or a name containing the input, all ignoring case.
            if (!CachedItems.Any(i =>
                string.Equals(i.Barcode, input, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(i.PartNumber, input, StringComparison.OrdinalIgnoreCase) ||
                i.Name.Contains(input, StringComparison.OrdinalIgnoreCase)))
            {
                SetStatus($"No item found for \"{input}\".", error: true);
                return;
            }
            // The typed text is put back in the scan box and the normal scan path is run again
            // against the refreshed cache.
            BarcodeInput = typed;
            ScanOrAddItem();
        }
        catch (Exception ex)
        {
            SetStatus($"No item found for \"{input}\" ({ex.Message}).", error: true);
        }
    }
}
