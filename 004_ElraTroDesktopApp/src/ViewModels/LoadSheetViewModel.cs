/*
 * Builds and edits a delivery load sheet. The user ticks sales orders or invoices from a candidate
 * list fetched from the server, arranges them into a drop order, and assigns a vehicle and driver.
 * The sheet can then be saved, moved through trip statuses and printed. InitializeAsync loads the
 * route, vehicle and driver lists, then the saved sheet if one is given, then the candidates.
 * Later filter edits schedule a debounced candidate reload. Ticking a candidate adds it to Picked,
 * which renumbers the drops, marks the sheet dirty and schedules a debounced server preview that
 * fills Items, Warnings and TotalsText. The shared _filling flag keeps dirty marking, auto-reloads
 * and default-vehicle or default-driver picking quiet while fields are being copied in from server
 * data.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Dispatch;
namespace ElraTro.Desktop.App.ViewModels
{
    public partial class LoadSheetViewModel: ViewModelBase, IUnsavedChanges
    {
        /// <summary>
        /// Every request in the view model goes through this client's HttpClient.
        /// </summary>
        private readonly IElraTroClient _client;
        /// <summary>
        /// Supplies the active company id plus the company and user names used for printing.
        /// </summary>
        private readonly ISettingsStore _settings;
        /// <summary>
        /// True while fields are being set from server data. Touch then skips dirty marking,
        /// ReloadCandidatesLater returns at once, and the route-vehicle and vehicle-driver defaults
        /// are not applied.
        /// </summary>
        private bool _filling;

        [ObservableProperty]
        private Guid? _sheetId;
        [ObservableProperty]
        private string _sheetNumber;
        /// <summary>
        /// Compared as plain text against Draft, Loaded, Dispatched and Delivered by the Can*
        /// gates. A new, unsaved sheet starts as Draft.
        /// </summary>
        [ObservableProperty]
        private string _status = "Draft";
        /// <summary>
        /// Comes from the server for saved sheets. When false, candidate loading, ticking,
        /// reordering, removing and saving all return early, and the sheet panel widens through
        /// SheetColumn and SheetColumnSpan.
        /// </summary>
        [ObservableProperty]
        private bool _isEditable = true;
        /// <summary>
        /// Set by Touch and PickedChanged and cleared after loading, saving or a status change.
        /// While set, it blocks the Loaded, Dispatched and Delivered moves and makes printing use a
        /// preview instead of the stored sheet.
        /// </summary>
        [ObservableProperty]
        private bool _isDirty;
        [ObservableProperty]
        private bool _isLoading;
        [ObservableProperty]
        private string _statusMessage;
        [ObservableProperty]
        private string _errorMessage;

        /// <summary>
        /// The position of each entry matters: index 0 maps to orders, 1 to invoices and 2 to both,
        /// both in LoadCandidatesAsync and when LoadSheetAsync sets Kind from the saved bills.
        /// </summary>
        public IReadOnlyList<string> KindOptions { get; } =
            new[] { "Sales orders", "Invoices", "Both" };

        [ObservableProperty]
        private string _kind;
        [ObservableProperty]
        private DateOnly _from;
        [ObservableProperty]
        private DateOnly _to;
        /// <summary>
        /// An Id of null means all routes and NoRouteId means bills without a route; any other Id
        /// is a route id. The same selection becomes the sheet's route when saving.
        /// </summary>
        [ObservableProperty]
        private PickOption _routeFilter;
        /// <summary>
        /// Defaults to true; only the false case adds a query parameter to the candidate request.
        /// </summary>
        [ObservableProperty]
        private bool _onlyPending = true;
        /// <summary>
        /// Filters the already fetched rows on the client; changing it triggers no server call.
        /// </summary>
        [ObservableProperty]
        private string _search = string.Empty;

        public ObservableCollection<PickOption> RouteFilters { get; } = new();

        /// <summary>
        /// The last server result, kept so that Search can refilter without fetching again.
        /// </summary>
        private List<LoadSheetCandidateRow> _candidateRows = new();
        /// <summary>
        /// Full route list, inactive routes included; used to look up a route's default vehicle and
        /// its name and salesman when printing.
        /// </summary>
        private List<SalesRouteRow> _routes = new();

        [ObservableProperty]
        private DateOnly _sheetDate;
        [ObservableProperty]
        private PickOption _vehicle;
        [ObservableProperty]
        private string _vehicleNumber;
        [ObservableProperty]
        private PickOption _driver;
        [ObservableProperty]
        private string _driverName;
        [ObservableProperty]
        private string _driverPhone;
        [ObservableProperty]
        private string _helperName;
        [ObservableProperty]
        private string _remarks;

        public ObservableCollection<PickOption> VehicleOptions { get; } = new();
        public ObservableCollection<PickOption> DriverOptions { get; } = new();

        /// <summary>
        /// Full lists including inactive entries; the dropdowns show only active ones, but
        /// default-driver lookups and print details read from these.
        /// </summary>
        private List<VehicleDto> _vehicles = new();
        private List<DriverDto> _drivers = new();

        [ObservableProperty]
        private int _selectedTab;
        [ObservableProperty]
        private string _totalsText;

        /// <summary>
        /// A filtered view over _candidateRows; each item is subscribed to OnCandidateChanged, so
        /// ticking it edits Picked.
        /// </summary>
        public ObservableCollection<LoadSheetCandidateItem> Candidates { get; } = new();
        /// <summary>
        /// The drop order. Its sequence is exactly the voucher id order sent on save and on
        /// preview.
        /// </summary>
        public ObservableCollection<LoadSheetPickedItem> Picked { get; } = new();
        /// <summary>
        /// Items and Warnings are replaced wholesale by ShowContent from preview or saved sheet
        /// data.
        /// </summary>
        public ObservableCollection<LoadSheetItemRow> Items { get; } = new();
        public ObservableCollection<string> Warnings { get; } = new();

        [ObservableProperty]
        private LoadSheetPickedItem _selectedPicked;

        public LoadSheetViewModel(IElraTroClient client, ISettingsStore settings)
        {
            _client = client;
            _settings = settings;
            // The date window starts at seven days before today and ends today. The backing fields
            // are assigned directly so no change handler fires and no reload is scheduled before
            // InitializeAsync runs.
            var today = DateOnly.FromDateTime(DateTime.Today);
            _from = today.AddDays(-7);
            _to = today;
            _sheetDate = today;
            _kind = KindOptions[0];
            // DocumentWarningsTitle is computed from the count, so it is re-announced on every add
            // or clear of Warnings.
            Warnings.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DocumentWarningsTitle));
        }

        public string Title =>
            SheetId == null ? "New Load Sheet" : $"Load Sheet {SheetNumber}";

        /// <summary>When true the picker shows the typed-vehicle box instead of the dropdown.</summary>
        public bool IsVehicleTyped => Vehicle?.Id is null;
        /// <summary>
        /// A null Id means the leading "(type a name)" option or no selection at all; the free-text
        /// driver name and phone boxes then apply.
        /// </summary>
        public bool IsDriverTyped => Driver?.Id is null;

        public bool IsSaved => SheetId is not null;
        /// <summary>
        /// Loaded needs Draft; Dispatched accepts Draft or Loaded; Delivered accepts any of the
        /// three. All three require no unsaved edits, whereas call-back, cancel and collect do not
        /// check IsDirty.
        /// </summary>
        public bool CanMarkLoaded => IsSaved && Status == "Draft" && !IsDirty;
        public bool CanMarkDispatched =>
            IsSaved && (Status == "Draft" || Status == "Loaded") && !IsDirty;
        public bool CanCallBack => IsSaved && Status == "Dispatched";
        public bool CanMarkDelivered =>
            IsSaved && (Status == "Draft" || Status == "Loaded" || Status == "Dispatched") && !IsDirty;
        public bool CanCancel =>
            IsSaved && (Status == "Draft" || Status == "Loaded" || Status == "Dispatched");
        public bool CanCollect => IsSaved && (Status == "Dispatched" || Status == "Delivered");


        /// <summary>
        /// When the sheet is read-only, its panel starts at column 0 and spans three columns,
        /// taking the space the picker otherwise uses; when editable it sits alone in column 2.
        /// </summary>
        public int SheetColumn => IsEditable ? 2 : 0;
        public int SheetColumnSpan => IsEditable ? 1 : 3;

        /// <summary>
        /// Raised with the saved sheet id by CollectMoney; an unsaved sheet raises nothing.
        /// </summary>
        public event Action<Guid> RequestLineReceipt;

        [RelayCommand]
        private void CollectMoney()
        {
            if (SheetId is Guid id)
            {
                RequestLineReceipt?.Invoke(id);
            }
        }

        public string PickedHeader => $"Drop order ({Picked.Count})";
        /// <summary>
        /// Returns null when there are no warnings, otherwise e.g. "Warnings (2)".
        /// </summary>
        public string DocumentWarningsTitle => Warnings.Count == 0 ? null : $"Warnings ({Warnings.Count})";
        public string TripText => IsSaved ? "Trip: " + Status : "Not saved yet";

        /// <summary>
        /// Falls back to Guid.Empty when no company is active; InitializeAsync and
        /// LoadCandidatesAsync stop on that value.
        /// </summary>
        private Guid CompanyId =>
            _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

        /// <summary>
        /// Root of every sheet endpoint used here: get, save, preview, candidates and status.
        /// </summary>
        private string Base => $"api/v1/companies/{CompanyId}/load-sheets";

        /// <summary>
        /// A dirty sheet counts as unsaved only when it is still editable and has at least one
        /// picked bill, so edits on an empty or locked sheet are dropped without asking.
        /// </summary>
        public bool HasUnsavedChanges => IsDirty && IsEditable && Picked.Count > 0;

        /// <summary>
        /// Only clears the flag; the fields and Picked keep their current values.
        /// </summary>
        public void DiscardChanges() => IsDirty = false;

        public string UnsavedChangesText =>
            "The load sheet has changes that are not saved. Discard them?";

        /// <summary>
        /// Called by every saved header field's change handler, so any user edit marks the sheet
        /// dirty except while _filling is set.
        /// </summary>
        void Touch()
        {
            if (!_filling)
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// The gate properties and TripText are computed and have no notifications of their own, so
        /// they are raised together whenever SheetId, Status or IsDirty changes.
        /// </summary>
        private void RaiseStates()
        {
            foreach (var p in new[]
            {
                "IsSaved", "CanMarkLoaded", "CanMarkDispatched", "CanCallBack",
                "CanMarkDelivered", "CanCancel", "CanCollect", "TripText"
            })
            {
                OnPropertyChanged(p);
            }
        }

        public async Task InitializeAsync(Guid? sheetId, Guid? routeId)
        {
            if (CompanyId == Guid.Empty)
            {
                ErrorMessage = "Open a company first.";
                return;
            }

            // Covers list loading and sheet loading so the many property sets there neither mark
            // the sheet dirty nor schedule reloads. The finally block resets it even when loading
            // throws.
            _filling = true;
            try
            {
                await LoadListsAsync();
                // A requested route that is not among the options, e.g. an inactive one, falls
                // back to the first option, "All routes".
                if (routeId is Guid r)
                {
                    RouteFilter = RouteFilters.FirstOrDefault(o => o.Id == r)
                                  ?? RouteFilters.FirstOrDefault();
                }

                if (sheetId is Guid id)
                {
                    await LoadSheetAsync(id);
                }
            }
            finally
            {
                _filling = false;
            }

            // Starts the sheet clean whatever the loading steps did.
            IsDirty = false;
            // Candidates are loaded once here, because every reload requested during filling was
            // skipped.
            if (IsEditable)
            {
                await LoadCandidatesAsync();
            }

            // A new sheet opens on the chosen route's own vehicle
            if (sheetId == null && RouteFilter?.Id is Guid rid && rid != NoRouteId)
            {
                // Needed here because the RouteFilter set above ran under _filling, where
                // OnRouteFilterChanged skips its own default-vehicle step.
                var vid = _routes.FirstOrDefault(x => x.Id == rid)?.DefaultVehicleId;
                if (vid is Guid v)
                {
                    var match = VehicleOptions.FirstOrDefault(o => o.Id == v);
                    if (match is not null)
                    {
                        Vehicle = match;
                        // Setting Vehicle runs Touch and may also pull in the vehicle's default
                        // driver, which runs Touch again; clearing afterwards keeps these
                        // automatic picks from counting as edits.
                        IsDirty = false;
                    }
                }
            }
        }

        /// <summary>
        /// The three fetches run one after another; on a failure the error is shown and the options
        /// are built from whatever was already fetched. For example, if vehicles fail, the routes
        /// are new while vehicles and drivers keep their previous lists.
        /// </summary>
        private async Task LoadListsAsync()
        {
            try
            {
                _routes = await ErpApi.GetAsync<List<SalesRouteRow>>(
                    _client.HttpClient, $"api/v1/companies/{CompanyId}/sales-routes");
                _vehicles = await ErpApi.GetAsync<List<VehicleDto>>(
                    _client.HttpClient, $"api/v1/companies/{CompanyId}/dispatch/vehicles?activeOnly=false");
                _drivers = await ErpApi.GetAsync<List<DriverDto>>(
                    _client.HttpClient, $"api/v1/companies/{CompanyId}/dispatch/drivers?activeOnly=false");
            }
            catch (Exception ex)
            {
                ErrorMessage = ErpApi.Friendly(ex);
            }

            // Options are fixed as "All routes" (null id), then "No route" (NoRouteId), then each
            // active route with its visit days appended when known.
            RouteFilters.Clear();
            RouteFilters.Add(new PickOption(null, "All routes"));
            RouteFilters.Add(new PickOption(NoRouteId, "No route"));
            foreach (var r in _routes.Where(r => r.IsActive))
            {
                RouteFilters.Add(new PickOption(r.Id, r.VisitDays == null ? r.Name : $"{r.Name} · {r.VisitDays}"));
            }

            // Keeps an existing selection and defaults to "All routes" only when none is set.
            RouteFilter ??= RouteFilters[0];

            VehicleOptions.Clear();
            // The leading null-id option puts the picker into typed-number mode; active vehicles
            // follow, sorted by registration number.
            VehicleOptions.Add(new PickOption(null, "(type a number)"));
            foreach (var v in _vehicles.Where(v => v.IsActive).OrderBy(v => v.RegistrationNumber))
            {
                VehicleOptions.Add(new PickOption(v.Id, v.VehicleType == null
                    ? v.RegistrationNumber
                    : $"{v.RegistrationNumber} · {v.VehicleType}"));
            }

            // As with routes, an existing selection is kept and the typed option is the fallback.
            Vehicle ??= VehicleOptions[0];

            DriverOptions.Clear();
            // Same pattern as vehicles: a typed-name option first, then active drivers sorted by
            // name ignoring case, with the phone appended when present.
            DriverOptions.Add(new PickOption(null, "(type a name)"));
            foreach (var d in _drivers.Where(d => d.IsActive).OrderBy(
                d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                DriverOptions.Add(new PickOption(d.Id, d.PhoneNumber == null
                    ? d.Name
                    : $"{d.Name} · {d.PhoneNumber}"));
            }

            Driver ??= DriverOptions[0];
        }

        /// <summary>
        /// Has no catch of its own, so a failed fetch goes to the caller. It copies the header,
        /// selects or pins the options, rebuilds Picked and shows the saved contents.
        /// </summary>
        private async Task LoadSheetAsync(Guid id)
        {
            var row = await ErpApi.GetAsync<LoadSheetData>(_client.HttpClient, $"{Base}/{id}");
            SheetId = row.Id;
            SheetNumber = row.Number;
            Status = row.Status;
            IsEditable = row.IsEditable;
            SheetDate = row.SheetDate;

            if (row.RouteId is Guid rid)
            {
                // A route missing from the options is added with the server's name, or "Route" if
                // none, so it can be selected.
                if (RouteFilters.All(o => o.Id != rid))
                {
                    RouteFilters.Add(new PickOption(rid, row.RouteName ?? "Route"));
                }

                RouteFilter = RouteFilters.First(o => o.Id == rid);
            }

            // A vehicle / driver that has since been renamed (or is no longer on the company's list)
            // is still shown — pinned in as the selected option so the sheet never shows a blank box.
            if (row.VehicleId is Guid vid)
            {
                if (VehicleOptions.All(o => o.Id != vid))
                {
                    VehicleOptions.Add(new PickOption(vid, row.VehicleNumber ?? "Vehicle"));
                }

                Vehicle = VehicleOptions.First(o => o.Id == vid);
            }
            else
            {
                // No vehicle id means the number was typed, so the typed option is selected and
                // the stored text is restored.
                Vehicle = VehicleOptions[0];
                VehicleNumber = row.VehicleNumber;
            }

            if (row.DriverId is Guid did)
            {
                if (DriverOptions.All(o => o.Id != did))
                {
                    DriverOptions.Add(new PickOption(did, row.DriverName ?? "Driver"));
                }

                Driver = DriverOptions.First(o => o.Id == did);
            }
            else
            {
                // Likewise a typed driver: select the typed option and restore the name and phone
                // text.
                Driver = DriverOptions[0];
                DriverName = row.DriverName;
                DriverPhone = row.DriverPhone;
            }

            HelperName = row.HelperName;
            Remarks = row.Remarks;

            // Picked is rebuilt in the saved drop order, carrying each bill's quantity.
            Picked.Clear();
            foreach (var b in row.Bills)
            {
                Picked.Add(new LoadSheetPickedItem(b.VoucherId, b.VoucherNumber, b.VoucherDate,
                    b.Kind, b.PartyName, b.RouteName, b.Amount) { Quantity = b.Quantity });
            }

            if (row.Bills.Count > 0)
            {
                // Widens the window to cover every bill: From becomes the earliest bill date, To
                // becomes the later of the latest bill date and today. For example, bills from
                // three and five days ago give a From of five days ago and a To of today.
                var dates = row.Bills.Select(b => b.VoucherDate).OrderBy(d => d).ToList();
                From = dates[0];
                To = dates[^1] > DateOnly.FromDateTime(DateTime.Today) ? dates[^1] : DateOnly.FromDateTime(DateTime.Today);

                // Match the Kind dropdown to what the sheet actually contains
                Kind = row.Bills.All(b => b.Kind == "Sales Order") ? KindOptions[0]
                       : row.Bills.Any(b => b.Kind == "Sales Order") ? KindOptions[2]
                       : KindOptions[1];
            }

            // ShowContent receives the saved data directly, so opening a sheet needs no preview
            // request.
            Renumber();
            ShowContent(row);
        }

        /// <summary>
        /// Counter for the candidate reload debounce; only the call holding the latest value may
        /// proceed.
        /// </summary>
        private int _reloadTicket;

        /// <summary>
        /// Debounces candidate reloads by 300 ms. If From and then To change within that time, the
        /// first call wakes to find ticket 2 instead of 1 and quits, and only the second call
        /// reloads.
        /// </summary>
        private async void ReloadCandidatesLater()
        {
            if (_filling)
            {
                return;
            }

            var ticket = ++_reloadTicket;
            await Task.Delay(300);
            if (ticket != _reloadTicket)
            {
                return;
            }

            await LoadCandidatesAsync();
        }

        [RelayCommand]
        public async Task LoadCandidatesAsync()
        {
            // A read-only sheet gets no candidate list at all.
            if (CompanyId == Guid.Empty || !IsEditable)
            {
                return;
            }

            if (From > To)
            {
                ErrorMessage = "The From date must be on or before the To date.";
                return;
            }

            // Maps the Kind label to the query value: index 1 gives invoices, index 2 gives all,
            // and anything else gives orders.
            var k = Kind == KindOptions[1] ? "invoices" : Kind == KindOptions[2] ? "all" : "orders";
            var url = $"{Base}/candidates?from={From:yyyy-MM-dd}&to={To:yyyy-MM-dd}&kind={k}";
            // "All routes" has a null Id and adds nothing; "No route" sends noRoute=true instead
            // of a route id.
            if (RouteFilter?.Id is Guid rid)
            {
                url += rid == NoRouteId ? "&noRoute=true" : $"&routeId={rid}";
            }

            if (!OnlyPending)
            {
                url += "&onlyPending=false";
            }

            if (SheetId is Guid sid)
            {
                url += $"&excludeLoadSheetId={sid}";
            }
            IsLoading = true;
            ErrorMessage = null;
            try
            {
                var rows = await ErpApi.GetAsync<List<LoadSheetCandidateRow>>(_client.HttpClient, url);
                // Kept so that Search can refilter later without asking the server again.
                _candidateRows = rows;
                ApplyCandidateFilter();
                // The count is of the server result, not of what the search filter leaves visible.
                StatusMessage = $"{_candidateRows.Count} bill(s) to pick from.";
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
        /// Rebuilds the picker from the server's list against the typed filter. The route/date/kind
        /// filter itself is applied server-side; this is just the quick second look over what came back.
        /// </summary>
        private void ApplyCandidateFilter()
        {
            // An empty or blank query lets every row through.
            var q = (Search ?? string.Empty).Trim();

            // Old items are unsubscribed before the clear so that discarded items can no longer
            // change Picked.
            foreach (var c in Candidates)
            {
                c.PropertyChanged -= OnCandidateChanged;
            }

            Candidates.Clear();
            // Rows already in Picked start out ticked. The tick state is set in the constructor,
            // before the handler is attached, so building the list does not trigger
            // OnCandidateChanged.
            var picked = Picked.Select(p => p.VoucherId).ToHashSet();
            // Matches party name, voucher number or address ignoring case; a missing address
            // simply does not match.
            foreach (var row in _candidateRows.Where(r =>
                q.Length == 0
                || r.PartyName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.VoucherNumber.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (r.PartyAddress?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)))
            {
                var item = new LoadSheetCandidateItem(row, picked.Contains(row.VoucherId));
                item.PropertyChanged += OnCandidateChanged;
                Candidates.Add(item);
            }
        }

        /// <summary>
        /// Keeps Picked in step with the candidate check boxes. A tick that already matches Picked,
        /// such as ticking a voucher that is already picked, changes nothing and skips
        /// PickedChanged.
        /// </summary>
        private void OnCandidateChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LoadSheetCandidateItem.IsPicked) ||
                sender is not LoadSheetCandidateItem c)
            {
                return;
            }

            if (!IsEditable)
            {
                return;
            }

            var existing = Picked.FirstOrDefault(p => p.VoucherId == c.Row.VoucherId);
            if (c.IsPicked && existing == null)
            {
                // Newly ticked bills are appended to the end of the drop order.
                Picked.Add(new LoadSheetPickedItem(c.Row.VoucherId, c.Row.VoucherNumber, c.Row.VoucherDate,
                    c.Row.Kind, c.Row.PartyName, c.Row.RouteName, c.Row.Amount) { Quantity = c.Row.Quantity });
            }
            else if (!c.IsPicked && existing != null)
            {
                Picked.Remove(existing);
            }
            else
            {
                return;
            }

            PickedChanged();
        }

        [RelayCommand]
        public void TickAllShown()
        {
            if (!IsEditable)
            {
                return;
            }

            // Works as a toggle: if any shown row is unticked, all rows are ticked, otherwise all
            // are unticked. Each change passes through OnCandidateChanged, and the preview
            // debounce folds the resulting bursts into one request.
            var tick = Candidates.Any(c => !c.IsPicked);
            foreach (var c in Candidates)
            {
                c.IsPicked = tick;
            }
        }

        [RelayCommand]
        public void MoveUp(LoadSheetPickedItem item) => Move(item ?? SelectedPicked, -1);

        [RelayCommand]
        public void MoveDown(LoadSheetPickedItem item) => Move(item ?? SelectedPicked, 1);

        /// <summary>
        /// Moves outside the list are ignored; moving the first drop up gives a target of -1, and
        /// nothing happens.
        /// </summary>
        private void Move(LoadSheetPickedItem item, int delta)
        {
            if (item == null || !IsEditable)
            {
                return;
            }

            var from = Picked.IndexOf(item);
            var to = from + delta;
            if (from < 0 || to < 0 || to >= Picked.Count)
            {
                return;
            }

            Picked.Move(from, to);
            // Reselects the item so that repeated up or down presses keep moving the same drop.
            SelectedPicked = item;
            PickedChanged();
        }

        [RelayCommand]
        public void RemovePicked(LoadSheetPickedItem item)
        {
            // A null argument, e.g. from a toolbar button, falls back to the selected drop.
            item ??= SelectedPicked;
            if (item == null || !IsEditable)
            {
                return;
            }

            Picked.Remove(item);
            var candidate = Candidates.FirstOrDefault(x => x.Row.VoucherId == item.VoucherId);
            if (candidate != null)
            {
                // The handler is detached while unticking, because Picked is already updated here
                // and only the check box needs to follow.
                candidate.PropertyChanged -= OnCandidateChanged;
                candidate.IsPicked = false;
                candidate.PropertyChanged += OnCandidateChanged;
            }

            PickedChanged();
        }

        [RelayCommand]
        public void SortByParty()
        {
            if (!IsEditable || Picked.Count < 2)
            {
                return;
            }

            // Route → party → bill number, so one vehicle's deliveries stay grouped together
            var sorted = Picked
                .OrderBy(p => p.RouteName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.PartyName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.VoucherNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();
            Picked.Clear();
            foreach (var s in sorted)
            {
                Picked.Add(s);
            }

            PickedChanged();
        }

        /// <summary>
        /// Every edit to the drop list goes through here: renumber, mark dirty, refresh the header
        /// and schedule a preview.
        /// </summary>
        private void PickedChanged()
        {
            Renumber();
            IsDirty = true;
            OnPropertyChanged(nameof(PickedHeader));
            // Not awaited; the preview's own ticket check and catch handle its completion.
            PreviewLaterAsync();
        }

        private void Renumber()
        {
            // Drop sequence numbers run from 1 in list order; a route's header shows on its first drop.
            for (var i = 0; i < Picked.Count; i++)
            {
                Picked[i].Sequence = i + 1;
                // A route header shows on the first drop and wherever the route name changes. For
                // example, routes A, A, B, A give First values of true, false, true, true.
                Picked[i].First = i == 0 || Picked[i - 1].RouteName != Picked[i].RouteName;
            }

            OnPropertyChanged(nameof(PickedHeader));
        }

        private int _previewTicket;

        /// <summary>
        /// Debounces previews by 400 ms. The ticket is checked again after the server replies, so a
        /// slow reply cannot overwrite content from a newer request.
        /// </summary>
        private async Task PreviewLaterAsync()
        {
            var ticket = ++_previewTicket;
            await Task.Delay(400);
            if (ticket != _previewTicket)
            {
                return;
            }

            // An empty drop list clears the contents without calling the server.
            if (Picked.Count == 0)
            {
                ShowContent(null);
                return;
            }

            try
            {
                var full = await ErpApi.PostAsync<LoadSheetData>(
                    _client.HttpClient, Base + "/preview",
                    new PreviewLoadSheetBody(Picked.Select(p => p.VoucherId).ToList(), SheetId));
                if (ticket != _previewTicket)
                {
                    return;
                }

                ShowContent(full);
            }
            catch (Exception ex)
            {
                ErrorMessage = ErpApi.Friendly(ex);
            }
        }

        /// <summary>
        /// Null clears everything. Bills in the data update the amount and balance text of their
        /// matching Picked rows; bills with no matching row are ignored.
        /// </summary>
        private void ShowContent(LoadSheetData data)
        {
            Items.Clear();
            Warnings.Clear();
            if (data == null)
            {
                TotalsText = null;
                return;
            }

            foreach (var i in data.Items)
            {
                Items.Add(i);
            }

            foreach (var w in data.Warnings)
            {
                Warnings.Add(w);
            }

            foreach (var b in data.Bills)
            {
                var p = Picked.FirstOrDefault(x => x.VoucherId == b.VoucherId);
                if (p is not null)
                {
                    p.Amount = b.Amount;
                    p.BalanceText = b.PartyBalance is decimal bal
                        ? "Bal " + LoadSheetFormat.Balance(bal)
                        : null;
                }
            }

            var t = data.Totals;
            // The weight segment appears only when the weight is above zero, giving e.g. "3
            // parties · 5 bills · 12 items · Qty 40 · ₹ 1,200" when there is no weight.
            TotalsText = $"{t.Parties} parties · {t.Bills} bills · {t.Items} items · Qty {LoadSheetFormat.Qty(t.Quantity)}"
                         + $"{(t.Weight > 0 ? " · Weight " + LoadSheetFormat.Qty(t.Weight) : string.Empty)}"
                         + $" · ₹ {LoadSheetFormat.Amt(t.Amount)}";
        }

        /// <summary>
        /// Route is null for both "All routes" and "No route". A typed vehicle number is sent
        /// upper-cased, and typed driver name and phone are sent, only when no listed option is
        /// chosen. Blank text always becomes null.
        /// </summary>
        private SaveLoadSheetBody Body()
        {
            return new SaveLoadSheetBody(
                SheetDate,
                RouteFilter?.Id is Guid rid && rid != NoRouteId ? rid : null,
                Vehicle?.Id,
                Vehicle?.Id is null ? Blank(VehicleNumber)?.ToUpperInvariant() : null,
                Driver?.Id,
                Driver?.Id is null ? Blank(DriverName) : null,
                Driver?.Id is null ? Blank(DriverPhone) : null,
                Blank(HelperName),
                Blank(Remarks),
                Picked.Select(p => p.VoucherId).ToList());
        }

        /// <summary>
        /// New sheets are created with POST and saved ones are replaced with PUT at their own id;
        /// Picked keeps the client's order afterwards.
        /// </summary>
        [RelayCommand]
        public async Task SaveAsync()
        {
            if (!IsEditable)
            {
                return;
            }

            if (Picked.Count == 0)
            {
                ErrorMessage = "Tick at least one order or invoice.";
                return;
            }

            IsLoading = true;
            ErrorMessage = null;
            try
            {
                var body = Body();
                var fresh = SheetId == null
                    ? await ErpApi.PostAsync<LoadSheetData>(_client.HttpClient, Base, body)
                    : await ErpApi.PutAsync<LoadSheetData>(_client.HttpClient, $"{Base}/{SheetId}", body);

                _filling = true;
                try
                {
                    SheetId = fresh.Id;
                    SheetNumber = fresh.Number;
                    Status = fresh.Status;
                    IsEditable = fresh.IsEditable;
                }
                finally
                {
                    _filling = false;
                }

                // The server's copy refreshes items, warnings, totals and amounts. The dirty flag
                // is cleared afterwards, and candidates reload with the new SheetId.
                ShowContent(fresh);
                IsDirty = false;
                StatusMessage = "Load sheet " + fresh.Number + " saved.";

                await LoadCandidatesAsync();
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
        public Task MarkLoadedAsync() => SetStatusAsync("Loaded");

        [RelayCommand]
        public Task MarkDispatchedAsync() => SetStatusAsync("Dispatched");

        // "The truck came back" — the trip goes back to Loaded.
        [RelayCommand]
        public Task CallBackAsync() => SetStatusAsync("Loaded");

        [RelayCommand]
        public Task MarkDeliveredAsync() => SetStatusAsync("Delivered");

        [RelayCommand]
        public Task CancelSheetAsync() => SetStatusAsync("Cancelled");

        /// <summary>
        /// Unsaved sheets are ignored. Unsaved edits block every move except Cancelled. After the
        /// server accepts the status, the whole sheet is reloaded so that Status, IsEditable and
        /// contents match the server.
        /// </summary>
        private async Task SetStatusAsync(string status)
        {
            if (SheetId is not Guid id)
            {
                return;
            }

            if (IsDirty && status != "Cancelled")
            {
                ErrorMessage = "Save the changes before moving the trip on.";
                return;
            }

            IsLoading = true;
            ErrorMessage = null;
            try
            {
                var updated = await ErpApi.PostAsync<LoadSheetSummaryRow>(
                    _client.HttpClient, $"{Base}/{id}/status", new LoadSheetStatusBody(status));
                // LoadSheetAsync sets Vehicle, Driver, From, To and Kind; without _filling these
                // would mark the sheet dirty and schedule candidate reloads.
                _filling = true;
                try
                {
                    await LoadSheetAsync(id);
                }
                finally
                {
                    _filling = false;
                }

                // Any edits pending when a dirty sheet is cancelled are replaced by the reloaded
                // server copy.
                IsDirty = false;
                StatusMessage = $"Load sheet {updated.Number} marked {updated.Status}.";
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
        public Task PrintAsync() => PrintCoreAsync(hideAmounts: false);

        [RelayCommand]
        public Task PrintLoadingCopyAsync() => PrintCoreAsync(hideAmounts: true);

        [RelayCommand]
        public Task PrintInvoiceListAsync() => PrintCoreAsync(hideAmounts: false, invoiceList: true);

        /// <summary>
        /// A saved, clean sheet prints exactly as stored. Otherwise the current picks are previewed
        /// and the header fields from the form are laid over the result.
        /// </summary>
        private async Task PrintCoreAsync(bool hideAmounts, bool invoiceList = false)
        {
            if (Picked.Count == 0)
            {
                ErrorMessage = "Nothing to print yet.";
                return;
            }

            try
            {
                LoadSheetData data;
                if (SheetId is Guid id && !IsDirty)
                {
                    data = await ErpApi.GetAsync<LoadSheetData>(_client.HttpClient, $"{Base}/{id}");
                }
                else
                {
                    var fresh = await ErpApi.PostAsync<LoadSheetData>(
                        _client.HttpClient, Base + "/preview",
                        new PreviewLoadSheetBody(Picked.Select(p => p.VoucherId).ToList(), SheetId));
                    // Listed route, vehicle and driver details come from the full lists loaded
                    // earlier, and typed values fill in when no option is chosen.
                    var route = RouteFilter?.Id is Guid rid && rid != NoRouteId
                        ? _routes.FirstOrDefault(r => r.Id == rid)
                        : null;
                    var vehicleNumber = Vehicle?.Id is Guid vid
                        ? _vehicles.FirstOrDefault(v => v.Id == vid)?.RegistrationNumber
                        : Blank(VehicleNumber);
                    var driver = Driver?.Id is Guid did
                        ? _drivers.FirstOrDefault(d => d.Id == did)
                        : null;
                    // Copies the preview record with the form's header values; the salesman comes
                    // from the route when it has one, otherwise from the preview.
                    data = fresh with
                    {
                        SheetDate = SheetDate,
                        RouteName = route?.Name,
                        VehicleNumber = vehicleNumber,
                        DriverName = driver?.Name ?? Blank(DriverName),
                        DriverPhone = driver?.PhoneNumber ?? Blank(DriverPhone),
                        HelperName = Blank(HelperName),
                        Remarks = Blank(Remarks),
                        SalesmanName = Blank(route?.SalesmanName) ?? fresh.SalesmanName
                    };
                }

                // The invoice list is stamped with the current user's name, while the other two
                // prints differ only in hiding amounts for the loading copy.
                var path = invoiceList
                    ? await LoadSheetPrint.SaveAndOpenInvoiceListAsync(
                        data,
                        _settings.Get<string>("ActiveCompanyName"),
                        _settings.Get<string>("CurrentUserFullName"))
                    : await LoadSheetPrint.SaveAndOpenAsync(
                        data,
                        _settings.Get<string>("ActiveCompanyName"),
                        hideAmounts);
                StatusMessage = "Print view saved to " + path;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Not printed: " + ErpApi.Friendly(ex);
            }
        }

        /// <summary>
        /// Whitespace-only text becomes null and anything else is trimmed, e.g. "  KA01 " becomes
        /// "KA01".
        /// </summary>
        static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Saving a new sheet sets SheetId, which flips the title and every gate at once.
        /// </summary>
        partial void OnSheetIdChanged(Guid? value)
        {
            OnPropertyChanged(nameof(Title));
            RaiseStates();
        }

        partial void OnSheetNumberChanged(string value)
        {
            OnPropertyChanged(nameof(Title));
        }

        partial void OnStatusChanged(string value)
        {
            RaiseStates();
        }

        /// <summary>
        /// The panel layout depends on editability, so both layout values are re-announced.
        /// </summary>
        partial void OnIsEditableChanged(bool value)
        {
            OnPropertyChanged(nameof(SheetColumn));
            OnPropertyChanged(nameof(SheetColumnSpan));
        }

        /// <summary>
        /// Every gate except call-back, cancel and collect depends on IsDirty.
        /// </summary>
        partial void OnIsDirtyChanged(bool value)
        {
            RaiseStates();
        }

        /// <summary>
        /// Kind, From, To and OnlyPending all change the server query, so each schedules the
        /// debounced reload.
        /// </summary>
        partial void OnKindChanged(string value)
        {
            ReloadCandidatesLater();
        }

        partial void OnFromChanged(DateOnly value)
        {
            ReloadCandidatesLater();
        }

        partial void OnToChanged(DateOnly value)
        {
            ReloadCandidatesLater();
        }

        /// <summary>
        /// The route is saved with the sheet, so changing it marks the sheet dirty before any
        /// default vehicle is applied.
        /// </summary>
        partial void OnRouteFilterChanged(PickOption value)
        {
            Touch();

            // A new sheet without a vehicle yet takes the route's own vehicle
            if (!_filling
                && SheetId == null
                && Vehicle?.Id == null
                && string.IsNullOrWhiteSpace(VehicleNumber)
                && value?.Id is Guid rid
                && rid != NoRouteId
                && _routes.FirstOrDefault(x => x.Id == rid)?.DefaultVehicleId is Guid vid)
            {
                var match = VehicleOptions.FirstOrDefault(o => o.Id == vid);
                if (match is not null)
                {
                    Vehicle = match;
                }
            }

            ReloadCandidatesLater();
        }

        partial void OnOnlyPendingChanged(bool value)
        {
            ReloadCandidatesLater();
        }

        /// <summary>
        /// Search refilters the fetched rows immediately, with no debounce and no server call.
        /// </summary>
        partial void OnSearchChanged(string value)
        {
            ApplyCandidateFilter();
        }

        partial void OnSheetDateChanged(DateOnly value)
        {
            Touch();
        }

        /// <summary>
        /// The typed-vehicle state depends on the option's Id, so it is re-announced along with the
        /// dirty mark.
        /// </summary>
        partial void OnVehicleChanged(PickOption value)
        {
            OnPropertyChanged(nameof(IsVehicleTyped));
            Touch();

            // A picked vehicle brings its usual driver when no driver is set yet
            if (!_filling
                && value?.Id is Guid vid
                && Driver?.Id == null
                && string.IsNullOrWhiteSpace(DriverName)
                && _vehicles.FirstOrDefault(v => v.Id == vid)?.DefaultDriverId is Guid did)
            {
                var match = DriverOptions.FirstOrDefault(o => o.Id == did);
                if (match is not null)
                {
                    Driver = match;
                }
            }
        }

        partial void OnVehicleNumberChanged(string value)
        {
            Touch();
        }

        /// <summary>
        /// Like vehicles, choosing a listed or typed driver switches the free-text boxes and marks
        /// the sheet dirty.
        /// </summary>
        partial void OnDriverChanged(PickOption value)
        {
            OnPropertyChanged(nameof(IsDriverTyped));
            Touch();
        }

        partial void OnDriverNameChanged(string value)
        {
            Touch();
        }

        partial void OnDriverPhoneChanged(string value)
        {
            Touch();
        }

        partial void OnHelperNameChanged(string value)
        {
            Touch();
        }

        partial void OnRemarksChanged(string value)
        {
            Touch();
        }

        /// <summary>
        /// Guid.Empty serves as the "No route" marker: the candidate query turns it into
        /// noRoute=true, and Body turns it into a null route.
        /// </summary>
        private static readonly Guid NoRouteId = Guid.Empty;
    }
}
