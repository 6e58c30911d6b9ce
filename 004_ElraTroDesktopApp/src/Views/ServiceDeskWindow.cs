/*
 * Runs a service-desk screen for repair and warranty jobs. The left side shows a filtered,
 * searchable job list, and the right side shows an editable job card with a side panel for status
 * moves, the customer message and the history. ShowAsync builds the window, and StartAsync loads
 * the stock item names and the billing setup before the first LoadListAsync. Picking a row calls
 * OpenAsync, which fetches the job and hands it to ShowJob to refill every control. The field _job
 * is the shared state: when it is null, the card is a new job. Saves go through Problem, Input and
 * then ShowJob followed by a list reload. Status moves go through the modal StatusAsync dialog,
 * then RefreshSide, which keeps any unsaved typing.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.ServiceDesk;
using BranoRel.Domain.Entities.Service;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Service jobs / IMEI repair and warranty job cards - intake, the parts and the
/// diagnosis, repair or send-out, ready / delivered, with the charges billed in
/// the books (service income + GST) and the advance or a refund taken into
/// cash / bank. One screen keeps the counter person's hands on the keyboard the
/// way the job arrives: list on the left, the card as a form on the right.
/// </summary>
public sealed class ServiceDeskWindow : Window
{
    /// <summary>
    /// Each Key is sent to the server as the list filter, and each Label is shown in _view.
    /// LoadListAsync maps the combo's selected index straight back into this array, so the two must
    /// stay in the same order.
    /// </summary>
    private static readonly (string Key, string Label)[] Views =
    [
        ("open", "Open"),
        ("received", "Received"),
        ("inrepair", "In repair"),
        ("parts", "Waiting for parts"),
        ("sentout", "Sent out"),
        ("ready", "Ready to collect"),
        ("overdue", "Overdue"),
        ("warranty", "Warranty claims"),
        ("closed", "Delivered / cancelled"),
        ("all", "All")];

    /// <summary>
    /// Warranty lengths offered, in months, where 0 means no warranty. MonthsText turns each one
    /// into the combo label, and the Months property maps the selected label back to a number.
    /// </summary>
    private static readonly int[] WarrantyChoices = [0, 3, 6, 12, 18, 24, 36, 60];
    /// <summary>
    /// Used only by M, so every amount shown on the screen uses the en-IN number grouping.
    /// </summary>
    private static readonly CultureInfo IN = CultureInfo.GetCultureInfo("en-IN");

    private readonly IElraTroClient _client;
    private readonly Guid _companyId;

    private readonly ComboBox _view;
    private readonly TextBox _search;
    private readonly TextBlock _summary;
    private readonly ListBox _list;
    /// <summary>
    /// The rows currently shown. A list index is also an index into this list, so it must be
    /// replaced together with _list.ItemsSource.
    /// </summary>
    private List<ServiceJobListItemDto> _jobs = [];
    private readonly TextBlock _heading;
    private readonly TextBlock _statusLine;

    private readonly ComboBox _kind;
    private readonly CheckBox _urgent;
    private readonly TextBox _customer;
    private readonly TextBox _phone;
    private readonly TextBox _address;
    private readonly TextBox _billSearch;
    private readonly ListBox _billResults;
    private readonly TextBox _billNo;
    private readonly CalendarDatePicker _bought;
    private readonly ComboBox _warranty;
    private readonly TextBlock _warrantyText;
    private readonly AutoCompleteBox _item;
    private readonly TextBox _brand;
    private readonly TextBox _model;
    private readonly TextBox _serial;
    private readonly TextBox _accessories;
    private readonly TextBox _condition;
    private readonly TextBox _problem;
    private readonly TextBox _diagnosis;
    private readonly TextBox _technician;
    private readonly CalendarDatePicker _promised;
    private readonly NumericUpDown _estimate;
    private readonly NumericUpDown _advance;
    private readonly ComboBox _advanceIn;
    /// <summary>
    /// The labelled wrapper around _advanceIn. UpdateAdvanceIn toggles its visibility, and
    /// AdvanceLedger reads that visibility to decide whether any ledger is sent on save.
    /// </summary>
    private readonly Control _advanceInField;
    private readonly TextBlock _message2;
    /// <summary>
    /// Stays null until StartAsync loads it. While it is null, the advance-in field stays hidden,
    /// and the status dialog cannot make a bill in the books.
    /// </summary>
    private ServiceBillingSetupDto? _setup;

    private readonly WrapPanel _actions;
    private readonly TextBlock _with;
    private readonly TextBox _note;
    private readonly StackPanel _history;
    private readonly TextBlock _earlier;
    private readonly Border _sidePanel;

    private readonly TextBlock _message;
    private readonly Button _save;
    private readonly Button _print;
    private readonly Button _delete;

    private List<string> _itemNames = [];
    /// <summary>
    /// Maps a stock item name to its id, ignoring case. The _item box looks up every keystroke here
    /// to set _stockItemId, and PickBill adds the items of a picked bill.
    /// </summary>
    private Dictionary<string, Guid> _itemIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The job on the card, or null for a new job. Saving, notes, printing, deleting and status
    /// changes all branch on it.
    /// </summary>
    private ServiceJobDto? _job;
    /// <summary>
    /// Link to the sales voucher of the picked bill. It is cleared when the user retypes the bill
    /// number.
    /// </summary>
    private Guid? _salesVoucherId;
    /// <summary>
    /// Set only when the item text exactly matches a known name. Otherwise the job is saved with
    /// free text and no stock link.
    /// </summary>
    private Guid? _stockItemId;
    private Guid? _customerLedgerId;
    /// <summary>
    /// Controls that are disabled when the job is delivered or cancelled. _advanceIn is not in this
    /// list because UpdateAdvanceIn hides it instead.
    /// </summary>
    private readonly List<Control> _editable = [];
    private readonly DockPanel _body = new();
    private readonly StackPanel _formHost = new() { Spacing = 14 };
    /// <summary>
    /// Starts true because the constructor docks the side panel to the right of the form.
    /// PlaceSidePanel compares against this flag to avoid moving the panel needlessly.
    /// </summary>
    private bool _sideBeside = true;

    // Below this width the side panel folds under the form instead of squeezing
    // it against the list.
    private const double SideBesideFrom = 860;

    // ---------------------------------------------------------------- brush

    private static IBrush Muted => new SolidColorBrush(Color.Parse("#6B7A90"));
    /// <summary>
    /// Like Muted, these properties build a new brush on every read, so each control gets its own
    /// instance.
    /// </summary>
    private static IBrush Danger => new SolidColorBrush(Color.Parse("#B42318"));
    private static IBrush Good => new SolidColorBrush(Color.Parse("#067647"));
    private static IBrush Line => new SolidColorBrush(Color.Parse("#D8DEE8"));

    // ---------------------------------------------------------------- open

    private ServiceDeskWindow(IElraTroClient client, Guid companyId)
    {
        _client = client;
        _companyId = companyId;

        Title = "Service Desk - repairs and warranty claims";
        Width = 1280;
        Height = 820;
        MinWidth = 1000;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // ---- list side

        _view = new ComboBox
        {
            ItemsSource = Views.Select(static v => v.Label).ToArray(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Changing the view reloads the list from the server at once. Search text, by contrast,
        // waits for the debounce timer below.
        _view.SelectionChanged += async (_, _) => await LoadListAsync();

        _search = new TextBox { Watermark = "Job no., customer, phone, item, serial / IMEI" };
        // Debounce timer for the search box. Each keystroke restarts it, so the list reloads once,
        // 350 ms after the last key.
        var searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // The tick stops the timer before loading, so it fires only once per pause in typing.
        searchTimer.Tick += async (_, _) => { searchTimer.Stop(); await LoadListAsync(); };
        _search.TextChanged += (_, _) => { searchTimer.Stop(); searchTimer.Start(); };

        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Muted };
        _heading = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
        _statusLine = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };

        _list = new ListBox();
        _list.SelectionChanged += async (_, _) =>
        {
            // Guards against -1 and stale indexes while the list is being cleared or refilled.
            if (_list.SelectedIndex >= 0 && _list.SelectedIndex < _jobs.Count)
            {
                // OpenAsync returns early when this is already the open job. This matters because
                // LoadListAsync re-selects the current job after every reload.
                await OpenAsync(_jobs[_list.SelectedIndex].Id);
            }
        };
        _list.ItemTemplate = new FuncDataTemplate<ServiceJobListItemDto>((j, _) => JobRow(j!));

        var jobNew = new Button { Content = "+ New job  F2" };
        jobNew.Classes.Add("primary");
        // Clears the card to a blank new job. The F2 key does the same.
        jobNew.Click += (_, _) => ShowJob(null);

        var listHead = new DockPanel();
        DockPanel.SetDock(jobNew, Dock.Right);
        listHead.Children.Add(jobNew);
        listHead.Children.Add(new TextBlock
        {
            Text = "Jobs", FontSize = 16, FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });

        var left = new DockPanel { Width = 360 };
        var top = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(listHead);
        top.Children.Add(_summary);
        top.Children.Add(_view);
        top.Children.Add(_search);
        DockPanel.SetDock(top, Dock.Top);
        left.Children.Add(top);
        left.Children.Add(new Border
        {
            BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Child = _list
        });

        // ---- the card (intake)

        _kind = new ComboBox { ItemsSource = new[] { "Repair", "Warranty claim" }, SelectedIndex = 0, Width = 160 };
        _urgent = new CheckBox { Content = "Urgent" };

        _customer = new TextBox();
        _phone = new TextBox();
        _address = new TextBox { Watermark = "optional" };

        _billSearch = new TextBox { Watermark = "bill number" };
        _billSearch.KeyDown += async (_, e) =>
        {
            // Marking Enter as handled stops the window-level KeyDown handler from also seeing it.
            if (e.Key == Key.Enter) { e.Handled = true; await FindBillAsync(); }
        };
        var finds = new Button { Content = "Find" };
        finds.Click += async (_, _) => await FindBillAsync();
        var billLookup = new DockPanel();
        DockPanel.SetDock(finds, Dock.Right);
        finds.Margin = new Thickness(6, 0, 0, 0);
        billLookup.Children.Add(finds);
        billLookup.Children.Add(_billSearch);

        _warranty = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var m in WarrantyChoices)
        {
            // The combo starts with no list, so the first pass creates a List<string> and assigns
            // it. ShowJob later casts ItemsSource back to List<string> so it can append
            // nonstandard lengths.
            if (_warranty.ItemsSource is not List<string> months)
            {
                months = [];
                _warranty.ItemsSource = months;
            }

            months.Add(MonthsText(m));
        }

        // Preselects 12 months, shown as "1 year", for a new job.
        _warranty.SelectedIndex = Array.IndexOf(WarrantyChoices, 12);
        _bought = Date();
        // Both the purchase date and the warranty length feed the warranty status line, so either
        // change recomputes it.
        _bought.SelectedDateChanged += (_, _) => UpdateWarranty();
        _warranty.SelectionChanged += (_, _) => UpdateWarranty();
        _warrantyText = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };

        _billResults = new ListBox { MaxHeight = 160, IsVisible = false };
        // Each result shows the bill number and date on the first line. The second line shows the
        // customer name, phone and up to three item names, skipping any that are blank.
        _billResults.ItemTemplate = new FuncDataTemplate<ServiceBillDto>((b, _) =>
        {
            var row = new StackPanel { Margin = new Thickness(2) };
            row.Children.Add(new TextBlock
            {
                Text = b is null ? string.Empty : b.Number + " · " + b.Date.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture),
                FontWeight = FontWeight.SemiBold
            });
            row.Children.Add(new TextBlock
            {
                Text = b is null ? string.Empty : string.Join(" · ", new[]
                {
                    b.CustomerName, b.CustomerPhone, string.Join(", ", b.Items.Take(3).Select(static i => i.Name))
                }.Where(static x => !string.IsNullOrWhiteSpace(x))),
                FontSize = 11, Foreground = Muted
            });
            return row;
        });
        _billResults.SelectionChanged += (_, _) =>
        {
            // Clicking a result copies it into the card. Nothing is copied until a bill is
            // clicked.
            if (_billResults.SelectedItem is ServiceBillDto bill)
            {
                PickBill(bill);
            }
        };

        _billNo = new TextBox();
        _billNo.TextChanged += (_, _) =>
        {
            if (_billNo.IsFocused)
            {
                // Retyping the number breaks the link to the voucher; picking a
                // bill sets the number programmatically and keeps it.
                _salesVoucherId = null;
            }
        };

        _item = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Contains, MinimumPrefixLength = 1, Watermark = "item name"
        };
        // The lookup runs on every text change, including text set by code. Any text that matches
        // no known name clears the stock link.
        _item.TextChanged += (_, _) =>
            _stockItemId = _itemIds.TryGetValue(_item.Text ?? string.Empty, out var id) ? id : null;

        _brand = new TextBox();
        _model = new TextBox();
        _serial = new TextBox();
        _accessories = new TextBox { Watermark = "charger, box, jar x2 ..." };
        _condition = new TextBox { Watermark = "scratches, dents ..." };

        _problem = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 54 };

        _diagnosis = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 40 };
        _technician = new TextBox();
        _promised = Date();
        _estimate = Money();
        _advance = Money();
        // A zero advance hides the "received in" field, and a positive one may show it.
        _advance.ValueChanged += (_, _) => UpdateAdvanceIn();

        _advanceIn = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The label states the effect: a positive advance with a ledger chosen is posted as a
        // receipt when the job is saved.
        _advanceInField = Field("Advance received in (posted as a receipt into Service Advances when saved)", _advanceIn);
        _advanceInField.MaxWidth = 520;
        _advanceInField.HorizontalAlignment = HorizontalAlignment.Right;

        // _advance is in this list, but ShowJob disables it again after the loop once the advance
        // is in the books.
        _editable.AddRange([_kind, _urgent, _customer, _phone, _address, _billSearch, _billNo, _bought,
            _warranty, _item, _brand, _model, _serial, _accessories, _condition, _problem, _diagnosis,
            _technician, _promised, _estimate, _advance]);

        // ---- the card (history / actions)

        _actions = new WrapPanel { Orientation = Orientation.Horizontal };
        _with = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _history = new StackPanel { Spacing = 6 };
        _earlier = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Muted };
        _note = new TextBox { Watermark = "Add a note (e.g. customer called)" };
        var noteAdd = new Button { Content = "Add" };
        noteAdd.Click += async (_, _) => await AddNoteAsync();
        // Enter adds the note, the same as the Add button. It is marked handled so the window
        // shortcuts ignore it.
        _note.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await AddNoteAsync(); } };

        var noteRow = new DockPanel();
        DockPanel.SetDock(noteAdd, Dock.Right);
        noteAdd.Margin = new Thickness(6, 0, 0, 0);
        noteRow.Children.Add(noteAdd);
        noteRow.Children.Add(_note);

        _message2 = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        var tell = new Button { Content = "Tell the customer (WhatsApp / SMS)" };
        tell.Click += (_, _) => TellCustomer();

        var side = new StackPanel { Spacing = 10 };
        side.Children.Add(new TextBlock
        {
            Text = "MOVE THE JOB ON", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Muted
        });
        side.Children.Add(_actions);
        side.Children.Add(_with);
        side.Children.Add(new TextBlock
        {
            Text = "TELL THE CUSTOMER", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Muted,
            Margin = new Thickness(0, 6, 0, 0)
        });
        side.Children.Add(_message2);
        side.Children.Add(tell);
        side.Children.Add(new TextBlock
        {
            Text = "HISTORY", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Muted,
            Margin = new Thickness(0, 6, 0, 0)
        });
        side.Children.Add(noteRow);
        side.Children.Add(new ScrollViewer { MaxHeight = 300, Content = _history });
        side.Children.Add(_earlier);

        // Starts docked beside the form. PlaceSidePanel may move it under the form when the card
        // area is narrow.
        _sidePanel = new Border
        {
            Child = side, Width = 340, Margin = new Thickness(16, 0, 0, 0), Padding = new Thickness(12),
            BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Top
        };

        _message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Label switches to "Save changes" once a job exists.
        _save = new Button { Content = "Create job  Ctrl+S" };
        _save.Classes.Add("primary");
        _save.Click += async (_, _) => await SaveAsync();
        _print = new Button { Content = "Print job card" };
        _print.Click += async (_, _) => await PrintAsync();
        _delete = new Button { Content = "Delete" };
        _delete.Click += async (_, _) => await DeleteAsync();

        var close = new Button { Content = "Close  Esc" };
        close.Click += (_, _) => Close();
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        footer.Children.Add(_delete);
        footer.Children.Add(_print);
        footer.Children.Add(_save);
        footer.Children.Add(close);

        var kindRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        kindRow.Children.Add(_kind);
        _urgent.VerticalAlignment = VerticalAlignment.Center;
        kindRow.Children.Add(_urgent);

        var form = new StackPanel { Spacing = 10 };
        form.Children.Add(kindRow);
        form.Children.Add(Section("CUSTOMER"));
        // The share values are relative widths, so here the name field gets twice the phone
        // field's width when the row fits on one line.
        form.Children.Add(Row(("Name *", _customer, 2), ("Phone *", _phone, 1)));
        form.Children.Add(Field("Address", _address));

        form.Children.Add(Section("BILL AND WARRANTY"));
        form.Children.Add(Row(
            ("Find the bill", billLookup, 2),
            ("Bill no.", _billNo, 1),
            ("Bought on", _bought, 1),
            ("Warranty", _warranty, 1)));
        form.Children.Add(_billResults);
        form.Children.Add(_warrantyText);

        form.Children.Add(Section("ITEM"));
        form.Children.Add(Row(("Item *", _item, 2), ("Brand", _brand, 1), ("Model", _model, 1)));
        form.Children.Add(Row(("Serial no. / IMEI", _serial, 1), ("Accessories received", _accessories, 1)));
        form.Children.Add(Field("Condition when received", _condition));

        form.Children.Add(Section("THE WORK"));
        form.Children.Add(Field("Problem reported by the customer *", _problem));
        form.Children.Add(Field("Diagnosis / work done", _diagnosis));
        form.Children.Add(Row(("Handled by (technician)", _technician, 2), ("Promised by", _promised, 1),
            ("Estimate ₹", _estimate, 1), ("Advance ₹", _advance, 1)));
        form.Children.Add(_advanceInField);

        // In a DockPanel the last child fills the space left over, so the side panel must be added
        // before the form's scroll viewer.
        DockPanel.SetDock(_sidePanel, Dock.Right);
        _body.Children.Add(_sidePanel);
        _formHost.Children.Add(form);
        _body.Children.Add(new ScrollViewer
        {
            Content = _formHost, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 14, 0)
        });

        var right = new DockPanel { Margin = new Thickness(16, 0, 0, 0) };
        var heading = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 10) };
        heading.Children.Add(_heading);
        heading.Children.Add(_statusLine);
        heading.Children.Add(_message);
        DockPanel.SetDock(heading, Dock.Top);
        // Heading and footer dock to the top and bottom, and _body is added last so it fills the
        // middle.
        DockPanel.SetDock(footer, Dock.Bottom);
        right.Children.Add(heading);
        right.Children.Add(footer);
        right.Children.Add(_body);

        // Width threshold check. For example, a card area 900 wide keeps the panel beside the
        // form, while 800 folds it under the form.
        right.SizeChanged += (_, e) => PlaceSidePanel(e.NewSize.Width >= SideBesideFrom);

        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);
        root.Children.Add(right);
        Content = root;

        KeyDown += async (_, e) =>
        {
            // Keys that a text box or the note box already handled, such as Enter, do not trigger
            // window shortcuts.
            if (e.Handled)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
            else if (e.Key == Key.F2)
            {
                e.Handled = true;
                ShowJob(null);
            }
            else if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                e.Handled = true;
                // Save stays disabled while a save is running, so holding Ctrl+S cannot send a
                // second save.
                if (_save.IsEnabled)
                {
                    await SaveAsync();
                }
            }
        };

        // Opens on a blank new-job card, and the side panel is hidden until a job exists.
        ShowJob(null);
    }

    public static async Task ShowAsync(IElraTroClient client, Guid companyId)
    {
        // The owner is the desktop main window when the application has a classic desktop
        // lifetime. Otherwise it is null.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var window = new ServiceDeskWindow(client, companyId);

        // A modal window's Task does not finish until the window closes - so
        // when there is no owner, wait only for the load to finish instead.
        var shown = owner is null ? Task.CompletedTask : window.ShowDialog(owner);
        if (owner is null)
        {
            window.Show();
        }

        // The load runs while the window is already visible. With an owner, awaiting shown
        // afterwards keeps ShowAsync pending until the dialog closes.
        await window.StartAsync();
        await shown;
    }

    private async Task StartAsync()
    {
        try
        {
            var stock = await _client.Inventory.GetStockItemsAsync(_companyId);
            // The suggestion list keeps distinct names in sorted order. The id map groups names
            // ignoring case and keeps the first item's id for each group.
            _itemNames = stock.Select(static i => i.Name).Distinct().OrderBy(static n => n).ToList();
            _itemIds = stock.GroupBy(static i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static g => g.Key, static g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            _item.ItemsSource = _itemNames;
        }
        catch (Exception)
        {
            // The items box still takes what the customer calls the gadget - a
            // missing list must not stop a job being taken.
        }

        try
        {
            var setup = await ServiceJobsApi.GetServiceBillingSetupAsync(_client, _companyId);
            _setup = setup;

            // The final entry sits at index MoneyLedgers.Count. AdvanceLedger therefore returns
            // null for it, so the advance is recorded on the job only.
            _advanceIn.ItemsSource = setup.MoneyLedgers.Select(static m => m.Name)
                .Append("Only note it on the job").ToList();
            _advanceIn.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            // _setup stays null here, so the advance field stays hidden and the status dialog
            // offers no billing in the books.
            Say("Cash / bank accounts could not be loaded - advances and bills cannot go into the books: " +
                ErpApi.Friendly(ex), true);
        }

        // Recomputed now because the field's visibility depends on whether ledgers loaded.
        UpdateAdvanceIn();
        await LoadListAsync();
    }

    // ---------------------------------------------------------------- list

    private async Task LoadListAsync(Guid? select = null)
    {
        try
        {
            // Math.Max maps a combo with no selection (-1) to the first view.
            var view = Views[Math.Max(0, _view.SelectedIndex)].Key;
            var list = await ServiceJobsApi.GetServiceJobsAsync(_client, _companyId, view, _search.Text);
            _jobs = [.. list.Items];
            // An explicit id wins, for example a just-saved job. Otherwise the open job is kept
            // selected across the reload.
            var keep = select ?? _job?.Id;
            _list.ItemsSource = _jobs;

            var s = list.Summary;
            _summary.Text = $"Open {s.Open} · Ready {s.Ready} · Sent out {s.SentOut} · Overdue {s.Overdue} · Warranty {s.WarrantyOpen} · " +
                            $"Due on ready {M(s.DueOnReady)} · Delivered this month {s.DeliveredThisMonth}" +
                            (list.Truncated ? " · first 500 shown" : string.Empty);

            if (keep is { } id)
            {
                var index = _jobs.FindIndex(j => j.Id == id);
                if (index >= 0)
                {
                    // Setting the index fires SelectionChanged. OpenAsync then sees the same id
                    // and does not reload or clear the card.
                    _list.SelectedIndex = index;
                }
            }
        }
        catch (Exception ex)
        {
            Say(ErpApi.Friendly(ex), true);
        }
    }

    private async Task OpenAsync(Guid id)
    {
        // Re-selecting the open job would otherwise refetch it and overwrite anything typed into
        // the card.
        if (_job?.Id == id)
        {
            return;
        }

        try
        {
            ShowJob(await ServiceJobsApi.GetServiceJobAsync(_client, _companyId, id));
        }
        catch (Exception ex)
        {
            Say(ErpApi.Friendly(ex), true);
        }
    }

    /// <summary>
    /// Builds a three-line row: number, customer and phone; brand, item and serial; then the status
    /// flag.
    /// </summary>
    private Control JobRow(ServiceJobListItemDto? j)
    {
        if (j is null)
        {
            return new TextBlock();
        }

        // Throw the eye at what is late or ready - the whole point of the list.
        var flag = new TextBlock
        {
            Text = j.StatusLabel + (j.IsOverdue ? " · OVERDUE" : string.Empty),
            FontSize = 11, FontWeight = FontWeight.SemiBold,
            Foreground = j.IsOverdue ? Danger : j.Status == ServiceJobStatus.Ready ? Good : Muted
        };

        var row = new StackPanel { Margin = new Thickness(4, 3) };
        row.Children.Add(new TextBlock
        {
            Text = $"{(j.IsUrgent && j.Status is not (ServiceJobStatus.Delivered or ServiceJobStatus.Cancelled) ? "! " : string.Empty)}{j.Number} · {j.CustomerName} · {j.CustomerPhone}",
            FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis
        });
        row.Children.Add(new TextBlock
        {
            Text = string.Join(" ", new[] { j.Brand, j.ItemName }.Where(static x => !string.IsNullOrWhiteSpace(x)))
                   + (j.SerialNumber is { Length: > 0 } s ? " · S/N " + s : string.Empty)
                   + (j.Kind == ServiceJobKind.Warranty ? " · warranty" : string.Empty),
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis
        });
        row.Children.Add(flag);
        return row;
    }

    // ---------------------------------------------------------------- the card

    private void ShowJob(ServiceJobDto? j)
    {
        // Everything below reads j and not _job, and _job is set first so later handlers see the
        // new job.
        _job = j;
        _billResults.IsVisible = false;
        _message.Text = string.Empty;
        if (j is null)
        {
            // Clearing the list selection fires SelectionChanged with -1, which the list handler
            // ignores.
            _list.SelectedIndex = -1;
        }

        _heading.Text = j is null
            ? "New service job"
            : "Job " + j.Number + " · " + j.JobDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
        _statusLine.Text = j is null
            ? "Fill in the customer, the item and the problem, then Create job (Ctrl+S) and print the job card for the customer."
            : j.StatusLabel + (j.IsOverdue ? " - OVERDUE" : string.Empty) + (j.IsUrgent ? " - urgent" : string.Empty);
        // Overdue takes priority over ready. A ready job that is also overdue shows in red.
        _statusLine.Foreground = j?.IsOverdue == true ? Danger :
            j?.Status == ServiceJobStatus.Ready ? Good : Brushes.Black;

        // Index 1 is "Warranty claim", which must match the _kind list order and the mapping in
        // Input().
        _kind.SelectedIndex = j?.Kind == ServiceJobKind.Warranty ? 1 : 0;
        _urgent.IsChecked = j?.IsUrgent ?? false;
        _customerLedgerId = j?.CustomerLedgerId;
        _customer.Text = j?.CustomerName ?? string.Empty;
        _phone.Text = j?.CustomerPhone ?? string.Empty;
        _address.Text = j?.CustomerAddress ?? string.Empty;
        _billSearch.Text = string.Empty;
        _salesVoucherId = j?.SalesVoucherId;
        _billNo.Text = j?.BillNumber ?? string.Empty;
        // DateOnly values are shown as DateTime at midnight, because the picker works in DateTime.
        _bought.SelectedDate = j?.PurchaseDate?.ToDateTime(TimeOnly.MinValue);

        // A warranty other than the standard choices reads back as a choice
        // instead of being silently rounded.
        var months = j?.WarrantyMonths ?? 12;
        var choices = (List<string>)_warranty.ItemsSource!;
        // For example, a job saved with 9 months adds "9 months" to the list. The entry stays for
        // the rest of this window's life, and the contains check stops duplicates.
        if (Array.IndexOf(WarrantyChoices, months) < 0 && !choices.Contains(MonthsText(months)))
        {
            choices.Add(MonthsText(months));
        }
        // Setting ItemsSource to null and back makes the combo pick up an appended entry, because
        // the same list instance is reused.
        _warranty.ItemsSource = null;
        _warranty.ItemsSource = choices;
        _warranty.SelectedItem = MonthsText(months);

        _item.Text = j?.ItemName ?? string.Empty;
        _stockItemId = j?.StockItemId;
        _brand.Text = j?.Brand ?? string.Empty;
        _model.Text = j?.Model ?? string.Empty;
        _serial.Text = j?.SerialNumber ?? string.Empty;
        _accessories.Text = j?.Accessories ?? string.Empty;
        _condition.Text = j?.ConditionAtIntake ?? string.Empty;
        _problem.Text = j?.Problem ?? string.Empty;
        _diagnosis.Text = j?.Diagnosis ?? string.Empty;
        _technician.Text = j?.AssignedTo ?? string.Empty;
        _promised.SelectedDate = j?.PromisedDate?.ToDateTime(TimeOnly.MinValue);
        _estimate.Value = j?.EstimateAmount ?? 0;
        _advance.Value = j?.AdvanceAmount ?? 0;
        UpdateWarranty();

        // A delivered or cancelled job is read-only on the card.
        var closed = j is { Status: ServiceJobStatus.Delivered or ServiceJobStatus.Cancelled };
        foreach (var control in _editable)
        {
            control.IsEnabled = !closed;
        }

        // Once the advance has been posted in the books, its amount can no longer be edited on the
        // card.
        _advance.IsEnabled = !closed && j?.AdvanceInBooks != true;
        if (_advanceIn.ItemCount > 0)
        {
            // Every job opens with the first cash or bank ledger chosen for the advance.
            _advanceIn.SelectedIndex = 0;
        }

        UpdateAdvanceIn();

        _save.IsVisible = !closed;
        _save.Content = j is null ? "Create job  Ctrl+S" : "Save changes  Ctrl+S";
        _print.IsVisible = j is not null;
        _print.Content = j?.Status == ServiceJobStatus.Delivered ? "Print delivery note" : "Print job card";
        // Delete is offered only for jobs still at Received, or already cancelled.
        _delete.IsVisible = j is { Status: ServiceJobStatus.Received or ServiceJobStatus.Cancelled };
        _sidePanel.IsVisible = j is not null;

        if (closed)
        {
            // The null-forgiving operator holds because closed is true only for a non-null job.
            Say($"This job is {j!.StatusLabel.ToLowerInvariant()} - its details can no longer be changed. Notes can still be added.", false);
        }

        // ---- the side

        _actions.Children.Clear();
        _history.Children.Clear();
        if (j is null)
        {
            return;
        }

        // The server decides which moves are allowed, and each one becomes a button that opens the
        // status dialog for that target.
        foreach (var to in j.NextStatuses)
        {
            var button = new Button { Content = ActionLabel(to), Margin = new Thickness(0, 0, 6, 6) };
            if (to is ServiceJobStatus.Ready or ServiceJobStatus.Delivered)
            {
                button.Classes.Add("primary");
            }

            button.Click += async (_, _) => await ChangeStatusAsync(to);
            _actions.Children.Add(button);
        }

        // An empty list of next statuses means no move is possible, and the panel says so.
        if (j.NextStatuses.Count == 0)
        {
            _actions.Children.Add(new TextBlock { Text = "The job is closed.", Foreground = Muted });
        }

        var partner = j.RepairBy == ServiceRepairBy.InHouse
            ? "In-house"
            : ServiceJobPrint.RepairBy(j.RepairBy) + ": " + j.SentTo;
        // Builds the "with" summary. Lines that do not apply are null and are dropped, so only
        // relevant facts show.
        _with.Text = string.Join("\n", new[]
        {
            "With: " + partner,
            string.IsNullOrEmpty(j.ExternalReference) ? null : "Their ref.: " + j.ExternalReference,
            j.Resolution == ServiceResolution.None ? null : "Result: " + ServiceJobPrint.Resolution(j.Resolution),
            j.FinalCharges > 0 ? "Charges: " + M(j.FinalCharges) : null,
            "Balance due: " + M(j.BalanceDue),
            j.AdvanceAmount > 0 ? "Advance: " + M(j.AdvanceAmount) +
                                  " · " + (j.AdvanceVoucherNumber is not null ? "receipt " + j.AdvanceVoucherNumber : "not in the books") : null,
            j.BillVoucherNumber is not null ? "Sales bill: " + j.BillVoucherNumber + (j.ChargesGstPercent > 0 ? $" · GST {j.ChargesGstPercent:0.##}%" : string.Empty)
            : !string.IsNullOrEmpty(j.BillReference) ? "Billed on: " + j.BillReference : null,
            j.RefundAmount > 0 ? "Advance refunded: " + M(j.RefundAmount) + " · " + j.RefundVoucherNumber : null
        }.Where(static x => x is not null));

        _message2.Text = j.CustomerMessage;

        foreach (var ev in j.History)
        {
            var row = new StackPanel();
            row.Children.Add(new TextBlock
            {
                Text = ev.StatusLabel + " · " + ev.AtUtc.ToOffset(TimeSpan.FromHours(5.5))
                    .ToString("dd-MMM-yyyy h:mm tt", CultureInfo.InvariantCulture),
                FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Muted
            });
            row.Children.Add(new TextBlock { Text = ev.Note, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = "by " + ev.By, FontSize = 11, Foreground = Muted });
            _history.Children.Add(row);
        }

        // Lists earlier jobs that the server matched on the same serial or phone, one per line.
        _earlier.Text = j.EarlierJobs.Count == 0 ? string.Empty :
            "Earlier jobs (same serial or phone):\n" + string.Join("\n", j.EarlierJobs.Select(static e =>
                $"{e.Number} · {e.JobDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)} · {e.ItemName} · {e.StatusLabel}"));
    }

    /// <summary>
    /// Maps the selected label back to months by searching the standard choices plus the open job's
    /// own value, which covers a nonstandard length. If no label matches, the result is 0.
    /// </summary>
    private int Months => WarrantyChoices
        .Concat([_job?.WarrantyMonths ?? 0])
        .FirstOrDefault(m => MonthsText(m) == _warranty.SelectedItem as string);

    private void UpdateWarranty()
    {
        // Warranty is judged on the job date for an existing job, or on today for a new one.
        var today = _job?.JobDate ?? DateOnly.FromDateTime(DateTime.Today);
        if (_bought.SelectedDate is { } bought && Months > 0)
        {
            // Expiry is the purchase date plus the months, minus one day. For example, a purchase
            // on the 10th with 12 months ends on the 9th of the same month a year later. AddMonths
            // clamps to the month's end.
            var expiry = DateOnly.FromDateTime(bought).AddMonths(Months).AddDays(-1);
            var under = today <= expiry;
            _warrantyText.Text = under
                ? "Under warranty till " + expiry.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)
                : "Out of warranty - ended " + expiry.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
            _warrantyText.Foreground = under ? Good : Danger;
            return;
        }

        // With no purchase date or no warranty, the line prompts for them instead of guessing.
        _warrantyText.Text = "Find the bill, or enter the purchase date and warranty, to check the warranty.";
        _warrantyText.Foreground = Muted;
    }

    private async Task FindBillAsync()
    {
        // A blank search does nothing, so the previous results stay as they were.
        if (string.IsNullOrWhiteSpace(_billSearch.Text))
        {
            return;
        }

        try
        {
            var bills = await ServiceJobsApi.FindServiceBillsAsync(_client, _companyId, _billSearch.Text);
            _billResults.ItemsSource = bills;
            // The results list shows only when there is something to pick. An empty search result
            // shows a red message instead.
            _billResults.IsVisible = bills.Count > 0;
            Say(bills.Count == 0 ? "No sales / POS bill has that number." : "Click the bill to take its date, customer and item.", bills.Count == 0);
        }
        catch (Exception ex)
        {
            Say(ErpApi.Friendly(ex), true);
        }
    }

    private void PickBill(ServiceBillDto b)
    {
        // Set before the number, so the bill-number change handler does not clear the link; it
        // clears only while that box has focus.
        _salesVoucherId = b.VoucherId;
        _billNo.Text = b.Number;
        _bought.SelectedDate = b.Date.ToDateTime(TimeOnly.MinValue);

        // A typed customer wins.
        if (string.IsNullOrWhiteSpace(_customer.Text))
        {
            _customer.Text = b.CustomerName ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(_phone.Text))
        {
            _phone.Text = b.CustomerPhone ?? string.Empty;
        }

        // An existing customer ledger is kept, and the bill's party ledger fills it only when none
        // is set.
        _customerLedgerId ??= b.PartyLedgerId;

        if (b.Items.Count > 0)
        {
            // Item suggestions are replaced by just this bill's items, and the full stock list is
            // not put back while the window is open.
            _item.ItemsSource = b.Items.Select(static i => i.Name).Distinct().ToList();
            foreach (var bi in b.Items)
            {
                // Adding the bill's names to the id map means picking one links the bill's stock
                // item.
                _itemIds[bi.Name] = bi.StockItemId;
            }

            if (b.Items.Count == 1 && string.IsNullOrWhiteSpace(_item.Text))
            {
                // With a single item on the bill, its name fills an empty item box. The
                // TextChanged handler then sets _stockItemId from the map entry added just above.
                _item.Text = b.Items[0].Name;
            }
        }

        _billResults.IsVisible = false;
        UpdateWarranty();
        Say("Bill taken - date, customer and item filled in where empty.", false);
    }

    private string? Problem()
    {
        // Only digits are counted, so spaces, dashes and a plus sign do not count toward the 6 to
        // 15 digit range.
        var digits = (_phone.Text ?? string.Empty).Count(char.IsDigit);
        var today = _job?.JobDate ?? DateOnly.FromDateTime(DateTime.Today);
        // Checks run in field order, and only the first failure is returned. A null result means
        // the card can be saved.
        if (string.IsNullOrWhiteSpace(_customer.Text))
        {
            return "Enter the customer's name.";
        }

        if (digits is < 6 or > 15)
        {
            return "Enter the customer's phone number (6 to 15 digits).";
        }

        if (string.IsNullOrWhiteSpace(_item.Text))
        {
            return "Enter the item.";
        }

        if (string.IsNullOrWhiteSpace(_problem.Text))
        {
            return "Describe the problem.";
        }

        // Purchase and promised dates are checked against the job date, or against today for a new
        // job.
        if (_bought.SelectedDate is { } b && DateOnly.FromDateTime(b) > today)
        {
            return "The purchase date is after the job date.";
        }

        if (_promised.SelectedDate is { } p && DateOnly.FromDateTime(p) < today)
        {
            return "The promised date is before the job date.";
        }

        return null;
    }

    /// <summary>
    /// Shows the ledger choice only for a positive advance that is still editable, not yet in the
    /// books, and when ledgers were loaded.
    /// </summary>
    private void UpdateAdvanceIn()
        => _advanceInField.IsVisible = _advance.Value > 0 && _job?.AdvanceInBooks != true &&
                                       _advance.IsEnabled && _setup?.MoneyLedgers?.Count > 0;

    /// <summary>
    /// Returns a ledger id only when the field is visible and the selection falls inside the ledger
    /// list. The trailing "Only note it on the job" entry therefore yields null.
    /// </summary>
    private Guid? AdvanceLedger()
        => _advanceInField.IsVisible && _setup is not null && _advanceIn.SelectedIndex >= 0
           && _advanceIn.SelectedIndex < _setup.MoneyLedgers.Count
            ? _setup.MoneyLedgers[_advanceIn.SelectedIndex].Id
            : null;

    private void TellCustomer()
    {
        var j = _job;
        if (j is null)
        {
            return;
        }

        // ShareService.Current can be null, and then sending is reported as unavailable instead of
        // failing.
        var share = ShareService.Current;
        if (share is null)
        {
            Say("Sending is not available.", true);
            return;
        }

        // Named values handed to the share request, with case-insensitive keys. The balance due
        // uses invariant two-decimal format.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["PartyName"] = j.CustomerName,
            ["VoucherType"] = "Service job",
            ["VoucherNumber"] = j.Number,
            ["VoucherDate"] = j.JobDate.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture),
            ["Amount"] = j.BalanceDue.ToString("0.00", CultureInfo.InvariantCulture)
        };

        // A delivered job is shared as a delivery note, and any other job as a job card.
        var title = (j.Status == ServiceJobStatus.Delivered ? "Delivery note" : "Job card") + " " + j.Number;
        share.Open(new ShareRequest(title, "sales", j.CustomerName, j.CustomerPhone, values, j.CustomerMessage)
        {
            PartyLedgerId = j.CustomerLedgerId,
            FileName = title + " " + j.CustomerName,
            MakeHtml = async () =>
            {
                var name = title;
                var html = await ServiceJobsApi.GetServiceJobPrintAsync(_client, _companyId, j.Id);
                return VoucherPrinter.WriteHtml(name, html);
            }
        }, this);
    }

    /// <summary>
    /// Builds the save payload from the current controls. RefreshSide also uses it to capture
    /// unsaved typing before ShowJob overwrites the fields.
    /// </summary>
    private SaveServiceJobInput Input() => new(
        _kind.SelectedIndex == 1 ? ServiceJobKind.Warranty : ServiceJobKind.Repair,
        _urgent.IsChecked ?? false,
        _customerLedgerId,
        _customer.Text ?? string.Empty,
        _phone.Text ?? string.Empty,
        _address.Text,
        _stockItemId,
        _item.Text ?? string.Empty,
        _brand.Text,
        _model.Text,
        _serial.Text,
        _accessories.Text,
        _condition.Text,
        _salesVoucherId,
        _billNo.Text,
        _bought.SelectedDate is { } d ? DateOnly.FromDateTime(d) : null,
        Months,
        _problem.Text ?? string.Empty,
        _diagnosis.Text,
        _technician.Text,
        _promised.SelectedDate is { } pd ? DateOnly.FromDateTime(pd) : null,
        _estimate.Value ?? 0,
        _advance.Value ?? 0,
        null, AdvanceLedger());

    private async Task SaveAsync()
    {
        // A closed job is never saved, even if Ctrl+S reaches this point.
        if (_job?.Status is ServiceJobStatus.Delivered or ServiceJobStatus.Cancelled)
        {
            return;
        }

        if (Problem() is { } problem)
        {
            Say(problem, true);
            return;
        }

        try
        {
            _save.IsEnabled = false;
            // Captured before ShowJob replaces _job with the saved job.
            var isNew = _job is null;
            var saved = await ServiceJobsApi.SaveServiceJobAsync(_client, _companyId, _job?.Id, Input());
            ShowJob(saved);
            Say(isNew ? "Job " + saved.Number + " created - print the job card for the customer." : "Saved.", false);
            // Selecting the saved job in the reloaded list does not reopen it, because _job
            // already has that id.
            await LoadListAsync(saved.Id);
        }
        catch (Exception ex)
        {
            Say(ErpApi.Friendly(ex), true);
        }
        finally
        {
            // Runs on success and on failure, so a failed save can be retried.
            _save.IsEnabled = true;
        }
    }

    private async Task AddNoteAsync()
    {
        // Notes need an existing job and some text.
        if (_job is null || string.IsNullOrWhiteSpace(_note.Text))
        {
            return;
        }

        try
        {
            var j = await ServiceJobsApi.AddServiceJobNoteAsync(_client, _companyId, _job.Id, _note.Text);
            // The box is cleared only after the server accepted the note.
            _note.Text = string.Empty;
            RefreshSide(j);
        }
        catch (Exception ex)
        {
            Say(ErpApi.Friendly(ex), true);
        }
    }

    /// <summary>After a note or a status change - keeps what is being typed.</summary>
    private void RefreshSide(ServiceJobDto j)
    {
        // Typing is captured only while the job was open before this change. A closed card has
        // nothing editable to keep.
        var input = _job?.Status is not (ServiceJobStatus.Delivered or ServiceJobStatus.Cancelled)
            ? Input()
            : null;
        // ShowJob rebuilds the status, actions and history from the server's copy of the job.
        ShowJob(j);
        // The typing is written back only if the job is still open after the change. A move to
        // delivered or cancelled shows the server values.
        if (input is not null && j.Status is not (ServiceJobStatus.Delivered or ServiceJobStatus.Cancelled))
        {
            _customer.Text = input.CustomerName;
            _phone.Text = input.CustomerPhone;
            _address.Text = input.CustomerAddress;
            _item.Text = input.ItemName;
            _brand.Text = input.Brand;
            _model.Text = input.Model;
            _serial.Text = input.SerialNumber;
            _accessories.Text = input.Accessories;
            _condition.Text = input.ConditionAtIntake;
            _problem.Text = input.Problem;
            _diagnosis.Text = input.Diagnosis;
            _technician.Text = input.AssignedTo;
            _estimate.Value = input.EstimateAmount;
            _advance.Value = input.AdvanceAmount;
            _billNo.Text = input.BillNumber;
            _salesVoucherId = input.SalesVoucherId;
            _bought.SelectedDate = input.PurchaseDate?.ToDateTime(TimeOnly.MinValue);
            _promised.SelectedDate = input.PromisedDate?.ToDateTime(TimeOnly.MinValue);
            _urgent.IsChecked = input.IsUrgent;
            _kind.SelectedIndex = input.Kind == ServiceJobKind.Warranty ? 1 : 0;
            _stockItemId = input.StockItemId;
            _customerLedgerId = input.CustomerLedgerId;

            // The warranty is restored only if its label is in the list. Otherwise the value
            // ShowJob chose stays.
            if ((_warranty.ItemsSource as List<string>)?.Contains(MonthsText(input.WarrantyMonths)) == true)
            {
                _warranty.SelectedItem = MonthsText(input.WarrantyMonths);
            }

            UpdateWarranty();
        }
    }

    private async Task ChangeStatusAsync(ServiceJobStatus to)
    {
        if (_job is null)
        {
            return;
        }

        // The dialog collects the details of the move, and a null result means the user cancelled
        // it.
        var change = await StatusAsync(this, _job, to, _setup);
        if (change is null)
        {
            return;
        }

        try
        {
            // The server returns the updated job, which refreshes the card while keeping unsaved
            // typing.
            var j = await ServiceJobsApi.ChangeServiceJobStatusAsync(_client, _companyId, _job.Id, change);
            RefreshSide(j);
            Say(j.Number + " is now " + j.StatusLabel.ToLowerInvariant() + ".", false);
            await LoadListAsync(j.Id);
        }
        catch (Exception ex)
        {
            Say(ErpApi.Friendly(ex), true);
        }
    }

    private async Task PrintAsync()
    {
        if (_job is null)
        {
            return;
        }

        try
        {
            var html = await ServiceJobsApi.GetServiceJobPrintAsync(_client, _companyId, _job.Id);
            var name = (_job.Status == ServiceJobStatus.Delivered ? "Delivery note" : "Job card") + " " + _job.Number;
            // The server's HTML is written to a file first, and both the preview and the shell
            // fallback open that file.
            var file = VoucherPrinter.WriteHtml(name, html);
            // A5 page, in inches.
            var job = new PrintJob(name, file,
                new ElraTro.Desktop.Core.Printing.PrintProfile { Document = "Service job card" },
                null, (5.826771653543307, 8.267716535433072, 0.0), null);
            var preview = PrintPreviewService.Current;
            if (preview is not null)
            {
                preview.Show(job, false);
            }
            else
            {
                // Without a preview service, the file opens in whatever program the system uses
                // for it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            Say(ErpApi.Friendly(ex), true);
        }
    }

    private async Task DeleteAsync()
    {
        if (_job is null)
        {
            return;
        }

        // Deletion asks for confirmation first, and cancelling leaves the job untouched.
        if (!await ConfirmWindow.AskAsync(this, "Delete job", $"Delete job {_job.Number} ({_job.ItemName})? Its number is not used again.", "Delete"))
        {
            return;
        }

        try
        {
            await ServiceJobsApi.DeleteServiceJobAsync(_client, _companyId, _job.Id);
            // After deleting, the card returns to a blank new job and the list is reloaded.
            ShowJob(null);
            Say("Job deleted.", false);
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            Say(ErpApi.Friendly(ex), true);
        }
    }

    /// <summary>Asks how the job ended and returns the move, or null on cancel.</summary>
    private static async Task<ChangeServiceJobStatusInput?> StatusAsync(Window owner, ServiceJobDto j, ServiceJobStatus to, ServiceBillingSetupDto? setup)
    {
        // Stays null unless Apply passes every check, so closing the dialog any other way returns
        // null.
        ChangeServiceJobStatusInput? result = null;

        var w = DialogWindows.Standard(new Window
        {
            Title = ActionLabel(to) + " - " + j.Number,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        });

        var today = DateOnly.FromDateTime(DateTime.Today);
        var date = Date();
        date.SelectedDate = DateTime.Today;
        var note = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 54 };
        var by = new ComboBox
        {
            ItemsSource = new[] { "Brand's service centre", "Supplier / distributor" },
            SelectedIndex = j.RepairBy == ServiceRepairBy.Supplier ? 1 : 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // An existing "sent to" name is kept. Otherwise it defaults to the brand's service centre
        // when a brand is known.
        var sentTo = new TextBox { Text = j.SentTo ?? (string.IsNullOrWhiteSpace(j.Brand) ? string.Empty : j.Brand + " service centre") };
        var reference = new TextBox { Text = j.ExternalReference ?? string.Empty };
        var charges = Money();
        // Charges default to the final charges if already set, else 0 for a warranty claim still
        // under warranty, else the estimate.
        var underWarranty = j.Kind == ServiceJobKind.Warranty && j.UnderWarranty == true;
        charges.Value = j.FinalCharges > 0 ? j.FinalCharges : underWarranty ? 0 : j.EstimateAmount;
        var resolution = new ComboBox
        {
            ItemsSource = new[]
            {
                ServiceResolution.Repaired, ServiceResolution.Replaced, ServiceResolution.ReturnedUnrepaired,
                ServiceResolution.Refunded, ServiceResolution.RejectedByBrand
            }.Select(ServiceJobPrint.Resolution).ToArray(),
            PlaceholderText = "choose",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var paid = Money();

        var billRef = new TextBox { Text = j.BillReference ?? string.Empty };
        var error = new TextBlock { Foreground = Danger, TextWrapping = TextWrapping.Wrap };

        // The advance already in the books - it cannot be charged again on the
        // bill or posted back again on the refund.
        var openAdvance = j.AdvanceInBooks && j.BillVoucherNumber is null && j.RefundVoucherNumber is null
            ? j.AdvanceAmount : 0;
        var unposted = j.AdvanceInBooks ? 0 : j.AdvanceAmount;
        var moneyLedgers = setup?.MoneyLedgers ?? [];

        // Checked whenever the setup loaded. It is locked while an advance sits in the books, so
        // that advance can only be settled by a bill in the books.
        var books = new CheckBox
        {
            Content = openAdvance > 0 ? "Make the bill in the books (the advance is in the books)" : "Make the bill in the books",
            IsChecked = setup is not null,
            IsEnabled = setup is not null && openAdvance == 0
        };
        // Without a setup, the only rate is 0, shown as "No GST".
        var rates = (setup?.GstRates ?? [0]).ToList();
        var gst = new ComboBox
        {
            ItemsSource = rates.Select(static r => r == 0 ? "No GST" : $"{r:0.##}%").ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Uses the setup's default rate when there are charges. If that rate is not in the list,
        // IndexOf returns -1, which Math.Max turns into the first entry.
        gst.SelectedIndex = Math.Max(0, rates.IndexOf(charges.Value > 0 ? setup?.DefaultGstPercent ?? 0 : 0));
        gst.IsEnabled = setup?.GstEnabled == true;

        // Billing in the books happens only on delivery with the box checked.
        var paysNow = () => books.IsChecked == true && to == ServiceJobStatus.Delivered;
        var taxNow = () => gst.SelectedIndex >= 0 && gst.SelectedIndex < rates.Count ? rates[gst.SelectedIndex] : 0;
        // Cash still due after the advances. For example, charges of 1500 with 500 open and 200
        // unposted give 1500 - 500 - 200 = 800. Charges of 300 against 500 open give 0.
        var cashDue = () =>
        {
            var ch = charges.Value ?? 0;
            var money = Math.Min(openAdvance, ch);
            return Math.Max(0, ch - money - Math.Min(unposted, Math.Max(0, ch - money)));
        };

        var moneyBox = new ComboBox
        {
            ItemsSource = moneyLedgers.Select(static m => m.Name).ToList(),
            SelectedIndex = moneyLedgers.Count > 0 ? 0 : -1,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Shared between RefreshPlan and the Apply handler. planProblem holds the message of a
        // plan that could not be made.
        ServiceBillPlan? plan = null;
        string? planProblem = null;
        var planText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 12 };
        var planBox = new Border
        {
            BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8), Child = planText
        };
        var moneyField = Field("Received in / refunded from", moneyBox);
        var gstField = Field("GST in the charges", gst);
        var billRefField = Field("Billed on (sales / receipt no.)", billRef);

        // Recomputes which fields show and the billing plan, with its lines aligned in a monospace
        // font. ServiceBilling.Plan signals an impossible plan with an ArgumentException, and its
        // message becomes planProblem, which blocks Apply.
        void RefreshPlan()
        {
            var showPlan = paysNow();
            gstField.IsVisible = showPlan;
            planBox.IsVisible = showPlan;
            // A typed bill reference applies only to a delivery that is not billed in the books.
            billRefField.IsVisible = to == ServiceJobStatus.Delivered && !showPlan;
            planProblem = null;
            plan = null;
            if (showPlan)
            {
                try
                {
                    plan = ServiceBilling.Plan(charges.Value ?? 0, taxNow(), openAdvance, unposted,
                        paid.Value ?? 0, j.CustomerLedgerId is not null, false);
                    var lines = new List<string>
                    {
                        $"Sales bill (Service Charges) {M(plan.Taxable),14}"
                    };
                    if (plan.Tax > 0)
                    {
                        lines.Add($"GST {taxNow():0.##}% (CGST + SGST)  {M(plan.Tax),14}");
                    }

                    // Amounts are right-aligned in a 14-character column so the monospace lines
                    // line up.
                    lines.Add($"Total                        {M(plan.Total),14}");
                    if (plan.AdvanceUsed > 0)
                    {
                        lines.Add($"Advance adjusted             {("- " + M(plan.AdvanceUsed)),14}");
                    }

                    if (plan.CashNow > 0)
                    {
                        lines.Add($"Received now                 {("- " + M(plan.CashNow)),14}");
                    }

                    if (plan.OnCredit > 0)
                    {
                        lines.Add($"On the customer's account    {M(plan.OnCredit),14}");
                    }

                    if (plan.Refund > 0)
                    {
                        lines.Add($"Advance refunded (payment)   {M(plan.Refund),14}");
                    }

                    planText.Text = string.Join("\n", lines);
                }
                catch (ArgumentException ex)
                {
                    planProblem = ex.Message;
                    planText.Text = ex.Message;
                }
            }

            // The ledger choice shows when the plan takes cash or pays a refund, or when
            // cancelling a job whose advance is in the books.
            moneyField.IsVisible = showPlan && plan is not null && (plan.CashNow > 0 || plan.Refund > 0)
                                   || to == ServiceJobStatus.Cancelled && openAdvance > 0;
        }

        // What is still owed without a bill - the charges (or the estimate)
        // less the advance and what was paid on delivery.
        var underPaid = () => Math.Max(0, (charges.Value > 0 ? charges.Value!.Value : j.EstimateAmount) - j.AdvanceAmount - j.PaidOnDelivery);

        paid.Value = paysNow() ? cashDue() : underPaid();
        // Changing the charges overwrites "paid now" with the freshly computed amount, then
        // redraws the plan.
        charges.ValueChanged += (_, _) =>
        {
            paid.Value = (paysNow() ? cashDue() : underPaid());
            RefreshPlan();
        };
        paid.ValueChanged += (_, _) => RefreshPlan();
        gst.SelectionChanged += (_, _) => RefreshPlan();
        RefreshPlan();

        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 10 };
        panel.Children.Add(Field("Date", date));

        // Only the fields needed for the target status are added to the panel, and the rest stay
        // hidden from the dialog.
        if (to == ServiceJobStatus.SentOut)
        {
            panel.Children.Add(Field("Sent to", by));
            panel.Children.Add(Field("Name *", sentTo));
            panel.Children.Add(Field("Their claim / RMA / docket no.", reference));
        }

        if (to is ServiceJobStatus.Ready or ServiceJobStatus.Delivered)
        {
            panel.Children.Add(Field(underWarranty ? "Charges ₹ (under warranty)"
                : j.EstimateAmount > 0 ? "Charges ₹ (estimate " + M(j.EstimateAmount) + ")" : "Charges ₹", charges));
        }

        if (to == ServiceJobStatus.Delivered)
        {
            panel.Children.Add(Field("How did it end? *", resolution));

            panel.Children.Add(Field(j.AdvanceAmount > 0
                ? "Paid now ₹ (advance " + M(j.AdvanceAmount) + " already paid)" : "Paid now ₹", paid));

            panel.Children.Add(books);
            panel.Children.Add(gstField);
            panel.Children.Add(moneyField);
            panel.Children.Add(planBox);
            panel.Children.Add(billRefField);

            var hint = new TextBlock { FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap };
            void RefreshHint()
            {
                hint.Text = paysNow()
                    ? "A Sales voucher is posted for the charges (Service Charges + GST, in the GST returns as SAC 9987); an unused advance is refunded with a Payment."
                    : "Charges are kept on the job card only. Bill them through a sales invoice or receipt as usual and note its number here.";
            }

            RefreshHint();
            // Toggling the books box switches how "paid now" is computed, then refreshes the hint
            // and the plan.
            books.IsCheckedChanged += (_, _) => { paid.Value = (paysNow() ? cashDue() : underPaid()); RefreshHint(); RefreshPlan(); };
            panel.Children.Add(hint);
        }
        else if (to == ServiceJobStatus.Cancelled && openAdvance > 0)
        {
            ((TextBlock)((StackPanel)moneyField).Children[0]).Text = "Refund the advance " + M(openAdvance) + " from *";
            panel.Children.Add(moneyField);
        }

        panel.Children.Add(Field(to == ServiceJobStatus.Cancelled ? "Why is it cancelled? *" : "Note (optional)", note));
        panel.Children.Add(error);

        var apply = new Button { Content = ActionLabel(to) };
        apply.Classes.Add("primary");
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => w.Close();
        apply.Click += (_, _) =>
        {
            // An empty date counts as today.
            var d = date.SelectedDate is { } v ? DateOnly.FromDateTime(v) : today;
            var problem = d > today ? "The date cannot be in the future."
                : d < j.JobDate ? "The date is before the job date."
                : null;
            if (problem is null && to == ServiceJobStatus.SentOut && string.IsNullOrWhiteSpace(sentTo.Text))
            {
                problem = "Enter where it is sent.";
            }

            if (problem is null && to == ServiceJobStatus.Delivered && resolution.SelectedIndex < 0)
            {
                problem = "Choose how the job ended.";
            }

            if (problem is null && to == ServiceJobStatus.Cancelled && string.IsNullOrWhiteSpace(note.Text))
            {
                problem = "Say why the job is cancelled.";
            }

            // The plan is recomputed so the check uses the values showing when Apply is pressed.
            RefreshPlan();
            if (problem is null && paysNow() && planProblem is not null)
            {
                problem = planProblem;
            }

            if (problem is null && moneyField.IsVisible && moneyBox.SelectedIndex < 0)
            {
                problem = "Choose the cash or bank account.";
            }

            // An advance already in the books cannot be settled by a bill outside them.
            if (problem is null && to == ServiceJobStatus.Delivered && openAdvance > 0 && !paysNow())
            {
                problem = "The advance is in the books - the bill must be made in the books.";
            }

            if (problem is not null)
            {
                error.Text = problem;
                return;
            }

            // Must list the resolutions in the same order as the resolution combo, because the
            // selected index picks from this array.
            var ends = new[]
                { ServiceResolution.Repaired, ServiceResolution.Replaced, ServiceResolution.ReturnedUnrepaired, ServiceResolution.Refunded, ServiceResolution.RejectedByBrand };

            // Each field is filled only for the target statuses it belongs to, and is null
            // otherwise. The external reference is sent for a send-out or ready move when it is
            // not blank.
            result = new ChangeServiceJobStatusInput(to, d, string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim(),
                to == ServiceJobStatus.SentOut ? (by.SelectedIndex == 1 ? ServiceRepairBy.Supplier : ServiceRepairBy.BrandServiceCentre) : null,
                to == ServiceJobStatus.SentOut ? sentTo.Text!.Trim() : null, null,
                to is ServiceJobStatus.SentOut or ServiceJobStatus.Ready && !string.IsNullOrWhiteSpace(reference.Text)
                    ? reference.Text.Trim() : null,
                to == ServiceJobStatus.Delivered ? ends[resolution.SelectedIndex] : null,
                to is ServiceJobStatus.Ready or ServiceJobStatus.Delivered ? charges.Value ?? 0 : null,
                to == ServiceJobStatus.Delivered ? paid.Value ?? 0 : null,
                to == ServiceJobStatus.Delivered && !paysNow() && !string.IsNullOrWhiteSpace(billRef.Text) ? billRef.Text.Trim() : null,
                paysNow(), moneyField.IsVisible && moneyBox.SelectedIndex >= 0 ? moneyLedgers[moneyBox.SelectedIndex].Id : null,
                paysNow() ? taxNow() : null);
            w.Close();
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(apply);
        panel.Children.Add(buttons);

        w.Content = new ScrollViewer { Content = panel };

        // Waits until the dialog closes, then returns what Apply stored, or null.
        await w.ShowDialog(owner);
        return result;
    }

    // ---------------------------------------------------------------- helpers

    private static string ActionLabel(ServiceJobStatus s) => s switch
    {
        ServiceJobStatus.InRepair => "Start repair",
        ServiceJobStatus.SentOut => "Send out",
        ServiceJobStatus.WaitingForParts => "Waiting for parts",
        ServiceJobStatus.Ready => "Mark ready",
        ServiceJobStatus.Delivered => "Deliver",
        ServiceJobStatus.Cancelled => "Cancel job",
        _ => ServiceJob.Label(s)
    };

    /// <summary>
    /// For example, 0 gives "None", 12 gives "1 year", 24 gives "2 years", 18 gives "18 months" and
    /// 3 gives "3 months". Zero is tested first because 0 % 12 is also 0.
    /// </summary>
    private static string MonthsText(int m) => m == 0 ? "None" : m % 12 == 0 ? $"{m / 12} year{(m > 12 ? "s" : string.Empty)}" : $"{m} months";

    /// <summary>
    /// Formats an amount with two decimals under en-IN, prefixed with the rupee sign.
    /// </summary>
    private static string M(decimal v) => "₹ " + v.ToString("N2", IN);

    private static CalendarDatePicker Date() => new()
    {
        SelectedDateFormat = CalendarDatePickerFormat.Custom, CustomDateFormatString = "dd-MMM-yyyy",
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
    };

    /// <summary>
    /// Money box: never negative, at most 99,999,999, steps of 50, shown with two decimals.
    /// </summary>
    private static NumericUpDown Money() => new()
    {
        Minimum = 0, Maximum = 99999999, Increment = 50, FormatString = "0.00",
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>
    /// All feedback goes to one line under the heading, red for errors and green otherwise, and
    /// each call replaces the previous message.
    /// </summary>
    private void Say(string text, bool bad)
    {
        _message.Text = text;
        _message.Foreground = bad ? Danger : Good;
    }

    private static TextBlock Section(string title) => new()
    {
        Text = title, FontSize = 11, FontWeight = FontWeight.SemiBold,
        Foreground = new SolidColorBrush(Color.Parse("#2459A8")), Margin = new Thickness(0, 6, 0, 0)
    };

    private static Control Field(string label, Control input)
    {
        var p = new StackPanel { Spacing = 3 };
        p.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap
        });

        // Field forces the input to stretch, so any alignment wanted for the whole field must be
        // set on the returned wrapper.
        input.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        p.Children.Add(input);
        return p;
    }

    /// <summary>
    /// Moves the side panel under the form (or back) when the window is too
    /// narrow for both.
    /// </summary>
    private void PlaceSidePanel(bool beside)
    {
        // SizeChanged fires often, so the panel moves only when the side actually changes.
        if (beside == _sideBeside)
        {
            return;
        }

        _sideBeside = beside;
        (_sidePanel.Parent as Panel)?.Children.Remove(_sidePanel);
        if (beside)
        {
            _sidePanel.Width = 340;
            _sidePanel.Margin = new Thickness(16, 0, 0, 0);
            DockPanel.SetDock(_sidePanel, Dock.Right);
            // Inserted at index 0 so the form's scroll viewer stays the last child and keeps
            // filling the DockPanel.
            _body.Children.Insert(0, _sidePanel);
        }
        else
        {
            // Under the form the panel sits inside the scrolling host, and a NaN width lets it
            // stretch to the form's width.
            _sidePanel.Width = double.NaN;
            _sidePanel.Margin = new Thickness(0);
            _formHost.Children.Add(_sidePanel);
        }
    }

    /// <summary>
    /// Below this width a field drops to its own line rather than being crushed -
    /// calendar pickers, money boxes and choice lists have no legible width at
    /// all, so a row of them on a small laptop is broken, not merely cramped.
    /// </summary>
    internal static double MinFieldWidth(Control input, int share) => input switch
    {
        CalendarDatePicker => 150,
        NumericUpDown => 140,
        ComboBox => 140,
        _ => share > 1 ? 200 : 130
    };

    /// <summary>
    /// Wraps each input in a labelled field and passes its share and minimum width to FieldRow.
    /// </summary>
    private static Control Row(params (string Label, Control Input, int Share)[] fields)
        => new FieldRow(fields.Select(f => (Field(f.Label, f.Input), f.Share, MinFieldWidth(f.Input, f.Share))).ToArray());

    /// <summary>
    /// One screen line, laid out only as wide as the line actually is.
    /// </summary>
    internal sealed class FieldRow : Panel
    {
        /// <summary>
        /// Horizontal space between fields on a line, and vertical space between wrapped lines.
        /// </summary>
        private const double Gap = 10;
        private const double LineGap = 8;
        private readonly int[] _shares;
        private readonly double[] _mins;

        public FieldRow(params (Control Field, int Share, double Min)[] fields)
        {
            // A share below 1 counts as 1, so every field gets some part of the line.
            _shares = fields.Select(f => Math.Max(1, f.Share)).ToArray();
            _mins = fields.Select(f => f.Min).ToArray();
            foreach (var f in fields)
            {
                Children.Add(f.Field);
            }
        }

        /// <summary>
        /// How each field gets its width - spread across the line as the line
        /// allows, and what a field will not give up when it would be squeezed
        /// (<see cref="ElraTro.Desktop.Core.Layout.FieldFlow"/>).
        /// </summary>
        private static IReadOnlyList<(int Index, double[] Widths)> Layout(double width, IReadOnlyList<int> shares, IReadOnlyList<double> mins)
        {
            // Returns one entry per screen line, holding the index of its first child and the
            // widths of the fields on that line.
            return ElraTro.Desktop.Core.Layout.FieldFlow.Layout(width, shares, mins);
        }

        /// <summary>
        /// With unbounded or undefined width, the row asks for all fields side by side at their
        /// minimum widths. For example, minimums of 200, 140 and 150 give 490 + 2 × 10 = 510.
        /// </summary>
        private double Fit(double width) => double.IsInfinity(width) || double.IsNaN(width)
            ? _mins.Sum() + Gap * (_mins.Length - 1)
            : width;

        protected override Size MeasureOverride(Size available)
        {
            var width = Fit(available.Width);
            var height = 0.0;
            var lines = Layout(width, _shares, _mins);
            for (var line = 0; line < lines.Count; line++)
            {
                var (first, widths) = lines[line];
                var lineHeight = 0.0;
                for (var i = 0; i < widths.Length; i++)
                {
                    // Each field is measured at its allotted width with unlimited height, and the
                    // tallest field sets the line height.
                    Children[first + i].Measure(new Size(widths[i], double.PositiveInfinity));
                    lineHeight = Math.Max(lineHeight, Children[first + i].DesiredSize.Height);
                }

                // LineGap is added only between lines, never above the first.
                height += lineHeight + (line > 0 ? LineGap : 0);
            }

            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var y = 0.0;
            // The layout is recomputed for the final width, which can differ from the measured
            // one, while the line heights reuse the sizes from measuring.
            var lines = Layout(finalSize.Width, _shares, _mins);
            for (var line = 0; line < lines.Count; line++)
            {
                var (first, widths) = lines[line];
                var lineHeight = 0.0;
                for (var i = 0; i < widths.Length; i++)
                {
                    lineHeight = Math.Max(lineHeight, Children[first + i].DesiredSize.Height);
                }

                var x = 0.0;
                for (var i = 0; i < widths.Length; i++)
                {
                    // Every field on a line gets the full line height, so labels and inputs line
                    // up across the row.
                    Children[first + i].Arrange(new Rect(x, y, widths[i], lineHeight));
                    x += widths[i] + Gap;
                }

                y += lineHeight + LineGap;
            }

            return finalSize;
        }
    }
}
