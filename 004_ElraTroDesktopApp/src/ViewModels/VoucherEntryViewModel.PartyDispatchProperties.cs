/*
 * Holds the bindable state for a voucher entry screen: buyer and consignee contact details,
 * dispatch and transport data, tax and net amounts, last-save status and section visibility flags.
 * Each field marked ObservableProperty gets a generated public property that raises change
 * notifications, so bound views update when a value is assigned.
 */
using System;
using System.Net.Http.Json;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client.Services;
using ElraTro.Desktop.Core.Security;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ElraTro.Desktop.App.Controls.ISpotAlterHost
{
    /// <summary>
    /// Non-nullable text fields start as empty strings so bindings never receive null; the nullable
    /// ones start null, meaning no value has been set.
    /// </summary>
    [ObservableProperty] private string _buyerPincode = string.Empty;
    [ObservableProperty] private string _buyerPhone = string.Empty;
    [ObservableProperty] private string _consigneeName = string.Empty;
    [ObservableProperty] private string _consigneeAddress = string.Empty;
    [ObservableProperty] private string? _consigneeState;
    [ObservableProperty] private string? _consigneeGstin;
    [ObservableProperty] private string _consigneePincode = string.Empty;
    [ObservableProperty] private string _consigneePhone = string.Empty;
    /// <summary>
    /// False by default, so the dispatch section starts hidden until this flag is set.
    /// </summary>
    [ObservableProperty] private bool _showDispatch;
    [ObservableProperty] private string _dispatchFromAddress = string.Empty;
    [ObservableProperty] private string _dispatchFromPincode = string.Empty;
    [ObservableProperty] private string? _dispatchFromState;
    [ObservableProperty] private string? _transportMode;
    [ObservableProperty] private string? _vehicleType;
    [ObservableProperty] private string? _vehicleNumber;
    [ObservableProperty] private string? _transporterId;
    [ObservableProperty] private string? _transporterName;
    [ObservableProperty] private string? _transportDocNo;
    [ObservableProperty] private DateTimeOffset? _transportDocDate;
    /// <summary>
    /// Nullable so a distance that was never entered stays distinct from an explicit zero.
    /// </summary>
    [ObservableProperty] private decimal? _distanceKm;
    [ObservableProperty] private decimal _chargesTotal;
    [ObservableProperty] private decimal _tdsAmount;
    [ObservableProperty] private decimal _tcsAmount;
    [ObservableProperty] private decimal _netPartyAmount;
    /// <summary>
    /// Both tax labels start as "(sales)" and keep that text until they are reassigned.
    /// </summary>
    [ObservableProperty] private string _tdsLabel = "(sales)";
    [ObservableProperty] private string _tcsLabel = "(sales)";
    /// <summary>
    /// Stays null until assigned, which marks a voucher with no recorded save id.
    /// </summary>
    [ObservableProperty] private Guid? _lastSavedId;
    [ObservableProperty] private string? _lastSavedText;
    [ObservableProperty] private bool _showVoucherDetails;
    [ObservableProperty] private bool _showPartySection;
    [ObservableProperty] private bool _showQuickAdd;
    [ObservableProperty] private bool _isPrintPromptOpen;
    [ObservableProperty] private BomDto? _selectedMfgBom;

    [ObservableProperty] private string _partySlabText = string.Empty;
}
