/*
 * Drives the reward-points settings screen for the active company, against a company-scoped
 * loyalty endpoint. LoadAsync fills the pickers, the programme settings, four rule lists and the
 * offers. Each add, remove or save command then sends one request through RunAsync and reloads the
 * affected list, so the grids show the server's data in a fixed order. Selection-change hooks copy
 * a chosen row into the entry fields; saving those fields sends the matched row's id back as an
 * update. The sweep commands start server jobs and hand off to StartPolling, whose loop Close
 * cancels through a shared cancellation source.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Loyalty.Commands;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Application.Features.Loyalty.Queries;
using BranoRel.Application.Features.PriceLists.Dtos;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The reward-points programme setup: the master switch, the earn rate and what it
/// is calculated on, the rate for each price list, the GP% tier bands, the redemption ladder, the
/// campaign offers, and the back-fill / back-date recalculation sweeps.
///
/// The sweeps run on the server, so this view polls the status endpoints
/// instead of holding a request open.
/// </summary>
public partial class LoyaltySettingsViewModel(
    IElraTroClient client,
    ISettingsStore settings)
    : ViewModelBase
{
    private readonly IElraTroClient _client = client;
    private readonly ISettingsStore _settings = settings;
    /// <summary>
    /// Owns the current status-polling loop. StartPolling cancels and replaces it, and Close
    /// cancels it, so at most one loop keeps rewriting the sweep status text.
    /// </summary>
    private CancellationTokenSource? _pollCts;

    [ObservableProperty] private int _selectedTab;
    /// <summary>
    /// LoadAsync and RunAsync share these three fields. ErrorMessage is cleared at the start of
    /// each run, while StatusMessage is only overwritten on success.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private bool _isEnabled;

    /// <summary>
    /// SelectedBasis is the only input of the three computed properties named here, so changing it
    /// must raise their change notifications for the view to refresh them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsesSaleValue), nameof(UsesGrossProfit), nameof(BasisHint))]
    private ChoiceItem<PointCalculationBasis>? _selectedBasis;

    [ObservableProperty] private decimal _pointsPerRupee;
    [ObservableProperty] private decimal _pointsPerRupeeOfGrossProfit;
    [ObservableProperty] private decimal _redemptionRupeesPerPoint;
    /// <summary>
    /// Held as a decimal for the editor, but SaveProgrammeAsync casts it to int, which truncates
    /// toward zero: 10.7 is sent as 10.
    /// </summary>
    [ObservableProperty] private decimal _minRedeemablePoints;
    /// <summary>
    /// A PickerItem whose Id is Guid.Empty stands for "every" group; SaveProgrammeAsync turns that
    /// entry into null.
    /// </summary>
    [ObservableProperty] private PickerItem? _eligibleStockGroup;
    [ObservableProperty] private PickerItem? _eligibleAccountGroup;

    [ObservableProperty] private PickerItem? _newRatePriceList;
    /// <summary>
    /// Entry fields for one price-list rate; OnSelectedPriceListRateChanged fills them when a grid
    /// row is picked. The rate starts at 1 point per rupee.
    /// </summary>
    [ObservableProperty] private decimal _newRatePoints = 1m;
    [ObservableProperty] private RewardPointsPriceListRateDto? _selectedPriceListRate;

    [ObservableProperty] private PickerItem? _newBandGroup;
    /// <summary>
    /// Entry fields for an item-group band; AddGpTierBandAsync treats an existing band with the
    /// same group and exact min GP% as the row to update.
    /// </summary>
    [ObservableProperty] private decimal _newBandMinGp;
    [ObservableProperty] private decimal _newBandPoints;
    [ObservableProperty] private RewardPointsGpTierBandDto? _selectedGpTierBand;

    /// <summary>
    /// Whole-invoice GP% bands: the bill's overall GP% reaches a min% -> points per 1,000 rupees.
    /// </summary>
    [ObservableProperty] private decimal _newInvoiceBandMinGp;
    [ObservableProperty] private decimal _newInvoiceBandPoints;
    [ObservableProperty] private RewardPointsInvoiceGpTierBandDto? _selectedInvoiceGpTierBand;

    /// <summary>
    /// NewSlabMinPoints is a decimal, but it is cast to int both for matching an existing slab and
    /// for sending, so fractions are dropped.
    /// </summary>
    [ObservableProperty] private decimal _newSlabMinPoints;
    [ObservableProperty] private decimal _newSlabRupees;
    [ObservableProperty] private RewardPointsRedemptionSlabDto? _selectedRedemptionSlab;

    /// <summary>
    /// Doubles as the edit target: while it is null, SaveOfferAsync creates a new offer; otherwise
    /// it updates this offer's id.
    /// </summary>
    [ObservableProperty] private OfferDto? _selectedOffer;
    [ObservableProperty] private string _offerTitle = string.Empty;
    [ObservableProperty] private string? _offerDescription;
    [ObservableProperty] private ChoiceItem<OfferDiscountType>? _offerTypeChoice;
    [ObservableProperty] private decimal _offerDiscountValue;
    [ObservableProperty] private decimal? _offerMinOrder;
    [ObservableProperty] private DateTime? _offerValidFrom;
    [ObservableProperty] private DateTime? _offerValidTo;
    [ObservableProperty] private bool _offerIsActive = true;

    /// <summary>
    /// Replaced by the sweep-start commands and by RefreshSweepStatusAsync. The polling loop reads
    /// these strings and stops once neither starts with "Running".
    /// </summary>
    [ObservableProperty] private string _backfillStatus = "Not run in this session.";
    [ObservableProperty] private string _recalcStatus = "Not run in this session.";

    /// <summary>
    /// Bases[0] (sale value) is the fallback whenever the server's basis has no match here or
    /// nothing is selected.
    /// </summary>
    public IReadOnlyList<ChoiceItem<PointCalculationBasis>> Bases { get; } =
    [
        new(PointCalculationBasis.SaleValue, "Sale value (points per ₹ of the bill)"),
        new(PointCalculationBasis.GrossProfit, "Gross profit (points per ₹ of GP)"),
        new(PointCalculationBasis.GpPercentTierByItemGroup, "GP% tiers by item group"),
        new(PointCalculationBasis.GpPercentTierWholeInvoice, "GP% tiers on the whole invoice")
    ];

    /// <summary>
    /// StockGroups and AccountGroups always begin with a Guid.Empty "every" entry after a load.
    /// PriceLists has no such entry.
    /// </summary>
    public ObservableCollection<PickerItem> StockGroups { get; } = [];
    public ObservableCollection<PickerItem> AccountGroups { get; } = [];
    public ObservableCollection<PickerItem> PriceLists { get; } = [];
    public ObservableCollection<RewardPointsPriceListRateDto> PriceListRates { get; } = [];
    public ObservableCollection<RewardPointsGpTierBandDto> GpTierBands { get; } = [];
    public ObservableCollection<RewardPointsInvoiceGpTierBandDto> InvoiceGpTierBands { get; } = [];
    public ObservableCollection<RewardPointsRedemptionSlabDto> RedemptionSlabs { get; } = [];
    public ObservableCollection<OfferDto> Offers { get; } = [];

    /// <summary>
    /// DiscountTypes[0] (percentage) is the default and the fallback wherever an offer type is
    /// missing or unmatched.
    /// </summary>
    public IReadOnlyList<ChoiceItem<OfferDiscountType>> DiscountTypes { get; } =
    [
        new(OfferDiscountType.Percentage, "Percentage (%)"),
        new(OfferDiscountType.FlatAmount, "Flat amount (₹)")
    ];

    /// <summary>
    /// Raised by Close after polling has been cancelled.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// Read from settings on every access, so later URLs follow any change to the active company. A
    /// missing value becomes Guid.Empty, which LoadAsync, RunAsync and RefreshSweepStatusAsync all
    /// treat as "no company".
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;
    /// <summary>
    /// With a company id of g this yields "api/v1/companies/g/loyalty", the prefix of every loyalty
    /// request below.
    /// </summary>
    private string Base => $"api/v1/companies/{CompanyId}/loyalty";
    private HttpClient Http => _client.HttpClient;

    /// <summary>True when points are earned on the bill value rather than on gross profit.</summary>
    public bool UsesSaleValue => SelectedBasis?.Value == PointCalculationBasis.SaleValue;

    /// <summary>True when points are earned on the gross profit a bill generates.</summary>
    public bool UsesGrossProfit => SelectedBasis?.Value == PointCalculationBasis.GrossProfit;

    /// <summary>
    /// A null selection falls into the default branch and shows the sale-value text, matching the
    /// Bases[0] fallback used on save.
    /// </summary>
    public string BasisHint => SelectedBasis?.Value switch
    {
        PointCalculationBasis.GpPercentTierByItemGroup =>
            "Points come from the 'GP% Tiers by Item Group' tab: the highest band each item " +
            "group's GP% reaches wins.",
        PointCalculationBasis.GpPercentTierWholeInvoice =>
            "Points come from the 'GP% Tiers - Whole Invoice' tab, evaluated once on the whole " +
            "bill's GP%.",
        PointCalculationBasis.GrossProfit =>
            "Points are earned on the gross profit each bill generates.",
        _ => "Points are earned on the bill value. Price lists with their own rate " +
             "(next tab) override this rate."
    };

    public async Task InitializeAsync()
    {
        // Sets the offer type before the first load so the offer form has a type even when nothing
        // is selected.
        OfferTypeChoice = DiscountTypes[0];
        await LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Without a company every URL would carry Guid.Empty, so the load stops here with a
        // message instead.
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Select a company first (Companies > Companies).";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var groups = await _client.Inventory.GetItemGroupsAsync(CompanyId);
            // Each picker is cleared and rebuilt with the sentinel first and the groups sorted by
            // name, so index 0 is always the "every" entry used as a fallback below.
            StockGroups.Clear();
            StockGroups.Add(new PickerItem(Guid.Empty, "(Every item group)"));
            foreach (var group in groups.OrderBy(g => g.Name))
                StockGroups.Add(new PickerItem(group.Id, group.Name));

            var customers = await _client.AccountGroups.GetAllAsync(CompanyId);
            AccountGroups.Clear();
            AccountGroups.Add(new PickerItem(Guid.Empty, "(Every customer)"));
            foreach (var group in customers.OrderBy(g => g.Name))
                AccountGroups.Add(new PickerItem(group.Id, group.Name));

            // Price lists may be unavailable - the rate-by-price-list section is simply left
            // empty in that case.
            try
            {
                // PriceLists.Clear comes after this await, so if the request fails the previous
                // price lists stay in the picker.
                var lists = await ErpApi.GetAsync<List<PriceListDto>>(
                    Http, $"api/v1/companies/{CompanyId}/pricelists");
                PriceLists.Clear();
                foreach (var list in lists.OrderBy(p => p.Name))
                    PriceLists.Add(new PickerItem(list.Id, list.Name));
            }
            catch
            {
                // Ignored - the rest of the programme still loads without price lists.
            }

            // The settings, ladders and offers are not guarded: any failure from here jumps to the
            // outer catch, and "Loaded." is not shown.
            var s = await ErpApi.GetAsync<RewardPointsSettingDto>(Http, $"{Base}/settings");
            IsEnabled = s.IsEnabled;
            SelectedBasis = Bases.FirstOrDefault(b => b.Value == s.CalculationBasis) ?? Bases[0];
            PointsPerRupee = s.PointsPerRupee;
            PointsPerRupeeOfGrossProfit = s.PointsPerRupeeOfGrossProfit;
            RedemptionRupeesPerPoint = s.RedemptionRupeesPerPoint;
            MinRedeemablePoints = s.MinRedeemablePoints;
            // A null group id maps to the Guid.Empty sentinel. An id not found among the loaded
            // groups also falls back to index 0, the "every" entry.
            EligibleStockGroup = StockGroups.FirstOrDefault(g => g.Id == (s.EligibleStockGroupId ?? Guid.Empty))
                                 ?? StockGroups[0];
            EligibleAccountGroup = AccountGroups.FirstOrDefault(g => g.Id == (s.EligibleAccountGroupId ?? Guid.Empty))
                                   ?? AccountGroups[0];

            // The ladders must load after the pickers, because the selection hooks look rows up in
            // StockGroups and PriceLists.
            await ReloadLaddersAsync();
            await ReloadOffersAsync();
            StatusMessage = "Loaded.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Four GETs run one after another, each sorted for display. Rates are ordered by name and
    /// slabs by ascending min points. Both band lists are ordered by negated min GP%, highest
    /// first: bands at 10% and 20% for one group list as 20 then 10.
    /// </summary>
    private async Task ReloadLaddersAsync()
    {
        Fill(PriceListRates, await ErpApi.GetAsync<List<RewardPointsPriceListRateDto>>(
            Http, $"{Base}/settings/pricelist-rates"), x => x.PriceListName.ToUpperInvariant());
        Fill(GpTierBands, await ErpApi.GetAsync<List<RewardPointsGpTierBandDto>>(
            Http, $"{Base}/settings/gp-tier-bands"), x => (x.StockItemGroupName.ToUpperInvariant(), -x.MinGpPercent));
        Fill(InvoiceGpTierBands, await ErpApi.GetAsync<List<RewardPointsInvoiceGpTierBandDto>>(
            Http, $"{Base}/settings/invoice-gp-tier-bands"), x => -x.MinGpPercent);
        Fill(RedemptionSlabs, await ErpApi.GetAsync<List<RewardPointsRedemptionSlabDto>>(
            Http, $"{Base}/settings/redemption-slabs"), x => x.MinPoints);
    }

    /// <summary>
    /// The key puts active offers (0) before inactive ones (1), then orders by title ignoring case.
    /// </summary>
    private async Task ReloadOffersAsync() => Fill(Offers,
        await ErpApi.GetAsync<List<OfferDto>>(Http, $"{Base}/offers"),
        x => (x.IsActive ? 0 : 1, x.Title.ToUpperInvariant()));

    /// <summary>
    /// Clears the grid and adds the items in key order. OrderBy is stable, so rows with equal keys
    /// keep the server's order.
    /// </summary>
    private static void Fill<T, TKey>(ObservableCollection<T> target, IEnumerable<T> items, Func<T, TKey> order)
    {
        target.Clear();
        foreach (var item in items.OrderBy(order))
            target.Add(item);
    }

    /// <summary>
    /// Common wrapper for commands that change data. It shows the busy state, routes any exception
    /// to ErrorMessage, and sets the done text only after the action succeeds. Without a company it
    /// returns with no message at all.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string done)
    {
        if (CompanyId == Guid.Empty) return;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            await action();
            StatusMessage = done;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public Task SaveProgrammeAsync()
    {
        // All four values are checked at once, and nothing is sent if any is negative.
        if (PointsPerRupee < 0 || PointsPerRupeeOfGrossProfit < 0
            || RedemptionRupeesPerPoint < 0 || MinRedeemablePoints < 0)
        {
            ErrorMessage = "Rates and points cannot be negative.";
            return Task.CompletedTask;
        }

        // The body's property names are chosen to match the server's fields. The "every" sentinel
        // is sent as null, and a missing basis selection sends sale value.
        return RunAsync(async () => await ErpApi.PutAsync(Http, $"{Base}/settings", new
        {
            pointsPerRupee = PointsPerRupee,
            redemptionRupeesPerPoint = RedemptionRupeesPerPoint,
            minRedeemablePoints = (int)MinRedeemablePoints,
            isEnabled = IsEnabled,
            calculationBasis = (SelectedBasis ?? Bases[0]).Value,
            pointsPerRupeeOfGrossProfit = PointsPerRupeeOfGrossProfit,
            eligibleStockGroupId = EligibleStockGroup?.Id == Guid.Empty ? (Guid?)null : EligibleStockGroup?.Id,
            eligibleAccountGroupId = EligibleAccountGroup?.Id == Guid.Empty ? (Guid?)null : EligibleAccountGroup?.Id
        }), "Reward points programme saved.");
    }

    [RelayCommand]
    public Task AddPriceListRateAsync()
    {
        // Nothing is checked against existing rows here, because the price list's id goes into the
        // URL rather than into the body.
        if (NewRatePriceList is null) { ErrorMessage = "Choose a price list."; return Task.CompletedTask; }
        if (NewRatePoints < 0) { ErrorMessage = "Points per rupee cannot be negative."; return Task.CompletedTask; }

        return RunAsync(async () =>
        {
            await ErpApi.PutAsync(Http, $"{Base}/settings/pricelist-rates/{NewRatePriceList.Id}",
                new { pointsPerRupee = NewRatePoints });
            await ReloadLaddersAsync();
        }, "Rate saved for " + NewRatePriceList.Name + ".");
    }

    [RelayCommand]
    public Task RemovePriceListRateAsync()
    {
        // Captured into a local so the delete and the message use the row chosen at click time,
        // even if the grid selection changes during the awaits.
        var selected = SelectedPriceListRate;
        if (selected is null) { StatusMessage = "Select a rate in the list first."; return Task.CompletedTask; }

        return RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(Http, $"{Base}/settings/pricelist-rates/{selected.PriceListId}");
            await ReloadLaddersAsync();
        }, "Removed the rate for " + selected.PriceListName + ".");
    }

    [RelayCommand]
    public Task AddGpTierBandAsync()
    {
        // A band needs one real item group, so the "every item group" sentinel is rejected.
        if (NewBandGroup is null || NewBandGroup.Id == Guid.Empty)
        { ErrorMessage = "Choose an item group for the band."; return Task.CompletedTask; }
        if (NewBandMinGp < 0 || NewBandMinGp > 100 || NewBandPoints < 0)
        { ErrorMessage = "Min GP% must be 0-100 and points cannot be negative."; return Task.CompletedTask; }

        // The lookup uses the list as last loaded. If group X already has a 15% band, entering 15%
        // with new points sends that band's id and updates it; entering 16% sends a null id and
        // adds a band.
        var existing = GpTierBands.FirstOrDefault(b => b.StockItemGroupId == NewBandGroup.Id && b.MinGpPercent == NewBandMinGp);

        return RunAsync(async () =>
        {
            await ErpApi.PutAsync(Http, $"{Base}/settings/gp-tier-bands", new
            {
                id = existing?.Id,
                stockItemGroupId = NewBandGroup.Id,
                minGpPercent = NewBandMinGp,
                pointsPerThousandRupees = NewBandPoints
            });
            await ReloadLaddersAsync();
        }, "GP% band saved.");
    }

    [RelayCommand]
    public Task RemoveGpTierBandAsync()
    {
        var selected = SelectedGpTierBand;
        if (selected is null) { StatusMessage = "Select a band first."; return Task.CompletedTask; }

        return RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(Http, $"{Base}/settings/gp-tier-bands/{selected.Id}");
            await ReloadLaddersAsync();
        }, "Band removed.");
    }

    [RelayCommand]
    public Task AddInvoiceGpTierBandAsync()
    {
        if (NewInvoiceBandMinGp < 0 || NewInvoiceBandMinGp > 100 || NewInvoiceBandPoints < 0)
        { ErrorMessage = "Min GP% must be 0-100 and points cannot be negative."; return Task.CompletedTask; }

        // Invoice bands have no group, so only an exact min GP% match turns the save into an
        // update.
        var existing = InvoiceGpTierBands.FirstOrDefault(b => b.MinGpPercent == NewInvoiceBandMinGp);

        return RunAsync(async () =>
        {
            await ErpApi.PutAsync(Http, $"{Base}/settings/invoice-gp-tier-bands", new
            {
                id = existing?.Id,
                minGpPercent = NewInvoiceBandMinGp,
                pointsPerThousandRupees = NewInvoiceBandPoints
            });
            await ReloadLaddersAsync();
        }, "Invoice GP% band saved.");
    }

    [RelayCommand]
    public Task RemoveInvoiceGpTierBandAsync()
    {
        var selected = SelectedInvoiceGpTierBand;
        if (selected is null) { StatusMessage = "Select a band first."; return Task.CompletedTask; }

        return RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(Http, $"{Base}/settings/invoice-gp-tier-bands/{selected.Id}");
            await ReloadLaddersAsync();
        }, "Band removed.");
    }

    [RelayCommand]
    public Task AddRedemptionSlabAsync()
    {
        if (NewSlabMinPoints < 0 || NewSlabRupees < 0)
        { ErrorMessage = "Points and rupees cannot be negative."; return Task.CompletedTask; }

        // The int cast makes 500.9 match an existing 500-point slab, and 500 is also what gets
        // sent.
        var existing = RedemptionSlabs.FirstOrDefault(s => s.MinPoints == (int)NewSlabMinPoints);

        return RunAsync(async () =>
        {
            await ErpApi.PutAsync(Http, $"{Base}/settings/redemption-slabs", new
            {
                id = existing?.Id,
                minPoints = (int)NewSlabMinPoints,
                rupeesPerPoint = NewSlabRupees
            });
            await ReloadLaddersAsync();
        }, "Redemption slab saved.");
    }

    [RelayCommand]
    public Task RemoveRedemptionSlabAsync()
    {
        var selected = SelectedRedemptionSlab;
        if (selected is null) { StatusMessage = "Select a slab first."; return Task.CompletedTask; }

        return RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(Http, $"{Base}/settings/redemption-slabs/{selected.Id}");
            await ReloadLaddersAsync();
        }, "Slab removed.");
    }

    /// <summary>Clears the form so a new campaign can be entered.</summary>
    [RelayCommand]
    public void NewOffer()
    {
        // OnSelectedOfferChanged returns early on null, so clearing the selection first leaves the
        // reset below to these assignments. The valid-from date defaults to today.
        SelectedOffer = null;
        OfferTitle = string.Empty;
        OfferDescription = null;
        OfferTypeChoice = DiscountTypes[0];
        OfferDiscountValue = 0;
        OfferMinOrder = null;
        OfferValidFrom = DateTime.Today;
        OfferValidTo = null;
        OfferIsActive = true;
    }

    [RelayCommand]
    public Task SaveOfferAsync()
    {
        if (string.IsNullOrWhiteSpace(OfferTitle)) { ErrorMessage = "Give the offer a title."; return Task.CompletedTask; }
        var type = (OfferTypeChoice ?? DiscountTypes[0]).Value;
        // A percentage above 100 is rejected, but a flat amount is not capped: 150 fails as a
        // percentage and passes as a flat amount.
        if (OfferDiscountValue <= 0 || (type == OfferDiscountType.Percentage && OfferDiscountValue > 100))
        { ErrorMessage = "Discount must be above zero (and at most 100 for a percentage)."; return Task.CompletedTask; }
        // The dates are compared only when both are set; an open start or end is allowed.
        if (OfferValidFrom is not null && OfferValidTo is not null && OfferValidTo < OfferValidFrom)
        { ErrorMessage = "'Valid to' is before 'Valid from'."; return Task.CompletedTask; }

        // Captured before the request, so the choice between create and update, and the done text,
        // cannot change during the await.
        var editing = SelectedOffer;
        // The body is built once: text is trimmed, a blank description becomes null, a min order
        // of zero or below becomes null, and each date keeps its day only.
        var body = new
        {
            title = OfferTitle.Trim(),
            description = string.IsNullOrWhiteSpace(OfferDescription) ? null : OfferDescription.Trim(),
            discountType = type,
            discountValue = OfferDiscountValue,
            miselvaVanmount = OfferMinOrder is > 0 ? OfferMinOrder : null,
            validFrom = OfferValidFrom is null ? (DateOnly?)null : DateOnly.FromDateTime(OfferValidFrom.Value),
            validTo = OfferValidTo is null ? (DateOnly?)null : DateOnly.FromDateTime(OfferValidTo.Value),
            isActive = OfferIsActive
        };

        return RunAsync(async () =>
        {
            // POST adds an offer; PUT replaces the one being edited, addressed by its id.
            if (editing is null)
                await ErpApi.PostAsync(Http, $"{Base}/offers", body);
            else
                await ErpApi.PutAsync(Http, $"{Base}/offers/{editing.Id}", body);

            await ReloadOffersAsync();
            // Runs after the reload so the form and selection end up empty, ready for the next
            // offer.
            NewOffer();
        }, editing is null ? "Offer created." : "Offer updated.");
    }

    [RelayCommand]
    public Task DeleteOfferAsync()
    {
        var selected = SelectedOffer;
        if (selected is null) { StatusMessage = "Select an offer first."; return Task.CompletedTask; }

        return RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(Http, $"{Base}/offers/{selected.Id}");
            await ReloadOffersAsync();
            NewOffer();
        }, "Deleted offer \"" + selected.Title + "\".");
    }

    [RelayCommand]
    public Task StartBackfillAsync() => RunAsync(async () =>
    {
        // A false or missing result is shown as already running. Polling starts either way, so a
        // run already in progress still gets its status shown.
        var result = await ErpApi.PostAsync<StartRewardPointsBackfillResultDto>(
            Http, $"{Base}/reward-points/backfill/start", new { });
        BackfillStatus = result?.Started == true ? "Started…" : "A backfill is already running.";
        StartPolling();
    }, "Backfill requested.");

    [RelayCommand]
    public Task StartRecalculationAsync() => RunAsync(async () =>
    {
        var result = await ErpApi.PostAsync<StartRewardPointsRecalculationResultDto>(
            Http, $"{Base}/reward-points/recalculate", new { });
        // Same flow as the backfill. Both share one polling loop, which refreshes both status
        // lines together.
        RecalcStatus = result?.Started == true ? "Started…" : "A recalculation is already running.";
        StartPolling();
    }, "Recalculation requested.");

    [RelayCommand]
    public async Task RefreshSweepStatusAsync()
    {
        // Polling may still be running after the company has been cleared; it then does nothing.
        if (CompanyId == Guid.Empty) return;
        try
        {
            // HasRun false means the server reports no run. Otherwise the counts are formatted
            // with N0 group separators (12345 shows as "12,345" in an English culture), and any
            // error text is appended.
            var b = await ErpApi.GetAsync<RewardPointsBackfillStatusDto>(Http, $"{Base}/reward-points/backfill/status");
            BackfillStatus = !b.HasRun ? "Not run since the server started."
                : $"{b.Status}: {b.Processed:N0} of {b.Total:N0} vouchers · {b.Accrued:N0} accrued · {b.Skipped:N0} skipped"
                + (string.IsNullOrEmpty(b.ErrorMessage) ? string.Empty : " · " + b.ErrorMessage);

            var r = await ErpApi.GetAsync<RewardPointsRecalculationStatusDto>(Http, $"{Base}/reward-points/recalculate/status");
            RecalcStatus = !r.HasRun ? "Not run since the server started."
                : $"{r.Status}: {r.Processed:N0} of {r.Total:N0} · {r.Adjusted:N0} adjusted · {r.Unchanged:N0} unchanged · {r.Skipped:N0} skipped"
                + (string.IsNullOrEmpty(r.ErrorMessage) ? string.Empty : " · " + r.ErrorMessage);
        }
        catch (Exception ex)
        {
            // This path never sets IsLoading, so the 3-second refreshes do not flicker the busy
            // state. Errors here leave the polling loop running.
            ErrorMessage = ErpApi.Friendly(ex);
        }
    }

    /// <summary>Polls the sweep status endpoints every few seconds until both finish, or for a few
    /// minutes at most.</summary>
    private void StartPolling()
    {
        // Cancelling the previous loop first keeps a second sweep from starting a competing loop.
        _pollCts?.Cancel();
        // The loop holds its own source in a local, so it checks the one it was started with, not
        // any later replacement.
        var cts = _pollCts = new CancellationTokenSource();

        _ = Task.Run(async () =>
        {
            // The loop runs at most 120 times at 3-second intervals, so polling stops after about
            // six minutes.
            for (var i = 0; i < 120 && !cts.IsCancellationRequested; i++)
            {
                // ContinueWith absorbs the cancellation exception from Delay, and the check on the
                // next line then ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(3), cts.Token).ContinueWith(_ => { });
                if (cts.IsCancellationRequested) break;

                // The refresh sets bound properties, so it is marshalled to the UI thread.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(RefreshSweepStatusAsync);

                // Polling stops once neither status starts with "Running", but i > 1 ensures at
                // least three refreshes (about nine seconds) first. The "Started…" text does not
                // start with "Running".
                if (!BackfillStatus.StartsWith("Running") && !RecalcStatus.StartsWith("Running") && i > 1)
                    break;
            }
        });
    }

    [RelayCommand]
    public void Close()
    {
        // Polling is cancelled before the close event so no background refresh touches this
        // instance afterwards.
        _pollCts?.Cancel();
        RequestClose?.Invoke();
    }

    partial void OnSelectedPriceListRateChanged(RewardPointsPriceListRateDto? value)
    {
        // A null value (for example when the grid is cleared on reload) leaves the entry fields as
        // they were. If the price list is not among the loaded price lists, NewRatePriceList
        // becomes null and AddPriceListRateAsync asks for a choice.
        if (value is null) return;
        NewRatePriceList = PriceLists.FirstOrDefault(p => p.Id == value.PriceListId);
        NewRatePoints = value.PointsPerRupee;
    }

    partial void OnSelectedGpTierBandChanged(RewardPointsGpTierBandDto? value)
    {
        if (value is null) return;
        // A group missing from StockGroups leaves NewBandGroup null, which AddGpTierBandAsync
        // rejects.
        NewBandGroup = StockGroups.FirstOrDefault(g => g.Id == value.StockItemGroupId);
        NewBandMinGp = value.MinGpPercent;
        NewBandPoints = value.PointsPerThousandRupees;
    }

    partial void OnSelectedInvoiceGpTierBandChanged(RewardPointsInvoiceGpTierBandDto? value)
    {
        if (value is null) return;
        // Copying the exact min GP% back makes a later save match this band and update it.
        NewInvoiceBandMinGp = value.MinGpPercent;
        NewInvoiceBandPoints = value.PointsPerThousandRupees;
    }

    partial void OnSelectedRedemptionSlabChanged(RewardPointsRedemptionSlabDto? value)
    {
        if (value is null) return;
        // The int min points widen to decimal here, so a save without edits sends the same value
        // and matches this slab.
        NewSlabMinPoints = value.MinPoints;
        NewSlabRupees = value.RupeesPerPoint;
    }

    partial void OnSelectedOfferChanged(OfferDto? value)
    {
        if (value is null) return;
        OfferTitle = value.Title;
        OfferDescription = value.Description;
        // An unknown discount type falls back to percentage. Each date becomes midnight of its
        // day, which SaveOfferAsync turns back into the same day.
        OfferTypeChoice = DiscountTypes.FirstOrDefault(d => d.Value == value.DiscountType) ?? DiscountTypes[0];
        OfferDiscountValue = value.DiscountValue;
        OfferMinOrder = value.MiselvaVanmount;
        OfferValidFrom = value.ValidFrom?.ToDateTime(TimeOnly.MinValue);
        OfferValidTo = value.ValidTo?.ToDateTime(TimeOnly.MinValue);
        OfferIsActive = value.IsActive;
    }
}
