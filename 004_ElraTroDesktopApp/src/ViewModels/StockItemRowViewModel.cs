/*
 * A grid row's view model that copies a stock item DTO into bindable fields, keeps the
 * tax-inclusive rates and the margin in step with the exclusive rates and GST percentage, and
 * writes edits back to the server. Generated property hooks mark the row dirty and run the rate
 * math. The _isUpdatingMath flag stops the math's own assignments from re-entering those hooks.
 * SaveAsync builds an update command from the edited fields plus ids kept in _current, then stores
 * the server's reply as the new _current. ToggleFavoriteAsync saves the favourite flag through its
 * own endpoint, separately from the dirty-edit path.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.App.Infrastructure;
using BranoRel.Application.Features.Inventory.Dtos;
using System.Threading.Tasks;
using System.Linq;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A row in the inline-editable item grid. IsDirty marks unsaved edits;
/// SaveAsync persists just this item. Rates are exclusive of tax.
/// </summary>
public partial class StockItemRowViewModel : ObservableObject
{
    private readonly IElraTroClient _client;
    private readonly Guid _companyId;
    /// <summary>
    /// Receives success and failure text, so save and favourite errors are reported here rather
    /// than thrown to the grid.
    /// </summary>
    private readonly Action<string> _notifyStatus;
    /// <summary>The item as last loaded or saved on the server.</summary>
    private StockItemDto _current;
    /// <summary>Guards the margin/rate recalc against feedback loops while it is being edited.</summary>
    private bool _isUpdatingMath;

    public Guid Id { get; }

    /// <summary>
    /// Not editable in the row; it is passed unchanged into every update command.
    /// </summary>
    public decimal ReorderLevel { get; private set; }

    /// <summary>
    /// Fields are set through their backing fields rather than the generated properties, so no
    /// change hook runs and the row starts with IsDirty false. The closing RecalculateRates call
    /// leaves IsDirty false as well, because the inclusive-rate and margin hooks return early while
    /// the flag is set.
    /// </summary>
    public StockItemRowViewModel(StockItemDto dto, Guid companyId, IElraTroClient client, Action<string> notifyStatus)
    {
        _client = client;
        _companyId = companyId;
        _notifyStatus = notifyStatus;

        Id = dto.Id;
        _name = dto.Name;
        // A null or empty alias list becomes an empty string. SaveAsync later splits this text
        // back on commas.
        _aliasesText = dto.Aliases != null && dto.Aliases.Count > 0 ? string.Join(", ", dto.Aliases) : string.Empty;
        _partNumber = dto.PartNumber;
        _unitSymbol = dto.UnitSymbol;
        _alternateUnitSymbol = dto.AlternateUnitSymbol;
        _alternateUnitConversionFactor = dto.AlternateUnitConversionFactor;
        _itemGroupName = dto.ItemGroupName;
        _hsnCode = dto.HsnCode;
        _gstRatePercent = dto.GstRatePercent;
        _purchaseRate = dto.PurchaseRate;
        _salesRate = dto.SalesRate;
        _barcode = dto.Barcode;
        _isActive = dto.IsActive;
        _isFavorite = dto.IsFavorite;
        _mrp = StockItemCommands.MrpOf(dto);
        ReorderLevel = dto.ReorderLevel;
        _current = dto;

        // Initialize inclusive rates and margins on load
        RecalculateRates(false);
    }

    /// <summary>
    /// Set by the parent; invoked whenever this row's checkbox changes so the parent can
    /// show or hide the bulk action bar.
    /// </summary>
    public Action? CheckedChanged { get; set; }

    /// <summary>
    /// A predicate supplied by the parent. When it returns true, OnBarcodeChanged reverts typed
    /// barcodes that differ from the saved one. When it is null, barcodes stay editable.
    /// </summary>
    public System.Func<bool>? BarcodeLocked { get; set; }

    /// <summary>
    /// Recalculates margin percentage and inclusive rates (Purchase Rate Incl Tax, Sales Rate Incl Tax).
    /// </summary>
    private void RecalculateRates(bool fromPurchase)
    {
        // The early return keeps the assignments below from starting a second recalculation.
        if (_isUpdatingMath) return;
        _isUpdatingMath = true;

        // A null GST counts as 0%, so each inclusive rate then equals its exclusive rate.
        decimal gstRate = GstRatePercent ?? 0m;

        // For example, purchase 100 at 18% gives 118.00. Sales 125.50 at 5% gives 131.775, which
        // rounds away from zero to 131.78.
        PurchaseRateInclTax = Math.Round(PurchaseRate * (1m + gstRate / 100m), 2, MidpointRounding.AwayFromZero);
        SalesRateInclTax = Math.Round(SalesRate * (1m + gstRate / 100m), 2, MidpointRounding.AwayFromZero);

        MarginValue = Math.Round(SalesRate - PurchaseRate, 2, MidpointRounding.AwayFromZero);
        // The percentage is measured against the purchase rate, so purchase 80 and sales 100 give
        // a value of 20 and a percentage of 25.00. A purchase rate of 0 yields 0 instead of
        // dividing by zero.
        MarginPercent = PurchaseRate > 0 ? Math.Round((MarginValue / PurchaseRate) * 100m, 2, MidpointRounding.AwayFromZero) : 0m;

        _isUpdatingMath = false;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // With no company or no unsaved edits this is a no-op, so a repeated Save after success
        // sends nothing.
        if (_companyId == Guid.Empty || !IsDirty) return;
        // When BranchMasters.FromHq is set, only BranchMasters.Message is reported and nothing is
        // sent.
        if (BranchMasters.FromHq) { _notifyStatus(BranchMasters.Message); return; }
        // The finally block clears this flag whether the update succeeds or throws.
        IsSaving = true;
        try
        {
            // Text such as "a, ,b" becomes ["a","b"]. Blank text sends null.
            var aliases = !string.IsNullOrWhiteSpace(AliasesText)
                ? AliasesText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                : null;

            // Blank optional text becomes null and other text is trimmed. The alternate unit id
            // and item group id come from _current, because the row holds only their display
            // names.
            var cmd = StockItemCommands.Update(_current!, _companyId,
                Name.Trim(),
                SalesRate,
                PurchaseRate,
                string.IsNullOrWhiteSpace(HsnCode) ? null : HsnCode.Trim(),
                GstRatePercent,
                aliases,
                string.IsNullOrWhiteSpace(PartNumber) ? null : PartNumber.Trim(),
                string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim(),
                _current!.AlternateUnitId,
                AlternateUnitConversionFactor,
                _current.ItemGroupId,
                Mrp,
                ReorderLevel,
                isActive: IsActive);

            var updated = await _client.Inventory.UpdateStockItemAsync(_companyId, Id, cmd);
            // Later saves and the barcode lock compare against this server copy. The row's
            // displayed fields are not reloaded from it.
            _current = updated;
            IsDirty = false;
            _notifyStatus($"Updated item '{Name}' successfully.");
        }
        catch (System.Exception ex)
        {
            // IsDirty stays true on failure, so the edits remain and a later Save tries again.
            _notifyStatus($"Failed to update '{Name}': " + ex.Message);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [ObservableProperty] private bool _isChecked;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _aliasesText;

    [ObservableProperty]
    private string _partNumber;

    [ObservableProperty]
    private string _unitSymbol;

    [ObservableProperty]
    private string _alternateUnitSymbol;

    [ObservableProperty]
    private decimal? _alternateUnitConversionFactor;

    [ObservableProperty]
    private string _itemGroupName;

    [ObservableProperty]
    private string _hsnCode;

    [ObservableProperty]
    private decimal? _gstRatePercent;

    [ObservableProperty]
    private decimal _purchaseRate;

    [ObservableProperty]
    private decimal _purchaseRateInclTax;

    [ObservableProperty]
    private decimal _marginPercent;

    [ObservableProperty]
    private decimal _marginValue;

    [ObservableProperty]
    private decimal _salesRate;

    [ObservableProperty]
    private decimal _salesRateInclTax;

    [ObservableProperty]
    private decimal _mrp;

    [ObservableProperty]
    private string _barcode;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isDirty;

    partial void OnIsCheckedChanged(bool value) => CheckedChanged?.Invoke();

    // Any edit to one of these server-persisted fields marks the row dirty (so Save picks it up);
    // display-only flags (IsFavorite) must not dirty the row.
    partial void OnNameChanged(string value) => IsDirty = true;
    partial void OnPartNumberChanged(string value) => IsDirty = true;
    partial void OnHsnCodeChanged(string value) => IsDirty = true;
    /// <summary>
    /// Inclusive rates are rebuilt from the unchanged exclusive rates at the new GST.
    /// </summary>
    partial void OnGstRatePercentChanged(decimal? value)
    {
        IsDirty = true;
        RecalculateRates(false);
    }
    partial void OnPurchaseRateChanged(decimal value)
    {
        IsDirty = true;
        // When OnPurchaseRateInclTaxChanged sets this value under the flag, the inclusive rate the
        // user typed is not recomputed over.
        if (!_isUpdatingMath) RecalculateRates(true);
    }
    partial void OnPurchaseRateInclTaxChanged(decimal value)
    {
        // Values written by the rate math are ignored; only user edits are converted back to
        // exclusive.
        if (_isUpdatingMath) return;
        IsDirty = true;
        decimal gstRate = GstRatePercent ?? 0m;
        _isUpdatingMath = true;
        // For example, 118 at 18% gives 100.00. At 0% or null GST the typed value is copied as is.
        // The sales rates are left unchanged and only the margin follows.
        PurchaseRate = gstRate > 0 ? Math.Round(value / (1m + gstRate / 100m), 2, MidpointRounding.AwayFromZero) : value;
        MarginValue = Math.Round(SalesRate - PurchaseRate, 2, MidpointRounding.AwayFromZero);
        MarginPercent = PurchaseRate > 0 ? Math.Round((MarginValue / PurchaseRate) * 100m, 2, MidpointRounding.AwayFromZero) : 0m;
        _isUpdatingMath = false;
    }
    partial void OnMarginPercentChanged(decimal value)
    {
        if (_isUpdatingMath) return;
        IsDirty = true;
        _isUpdatingMath = true;
        // For example, purchase 80 with a 25% margin gives sales 100.00. MarginPercent is not
        // recomputed here, so the typed percentage stays even when rounding makes the actual one
        // slightly different.
        SalesRate = Math.Round(PurchaseRate * (1m + value / 100m), 2, MidpointRounding.AwayFromZero);
        
        decimal gstRate = GstRatePercent ?? 0m;
        SalesRateInclTax = Math.Round(SalesRate * (1m + gstRate / 100m), 2, MidpointRounding.AwayFromZero);
        MarginValue = Math.Round(SalesRate - PurchaseRate, 2, MidpointRounding.AwayFromZero);
        _isUpdatingMath = false;
    }
    partial void OnSalesRateChanged(decimal value)
    {
        IsDirty = true;
        if (!_isUpdatingMath) RecalculateRates(false);
    }
    partial void OnSalesRateInclTaxChanged(decimal value)
    {
        if (_isUpdatingMath) return;
        IsDirty = true;
        decimal gstRate = GstRatePercent ?? 0m;
        _isUpdatingMath = true;
        // Mirrors the purchase case: dividing out GST, e.g. 105 at 5% gives 100.00, and then
        // refreshing the margin against the purchase rate.
        SalesRate = gstRate > 0 ? Math.Round(value / (1m + gstRate / 100m), 2, MidpointRounding.AwayFromZero) : value;
        MarginValue = Math.Round(SalesRate - PurchaseRate, 2, MidpointRounding.AwayFromZero);
        MarginPercent = PurchaseRate > 0 ? Math.Round((MarginValue / PurchaseRate) * 100m, 2, MidpointRounding.AwayFromZero) : 0m;
        _isUpdatingMath = false;
    }
    partial void OnBarcodeChanged(string value)
    {
        // The new value is trimmed and compared without regard to case. A barcode equal to the
        // saved one passes and marks the row dirty.
        if (BarcodeLocked?.Invoke() == true
            && !string.Equals((value ?? "").Trim(), (_current!.Barcode ?? ""), StringComparison.OrdinalIgnoreCase))
        {
            // This assignment re-enters the hook. The nested call normally finds the value equal
            // to the saved barcode and marks the row dirty.
            Barcode = _current!.Barcode;   // revert the un-saveable edit
            _notifyStatus("Barcodes are generated automatically (Barcode Generation Setting) - a barcode can not be typed or changed.");
            return;
        }
        IsDirty = true;
    }
    partial void OnIsActiveChanged(bool value) => IsDirty = true;

    /// <summary>POS Favourites: marks this item for the POS's one-click "Favourites" quick-access list.</summary>
    [ObservableProperty]
    private bool _isFavorite;

    /// <summary>
    /// FavoriteGlyph and FavoriteTip are computed properties, so they need explicit change
    /// notifications to refresh the star and tooltip.
    /// </summary>
    partial void OnIsFavoriteChanged(bool value)
    {
        OnPropertyChanged(nameof(FavoriteGlyph));
        OnPropertyChanged(nameof(FavoriteTip));
    }

    [ObservableProperty] private bool _isSaving;

    public string FavoriteGlyph => IsFavorite ? "★" : "☆";
    public string FavoriteTip => IsFavorite ? "Remove from POS Favourites" : "Mark as POS Favourite";

    /// <summary>Raised after the favourite flag has been saved.</summary>
    public event Action<StockItemRowViewModel>? FavoriteChanged;

    [RelayCommand]
    public async Task ToggleFavoriteAsync()
    {
        if (_companyId == Guid.Empty) return;
        var target = !IsFavorite;
        IsFavorite = target;   // optimistic - the star + the row highlight flip immediately
        try
        {
            // The server's response is not used, and IsDirty is neither checked nor changed.
            await ErpApi.PostAsync<StockItemDto>(_client.HttpClient, $"api/v1/companies/{_companyId}/stock-items/{Id}/favorite", new { isFavorite = target });
            _notifyStatus(target ? "⭐ " + Name + " added to POS Favourites." : Name + " removed from POS Favourites.");
            // Raised only after the post succeeds; on failure the catch block reverts the flag
            // instead.
            FavoriteChanged?.Invoke(this);
        }
        catch (System.Exception ex)
        {
            IsFavorite = !target;   // revert so the star reflects what's actually saved
            _notifyStatus("Could not update the favourite: " + ErpApi.Friendly(ex));
        }
    }
}
