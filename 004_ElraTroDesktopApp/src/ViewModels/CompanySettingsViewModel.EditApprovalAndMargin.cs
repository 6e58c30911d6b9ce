/*
 * Loads and saves three company-level settings: who must approve edits to saved invoices, the
 * margin-costing and production-cost methods, and entry alerts. It also holds the tab index
 * constants. Each call addresses the loaded company's id, else the ActiveCompanyId setting, else
 * Guid.Empty. Each load keeps the server's values apart from the bound selections, so the apply
 * step can skip a call when nothing changed. Load failures become status text rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Notifications.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class CompanySettingsViewModel : ViewModelBase, IKeyboardScreen
{
    /// <summary>
    /// Who must approve a change to a saved invoice. Always offers an explicit
    /// "off" — a company that has never heard of approvals behaves exactly as it
    /// did, and only an explicit choice turns a gate on.
    /// </summary>
    public static IReadOnlyList<EditApprovalChoice> EditApprovalChoices { get; } =
        new EditApprovalChoice[]
        {
            new(BranoRel.Domain.Enums.InvoiceEditApprovalMode.Off,
                "Off - users whose role may alter vouchers change saved invoices"),
            new(BranoRel.Domain.Enums.InvoiceEditApprovalMode.ManagerPassword,
                "Manager signs in to approve"),
            new(BranoRel.Domain.Enums.InvoiceEditApprovalMode.ManagerOtp,
                "One-time code to the manager's mobile"),
            new(BranoRel.Domain.Enums.InvoiceEditApprovalMode.ManagerPasswordOrOtp,
                "Manager signs in, or a code to the manager's mobile"),
        };

    /// <summary>
    /// What the sales screen does when a line is priced below what the item costs.
    /// </summary>
    public static IReadOnlyList<string> BelowCostModes { get; } =
        ["Off", "Warn (save anyway)", "Block (cannot save)"];

    public sealed record InvoiceLinkStatus(bool Available, bool Enabled, int Days, string Reason);

    public sealed record EditApprovalChoice(BranoRel.Domain.Enums.InvoiceEditApprovalMode Mode, string Label)
    {
        /// <summary>
        /// Returning the label lets a list or combo box that shows the record without a template
        /// display the readable text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Reads who may approve a change to a saved invoice — off when there is none,
    /// so this is safe to call on a box the owner has never opened.
    /// </summary>
    async Task LoadEditApprovalAsync()
    {
        try
        {
            var policy = await _client.Vouchers.GetInvoiceEditPolicyAsync(_loaded?.Id ?? _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty);
            // Stored apart from EditApproval, which the user can change after loading.
            _loadedEditApproval = policy.Mode;
            // A mode the server returns that is not in the list falls back to the first entry,
            // Off.
            EditApproval = EditApprovalChoices.FirstOrDefault(c => c.Mode == policy.Mode) ?? EditApprovalChoices[0];
            DescribeEditPolicy(policy);
        }
        catch (Exception ex)
        {
            // The previous EditApproval selection is left as it was; only the info text and
            // warning flag change.
            EditApprovalInfo = "Not available: " + ErpApi.Friendly(ex);
            EditApprovalWarning = true;
        }
    }

    // Reads the company's margin method and production-cost option.
    async Task LoadMarginCostingAsync()
    {
        try
        {
            var info = await MarginCostingApi.GetAsync(_client.HttpClient,
                _loaded?.Id ?? _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty);
            MarginChoices.Clear();
            foreach (var method in info.Methods)
            {
                MarginChoices.Add(method.Value == "Fifo"
                    ? method with { Value = MarginDefault, Name = method.Name + " - default" }
                    : method);
            }
            ProductionCostChoices.Clear();
            foreach (var option in info.ProductionCostOptions)
            {
                // Same sentinel swap as for margin methods, applied to the ActualMaterialCost
                // option.
                ProductionCostChoices.Add(option.Value == "ActualMaterialCost"
                    ? option with { Value = MarginDefault, Name = option.Name + " - default" }
                    : option);
            }
            _loadedMargin = info.Method ?? MarginDefault;
            _loadedProductionCost = info.ProductionCost ?? MarginDefault;
            // With no matching value the first choice is used. An empty list gives null, which
            // later makes the apply step return at once.
            SelectedMargin = MarginChoices.FirstOrDefault(c => c.Value == _loadedMargin) ?? MarginChoices.FirstOrDefault();
            SelectedProductionCost = ProductionCostChoices.FirstOrDefault(c => c.Value == _loadedProductionCost) ?? ProductionCostChoices.FirstOrDefault();
            MarginInfo = info.Summary;
        }
        catch (Exception ex)
        {
            MarginInfo = "Margin costing is not available: " + ErpApi.Friendly(ex);
        }
    }

    async Task ApplyMarginCostingAsync()
    {
        // Nothing is sent until both selections exist.
        if (SelectedMargin is null || SelectedProductionCost is null) return;
        // An unchanged pair makes no server call.
        if (SelectedMargin.Value == _loadedMargin && SelectedProductionCost.Value == _loadedProductionCost) return;
        // The sentinel is sent as null, the reverse of the mapping on load, so choosing the
        // default entry stores no explicit method.
        var info = await MarginCostingApi.SetAsync(_client.HttpClient,
            _loaded?.Id ?? _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty,
            SelectedMargin.Value == MarginDefault ? null : SelectedMargin.Value,
            SelectedProductionCost.Value == MarginDefault ? null : SelectedProductionCost.Value);
        // The baseline is reset from the server's reply, so applying the same selection again
        // makes no call.
        _loadedMargin = info.Method ?? MarginDefault;
        _loadedProductionCost = info.ProductionCost ?? MarginDefault;
        MarginInfo = info.Summary;
    }

    /// <summary>
    /// Fixed tab positions, 0 to 11, used as indexes into the settings screen's tabs.
    /// </summary>
    public static class Tabs
    {
        public const int Company = 0;
        public const int Features = 1;
        public const int Gst = 2;
        public const int BankUpi = 3;
        public const int CashShifts = 4;
        public const int Sales = 5;
        public const int Purchase = 6;
        public const int StockValuation = 7;
        public const int PaymentGateway = 8;
        public const int SmsWhatsApp = 9;
        public const int MessageTemplates = 10;
        public const int CustomerSharing = 11;
    }

    async Task LoadAlertsAsync()
    {
        try
        {
            var settings = await EntryAlertsApi.GetSettingsAsync(_client,
                _loaded?.Id ?? _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty);
            // The cleaned copy becomes the baseline and is what gets displayed.
            _loadedAlerts = settings.Clean();
            ShowAlerts(_loadedAlerts);
        }
        catch
        {
            // Any failure clears the baseline, and the error is not shown to the user.
            _loadedAlerts = null!;
        }
    }
}
