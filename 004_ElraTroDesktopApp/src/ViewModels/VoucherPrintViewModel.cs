/*
 * Loads a voucher and its company for a print view, deriving a heading and the amount in words,
 * and runs print, preview and share through VoucherPrinter. LoadVoucherAsync must complete first:
 * until Voucher is set, the three commands return without doing anything. Loading failures land in
 * ErrorMessage and command failures in PrintStatus, so none of them throws to the view. Close only
 * raises RequestClose for the host to act on.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.App.Infrastructure;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherPrintViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly VoucherPrinter _printer;
    public event Action? RequestClose;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private VoucherDto? _voucher;
    [ObservableProperty] private CompanyDto? _company;
    [ObservableProperty] private string _documentTitle = "TAX INVOICE";
    [ObservableProperty] private string _amountInWords = string.Empty;
    [ObservableProperty] private string? _printStatus;

    public VoucherPrintViewModel(IElraTroClient client, ISettingsStore settings, VoucherPrinter printer)
    {
        _client = client;
        _settings = settings;
        _printer = printer;
    }

    [RelayCommand]
    public async Task PrintAsync()
    {
        if (Voucher == null) return;
        try
        {
            // PreviewPageAsync passes true here instead; the text the printer returns becomes the
            // status shown.
            PrintStatus = await _printer.PrintAsync(Voucher.Id, false);
        }
        catch (Exception ex)
        {
            PrintStatus = "Could not print: " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task PreviewPageAsync()
    {
        if (Voucher == null) return;
        try
        {
            PrintStatus = await _printer.PrintAsync(Voucher.Id, true);
        }
        catch (Exception ex)
        {
            PrintStatus = "Could not open the preview: " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task ShareAsync()
    {
        if (Voucher == null) return;
        try
        {
            await _printer.OpenShareAsync(Voucher.Id);
            // A successful share clears any earlier status or error text.
            PrintStatus = null;
        }
        catch (Exception ex)
        {
            PrintStatus = "Could not send: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
    }

    private Guid GetCompanyId()
    {
        // The setting may be stored as a Guid or as text; the typed read is tried first, then the
        // string is parsed, and anything unparseable yields Guid.Empty.
        Guid? activeId = _settings.Get<Guid?>("ActiveCompanyId", null);
        if (activeId.HasValue) return activeId.Value;
        string? companyIdString = _settings.Get<string>("ActiveCompanyId");
        return Guid.TryParse(companyIdString, out Guid parsed) ? parsed : Guid.Empty;
    }

    public async Task LoadVoucherAsync(Guid voucherId)
    {
        var companyId = GetCompanyId();
        // Without an active company the load stops silently, leaving IsLoading, ErrorMessage and
        // any previous voucher untouched.
        if (companyId == Guid.Empty) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            Company = await _client.Companies.GetByIdAsync(companyId);
            Voucher = await _client.Vouchers.GetByIdAsync(companyId, voucherId);
            
            // Map document title from VoucherCategory
            DocumentTitle = Voucher.VoucherCategory switch
            {
                VoucherCategory.Sales => "TAX INVOICE",
                VoucherCategory.Purchase => "PURCHASE VOUCHER",
                VoucherCategory.Payment => "PAYMENT VOUCHER",
                VoucherCategory.Receipt => "RECEIPT VOUCHER",
                VoucherCategory.Contra => "CONTRA VOUCHER",
                VoucherCategory.DebitNote => "DEBIT NOTE",
                VoucherCategory.CreditNote => "CREDIT NOTE",
                _ => "JOURNAL VOUCHER"
            };

            // Convert amount to words
            decimal amountToConvert = Voucher.DebitTotal > 0 ? Voucher.DebitTotal : Voucher.CreditTotal;
            // The debit total is used when positive, otherwise the credit total; e.g. debit 0 and
            // credit 2500 converts 2500.
            AmountInWords = DocumentRenderer.AmountInWords(amountToConvert);
        }
        catch (Exception ex)
        {
            // Voucher and Company keep whatever was assigned before the failure, so a failed
            // voucher fetch can leave a new Company beside the old Voucher.
            ErrorMessage = "Failed to prepare print document: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the loading flag is always cleared.
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void Close()
    {
        RequestClose?.Invoke();
    }
}
