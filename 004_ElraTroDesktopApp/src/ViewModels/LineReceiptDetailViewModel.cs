using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.RouteCollections;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One payment line's slip, with the hand-over actions the manager can take on it: cash
/// handed over, the line cancelled, and re-sending the slip to the party.
/// Every action returns the refreshed detail.
/// </summary>
public partial class LineReceiptDetailViewModel : ObservableObject
{
    private readonly HttpClient _http;
    private readonly Guid _companyId;

    public LineReceiptDetailViewModel(HttpClient http, Guid companyId, string companyName)
    {
        _http = http;
        _companyId = companyId;
        CompanyName = companyName;
    }

    public string CompanyName { get; }

    [ObservableProperty]
    private RouteCollectionDto? _receipt;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _resultText;

    /// <summary>False for a receipt that has been handed over or cancelled.</summary>
    public bool CanHandOver { get; init; } = true;

    /// <summary>False for a receipt that may not be cancelled.</summary>
    public bool CanCancel { get; init; } = true;

    /// <summary>Raised after a change, so the list behind can refresh.</summary>
    public event Action? Changed;

    public async Task LoadAsync(Guid id)
    {
        IsBusy = true;
        try
        {
            // A failed load leaves Receipt as it was and shows the error message instead.
            Receipt = await RouteCollectionApis.RouteCollectionAsync(_http, _companyId, id);
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsBusy = false; }
    }

    public string Message(RouteCollectionLineDto line) => Receipt is null
        ? string.Empty
        : RouteCollectionPrint.LineMessage(Receipt, line, CompanyName);

    public string SlipHtml() => Receipt is null
        ? string.Empty
        : RouteCollectionPrint.ToHtml(Receipt, CompanyName);

    public async Task<bool> HandOverAsync(string receivedBy, decimal amount, string note)
    {
        if (Receipt is null) return false;
        // The returned detail replaces Receipt, so the slip reflects the new state without a
        // separate reload.
        return await Run(async () => Receipt = await RouteCollectionApis.HandOverRouteCollectionAsync(
            _http, _companyId, Receipt.Id, receivedBy.Trim(), amount, string.IsNullOrWhiteSpace(note) ? null : note.Trim()), true);
    }

    public async Task<bool> CancelAsync(string reason)
    {
        if (Receipt is null) return false;
        return await Run(async () => Receipt = await RouteCollectionApis.CancelRouteCollectionAsync(
            _http, _companyId, Receipt.Id, reason.Trim()), true);
    }

    public async Task NotifyAsync(string channel)
    {
        if (Receipt is null) return;
        // Stays empty if the send fails, in which case the method returns before reporting.
        IReadOnlyList<RouteCollectionNotifyResultDto> rows = [];
        if (!await Run(async () => rows = await RouteCollectionApis.NotifyRouteCollectionAsync(
                _http, _companyId, Receipt.Id, channel, null), false)) return;
        var sent = rows.Count(r => r.Sent);
        var detail = rows.Where(r => !r.Sent).Select(r => $"• {r.Name}: {r.Error}").ToList();
        // Any channel other than "sms" is labelled WhatsApp.
        ResultText = $"{(channel == "sms" ? "SMS" : "WhatsApp")}: {sent} of {rows.Count} sent."
            + (detail.Count > 0 ? "\n" + string.Join("\n", detail) : string.Empty);
        // Refresh so resends show in the send log.
        try { Receipt = await RouteCollectionApis.RouteCollectionAsync(_http, _companyId, Receipt.Id); }
        catch { }
    }

    private async Task<bool> Run(Func<Task> action, bool changed)
    {
        IsBusy = true;
        // The previous error is cleared so a successful retry does not keep showing it.
        ErrorMessage = null;
        try
        {
            await action();
            // Changed is raised only on success, before IsBusy is cleared.
            if (changed) Changed?.Invoke();
            return true;
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); return false; }
        finally { IsBusy = false; }
    }
}
