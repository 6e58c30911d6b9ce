using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Pos.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The counter's own state: its services, the open company and its store header, and the flags
/// and remembered values the other pieces of the view model share.
/// </summary>
public partial class PosBillingViewModel
{
    /// <summary>Each column's visibility is a POS.Columns.&lt;name&gt; setting.</summary>
    private const string ColumnKey = "POS.Columns.";

    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IHeldBillsManager _heldBills;
    private readonly IRawPrinter _rawPrinter;
    private readonly VoucherPrinter _voucherPrinter;

    private Guid _companyId;
    private CompanyDto? _company;
    private string? _storeAddress;
    private string? _storeGstin;
    private string? _storePhone;
    private CashierShiftDto? _activeShift;
    private Guid? _roundOffLedgerId;

    private BillListViewModel? _billList;
    private EComplianceViewModel? _compliance;

    private Guid? _lastBillId;
    private byte[]? _lastReceipt;
    private int _lastAfterSaveMode;
    private string? _partyFilledName;
    private string? _partyFilledPhone;

    private bool _loadingSettings;
    private bool _loadingColumns;
    private bool _newItemBusy;
    private bool _checkingSale;
    private bool _creditSlotsHooked;
    private int _todayRefresh;
    private int _slabRequest;
}
