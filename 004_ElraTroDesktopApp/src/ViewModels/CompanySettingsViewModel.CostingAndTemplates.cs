/*
 * Handles three per-company settings areas: the invoice edit-approval policy, the company-wide
 * closing-stock costing method, and the message templates used for notifications, plus a WhatsApp
 * test send. Each load method reads a company-scoped route under CompanyBase and fills bound
 * collections and status text. The two save helpers compare the current choice with the last
 * loaded or saved value (_loadedEditApproval, _loadedCosting), call the server only when the two
 * differ, and then record the new value. Every template change that succeeds reloads the template
 * list from the server. Commands catch their failures and show them through ErpApi.Friendly, but
 * the two save helpers let exceptions reach their caller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Notifications.Commands;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Vouchers.EditApproval;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Per-company settings - the company's own identity and its in-use books date
/// range - as opposed to the application-wide settings (Settings > Home Screen).
/// Loads and saves the company's settings row; the books-date fields are
/// validated against the company's configured books beginning.
/// </summary>
public partial class CompanySettingsViewModel : ViewModelBase, IKeyboardScreen
{
    private async Task SaveInvoiceEditPolicyIfChangedAsync()
    {
        // Nothing is sent before the policy has been loaded, or when the mode is unchanged.
        if (EditApproval is null || _loaded is null
            || EditApproval.Mode == _loadedEditApproval) return;
        var saved = await _client.Vouchers.SetInvoiceEditPolicyAsync(_loaded.Id, EditApproval.Mode);
        // The mode the server returns is stored, so the next comparison is made against the
        // server's value.
        _loadedEditApproval = saved.Mode;
        DescribeEditPolicy(saved);
    }

    /// <summary>
    /// Loads the method that values closing stock and the methods on offer.
    /// Best effort - on an older server there is no reports route for it, and
    /// the statement falls back to the original moving-average method.
    /// </summary>
    private async Task LoadStockCostingAsync()
    {
        try
        {
            // If this request throws, CostingChoices is never cleared, so the choices already
            // listed stay on screen and only CostingInfo changes.
            var dto = await ErpApi.GetAsync<StockCostingDto>(
                _client.HttpClient, $"{CompanyBase}/reports/stock-costing");

            // Default first - the original method - then the allowed methods.
            CostingChoices.Clear();
            // A null Method stands for the default entry, so a null dto.Setting matches it in the
            // lookup below.
            CostingChoices.Add(new CostingChoice(null,
                "Default (moving average - the original method)",
                "Every item uses its own setting, otherwise the moving average."));
            foreach (var option in dto.Options)
                CostingChoices.Add(new CostingChoice(option.Method, option.Name, option.Description));

            _loadedCosting = dto.Setting;
            // A setting that matches none of the listed methods falls back to the default entry at
            // index 0.
            SelectedCosting = CostingChoices.FirstOrDefault(c => c.Method == dto.Setting)
                              ?? CostingChoices[0];

            // For example, an ItemOverrides of 3 gives "3 stock item(s) carry their own costing
            // method...".
            CostingInfo = dto.ItemOverrides > 0
                ? $"{dto.ItemOverrides} stock item(s) carry their own costing method (from "
                  + "Tally or the item master) - those always win over this company default."
                : "No stock item has its own costing method - this company default values "
                  + "all closing stock.";
        }
        catch (Exception ex)
        {
            CostingInfo = $"Stock costing is not available: {ErpApi.Friendly(ex)}";
        }
    }

    private async Task SaveStockCostingIfChangedAsync()
    {
        // Selecting the default entry sends a null method. Any other choice is sent as the text of
        // its Method value.
        if (SelectedCosting is null || SelectedCosting.Method == _loadedCosting) return;
        await ErpApi.PutAsync<StockCostingDto>(_client.HttpClient,
            $"{CompanyBase}/reports/stock-costing",
            new { method = SelectedCosting.Method?.ToString() });
        _loadedCosting = SelectedCosting.Method;
    }

    /// <summary>
    /// Prices closing stock under every method in place - what moving to
    /// unit-wise, item-wise, unit+item or lot-wise pricing would change.
    /// Read-only; nothing is posted or stored.
    /// </summary>
    [RelayCommand]
    public async Task CompareCostingAsync()
    {
        try
        {
            // This text stays visible while the request runs. It is then replaced by the total or
            // by the error.
            CostingComparisonInfo = "Working out closing stock under every method...";
            var dto = await ErpApi.GetAsync<StockCostingComparisonDto>(
                _client.HttpClient, $"{CompanyBase}/reports/stock-costing/compare");

            CostingComparison.Clear();
            foreach (var row in dto.Methods)
                CostingComparison.Add(row);

            // When AsOfDate is null, the date suffix is left out.
            CostingComparisonInfo =
                $"Closing stock under the current settings: ₹ {dto.CurrentValue:N2}"
                + (dto.AsOfDate is { } d ? $" (as on {d:dd-MMM-yyyy})" : "");
        }
        catch (Exception ex)
        {
            CostingComparisonInfo = ErpApi.Friendly(ex);
        }
    }

    private async Task LoadTemplatesAsync()
    {
        try
        {
            // On failure the existing MessageTemplates contents are kept and only TemplateStatus
            // changes.
            var list = await ErpApi.GetAsync<List<MessageTemplateDto>>(
                _client.HttpClient, $"{CompanyBase}/message-templates");
            MessageTemplates.Clear();
            foreach (var t in list) MessageTemplates.Add(t);
        }
        catch (Exception ex)
        {
            TemplateStatus = "Message templates are not available: " + ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public void NewTemplate()
    {
        // A null id marks the editor as creating a template, so SaveTemplateAsync will POST rather
        // than PUT.
        EditingTemplateId = null;
        TemplateName = string.Empty;
        TemplateChannel = TemplateChannels[0];
        TemplateCategory = TemplateCategories[0];
        // A starter message whose braced placeholders show the tags a template can use.
        TemplateText = "Dear {PartyName}, thank you for your purchase. {VoucherType} {VoucherNumber} dated {VoucherDate} for Rs. {Amount}. - {CompanyName}";
        TemplateIsDefault = false;
        IsTemplateEditorOpen = true;
    }

    [RelayCommand]
    public void EditTemplate(MessageTemplateDto? t)
    {
        t ??= SelectedTemplate;
        if (t is null) return;
        EditingTemplateId = t.Id;
        TemplateName = t.Name;
        // A channel or category code that is not in the lists shows as the first entry, and saving
        // the template then writes that entry's code.
        TemplateChannel = TemplateChannels.FirstOrDefault(c => c.Code == t.Channel) ?? TemplateChannels[0];
        TemplateCategory = TemplateCategories.FirstOrDefault(c => c.Code == t.VoucherCategory) ?? TemplateCategories[0];
        TemplateText = t.TemplateText;
        TemplateIsDefault = t.IsDefault;
        IsTemplateEditorOpen = true;
    }

    [RelayCommand]
    public void CancelTemplate() => IsTemplateEditorOpen = false;

    [RelayCommand]
    public void InsertPlaceholder(string? tag)
    {
        if (string.IsNullOrEmpty(tag)) return;
        // A space is added only between existing text and the tag. For example, "Dear" plus
        // "{PartyName}" gives "Dear {PartyName}", and null or empty text gives just the tag.
        TemplateText = (TemplateText ?? string.Empty)
            + (TemplateText?.EndsWith(' ') == false && TemplateText.Length > 0 ? " " : "")
            + tag;
    }

    [RelayCommand]
    public async Task SaveTemplateAsync()
    {
        // Both checks run before any request, so whitespace-only input never reaches the server.
        if (string.IsNullOrWhiteSpace(TemplateName) || string.IsNullOrWhiteSpace(TemplateText))
        {
            TemplateStatus = "Give the template a name and some message text.";
            return;
        }
        var body = new
        {
            name = TemplateName.Trim(),
            channel = TemplateChannel?.Code ?? "all",
            voucherCategory = TemplateCategory?.Code ?? "all",
            templateText = TemplateText.Trim(),
            isDefault = TemplateIsDefault
        };
        try
        {
            // An id set by EditTemplate updates that template. A null id set by NewTemplate
            // creates a new one.
            if (EditingTemplateId is { } id)
                await ErpApi.PutAsync<MessageTemplateDto>(_client.HttpClient,
                    $"{CompanyBase}/message-templates/{id}", body);
            else
                await ErpApi.PostAsync<MessageTemplateDto>(_client.HttpClient,
                    $"{CompanyBase}/message-templates", body);
            // The editor closes only after the request succeeds. On error it stays open and shows
            // the message.
            IsTemplateEditorOpen = false;
            TemplateStatus = $"Template '{body.name}' saved.";
            await LoadTemplatesAsync();
        }
        catch (Exception ex)
        {
            TemplateStatus = ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public async Task DeleteTemplateAsync(MessageTemplateDto? t)
    {
        // The row passed as the command parameter wins. Otherwise the selected template is used,
        // and with neither the command does nothing.
        t ??= SelectedTemplate;
        if (t is null) return;
        try
        {
            await ErpApi.DeleteAsync(_client.HttpClient, $"{CompanyBase}/message-templates/{t.Id}");
            TemplateStatus = $"Template '{t.Name}' deleted.";
            await LoadTemplatesAsync();
        }
        catch (Exception ex)
        {
            TemplateStatus = ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public async Task MakeTemplateDefaultAsync(MessageTemplateDto? t)
    {
        t ??= SelectedTemplate;
        if (t is null) return;
        try
        {
            // The status text below assumes the server keeps one default per channel and
            // transaction type.
            await ErpApi.PostAsync(_client.HttpClient,
                $"{CompanyBase}/message-templates/{t.Id}/set-default", new { isDefault = true });
            TemplateStatus = $"'{t.Name}' is now the default for its channel and transaction type.";
            await LoadTemplatesAsync();
        }
        catch (Exception ex)
        {
            TemplateStatus = ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public async Task ResetTemplatesAsync()
    {
        try
        {
            // The route takes an empty JSON object as its body. The list it returns is not used,
            // because the list is reloaded next.
            await ErpApi.PostAsync<List<MessageTemplateDto>>(_client.HttpClient,
                $"{CompanyBase}/message-templates/reset-defaults", new { });
            TemplateStatus = "The standard templates were restored.";
            await LoadTemplatesAsync();
        }
        catch (Exception ex)
        {
            TemplateStatus = ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public async Task TestWhatsAppAsync()
    {
        // The number is trimmed before it is sent and before it is shown.
        if (string.IsNullOrWhiteSpace(WhatsappTestPhone))
        {
            TemplateStatus = "Enter a mobile number to send the test message to.";
            return;
        }
        try
        {
            var result = await ErpApi.PostAsync<SendWhatsAppMessageResultDto>(
                _client.HttpClient, $"{CompanyBase}/notifications/test-whatsapp",
                new { testPhone = WhatsappTestPhone.Trim() });
            // A null result or Success false counts as a failure. The server's formatted number is
            // shown when it returns one, otherwise the number as typed.
            TemplateStatus = result is { Success: true }
                ? $"Test message sent to {result.FormattedRecipientPhone ?? WhatsappTestPhone.Trim()}."
                : $"WhatsApp test failed: {result?.ErrorMessage ?? "no reply from the provider"}";
        }
        catch (Exception ex)
        {
            TemplateStatus = "WhatsApp test failed: " + ErpApi.Friendly(ex);
        }
    }
}
