/*
 * Builds a two-pane editor for supplier purchase schemes: saved tie-ups are listed on the left,
 * and a form on the right holds the period, basis, optional item group, validity dates and reward
 * slabs. ShowAsync opens the window and calls LoadAsync. LoadAsync fetches ledgers and item groups
 * once, then the schemes, and passes the chosen scheme to Show to fill the form. Read turns the
 * form back into a save input, and SaveAsync sends it and reloads with the saved id so that scheme
 * stays selected. DeleteAsync asks ConfirmAsync before removing the current scheme. _schemes and
 * the list's rows share one index, and _current decides whether a save creates or updates.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.SupplierSchemes;
using BranoRel.Domain.Entities.Inventory;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Supplier tie-ups: name + supplier + brand, the period (monthly…whole period), the basis
/// (value | quantity) and the slabs (target → discount %, credit note ₹, tour, gift …) that turn
/// the purchases into a benefit. Reports › "Supplier Tie-up Progress" sums each one's registers
/// and says where it stands.
/// </summary>
public sealed class SupplierTieUpsWindow : Window
{
    private readonly IElraTroClient _client;
    private readonly Guid _companyId;
    private readonly bool _canManage;
    /// <summary>
    /// Kept in the same order as the list's rows, so a list index picks the matching scheme.
    /// </summary>
    private List<SupplierSchemeDto> _schemes = [];
    /// <summary>
    /// Ledgers offered in the supplier picker; Read matches the typed name back to one of these to
    /// get its id.
    /// </summary>
    private List<LedgerDto> _suppliers = [];
    /// <summary>
    /// Item groups in name order; the group combo shows these after one leading "all items" entry,
    /// so the combo index is the group's index plus one.
    /// </summary>
    private List<StockItemGroupDto> _groups = [];
    /// <summary>
    /// The scheme shown in the form, or null while a new one is being entered; SaveAsync sends its
    /// id, so a non-null value updates and null creates.
    /// </summary>
    private SupplierSchemeDto? _current;

    private readonly ListBox _list = new();
    private readonly TextBox _name = new() { Watermark = "Prestige cookers - monthly target" };
    private readonly TextBox _brand = new() { Watermark = "optional" };
    private readonly AutoCompleteBox _supplier = new()
    {
        FilterMode = AutoCompleteFilterMode.Contains,
        Watermark = "type to search the supplier",
        MinimumPrefixLength = 0
    };
    /// <summary>
    /// Position matters: combo index i stands for SchemePeriod value i + 1 in both Show and Read,
    /// so this order must follow the enum's.
    /// </summary>
    private static readonly string[] Periods =
        ["Monthly", "Quarterly (FY quarters)", "Half-yearly", "Yearly (financial year)", "Whole scheme period"];
    private readonly ComboBox _period = new()
    { ItemsSource = Periods, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Index 1 is read as quantity, and any other index is read as value.
    /// </summary>
    private static readonly string[] Bases = ["Purchase value (₹, before tax)", "Quantity"];
    private readonly ComboBox _basis = new()
    { ItemsSource = Bases, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _group = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CalendarDatePicker _from = new()
    { SelectedDateFormat = CalendarDatePickerFormat.Custom, CustomDateFormatString = "dd-MMM-yyyy" };
    private readonly CalendarDatePicker _to = new()
    { SelectedDateFormat = CalendarDatePickerFormat.Custom, CustomDateFormatString = "dd-MMM-yyyy" };
    private readonly CheckBox _active = new() { Content = "Active", IsChecked = true };
    private readonly StackPanel _slabs = new() { Spacing = 6 };
    private readonly TextBox _notes = new() { AcceptsReturn = true, Height = 60, TextWrapping = TextWrapping.Wrap, Watermark = "terms, how to claim" };
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.Parse("#46566E"))
    };
    private readonly Button _save = new() { Content = "Save  Ctrl+S" };
    private readonly Button _delete = new() { Content = "Delete" };

    /// <summary>
    /// A slab whose stored kind is not one of these shows as Other, and Read then saves it as
    /// Other.
    /// </summary>
    private static readonly string[] Rewards =
        ["Discount %", "Credit note ₹", "Tour", "Gift", "Other"];

    private SupplierTieUpsWindow(IElraTroClient client, Guid companyId, bool canManage)
    {
        _client = client;
        _companyId = companyId;
        _canManage = canManage;
        Title = "Supplier Tie-ups";
        Width = 1120;
        Height = 760;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _save.Classes.Add("primary");
        _save.Click += async (_, _) => await SaveAsync();
        _delete.Click += async (_, _) => await DeleteAsync();
        var news = new Button { Content = "+ New tie-up" };
        news.Click += (_, _) => Show(null);
        var close = new Button { Content = "Close  Esc" };
        close.Click += (_, _) => Close();

        // The bounds check skips the index -1 that appears when the list is cleared or its items
        // are replaced.
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedIndex >= 0 && _list.SelectedIndex < _schemes.Count)
                Show(_schemes[_list.SelectedIndex]);
        };

        var left = new DockPanel { Width = 320 };
        var head = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(new TextBlock { Text = "Tie-ups", FontSize = 16, FontWeight = FontWeight.SemiBold });
        // Users without the manage right get no way to start a new tie-up.
        if (_canManage) head.Children.Add(news);
        DockPanel.SetDock(head, Dock.Top);
        left.Children.Add(head);
        left.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#D8DEE8")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = _list
        });

        var form = new StackPanel { Spacing = 8 };
        form.Children.Add(Field("Name", _name));
        form.Children.Add(Field("Supplier", _supplier));
        form.Children.Add(Field("Brand", _brand));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        grid.Children.Add(Field("Target every", _period));
        var basisField = Field("Counted in", _basis);
        Grid.SetColumn(basisField, 2);
        grid.Children.Add(basisField);
        form.Children.Add(grid);
        form.Children.Add(Field("Only items of group (optional)", _group));

        var periodRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        periodRow.Children.Add(Field("From", _from));
        periodRow.Children.Add(Field("To", _to));
        _active.VerticalAlignment = VerticalAlignment.Bottom;
        periodRow.Children.Add(_active);
        form.Children.Add(periodRow);

        form.Children.Add(new TextBlock
        {
            Text = "Slabs - reach the target in a period to earn the reward",
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 6, 0, 0)
        });
        form.Children.Add(_slabs);
        var addSlab = new Button { Content = "+ Add slab", HorizontalAlignment = HorizontalAlignment.Left };
        // A fresh slab starts at target 0, which Read discards unless the user raises it.
        addSlab.Click += (_, _) => AddSlab(new SchemeSlab(0, "Discount %", 0, null));
        form.Children.Add(addSlab);
        form.Children.Add(Field("Notes", _notes));
        form.Children.Add(_status);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        if (_canManage)
        {
            buttons.Children.Add(_delete);
            buttons.Children.Add(_save);
        }
        buttons.Children.Add(close);

        var right = new DockPanel { Margin = new Thickness(16, 0, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        right.Children.Add(buttons);
        right.Children.Add(new ScrollViewer { Content = form });

        var root = new DockPanel { Margin = new Thickness(18) };
        var help = new TextBlock
        {
            Text = "Purchase targets agreed with suppliers (TTK Prestige, Hawkins …): slabs that " +
                   "earn extra discount, a credit note, a tour or a gift. Reports › Supplier Tie-up " +
                   "Progress shows where each one stands.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = new SolidColorBrush(Color.Parse("#46566E"))
        };
        DockPanel.SetDock(help, Dock.Top);
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(help);
        root.Children.Add(left);
        root.Children.Add(right);
        Content = root;

        // Ctrl+S saves only with the manage right; SaveAsync checks that again, along with the
        // save button's state.
        KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control) && _canManage)
            { e.Handled = true; await SaveAsync(); }
        };
        // Slab rows are not covered here; AddSlab sets each row's controls on its own.
        SetEditable(_canManage);
    }

    /// <summary>
    /// Stacks a small grey caption above an input; every labelled form field is built this way.
    /// </summary>
    private static Control Field(string label, Control input)
    {
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#6B7A90"))
        });
        stack.Children.Add(input);
        return stack;
    }

    private void SetEditable(bool on)
    {
        foreach (var control in new Control[] { _name, _brand, _supplier, _period, _basis, _group, _from, _to, _active, _notes })
            control.IsEnabled = on;
    }

    // ---- loading ------------------------------------------------------------

    public static async Task ShowAsync(IElraTroClient client, Guid companyId, bool canManage)
    {
        // The main window, when there is one, becomes the owner so the editor opens modal over it.
        var owner = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var window = new SupplierTieUpsWindow(client, companyId, canManage);
        // The dialog task starts before loading, so the window is on screen showing "Loading…"
        // while data arrives; awaiting it afterwards keeps ShowAsync pending until the user closes
        // the modal window. Without an owner, the window opens non-modal and ShowAsync returns
        // once loading ends.
        var shown = owner is null ? Task.CompletedTask : window.ShowDialog(owner);
        if (owner is null) window.Show();
        await window.LoadAsync(null);
        await shown;
    }

    private async Task LoadAsync(Guid? select)
    {
        try
        {
            _status.Text = "Loading…";
            // Ledgers and groups are fetched only while the supplier list is empty, so reloads
            // after a save or delete fetch just the schemes; if no ledger passes the group filter,
            // the fetch repeats on every load.
            if (_suppliers.Count == 0)
            {
                // Page until a short page so no supplier hides from the picker.
                var all = new List<LedgerDto>();
                // At most 50 pages of 200 are read, so up to 10,000 ledgers reach the picker; a
                // full page at page 50 also ends the loop.
                for (var page = 1; page <= 50; page++)
                {
                    var got = await _client.Ledgers.GetAllAsync(_companyId, page, 200, ct: CancellationToken.None);
                    all.AddRange(got.Items);
                    if (got.Items.Count < 200) break;
                }
                // A ledger counts as a supplier when its account group name contains any of the
                // four words, ignoring case; ledgers with no group name are left out.
                _suppliers = all
                    .Where(l => l.AccountGroupName is not null && (
                        l.AccountGroupName.Contains("Creditor", StringComparison.OrdinalIgnoreCase) ||
                        l.AccountGroupName.Contains("Supplier", StringComparison.OrdinalIgnoreCase) ||
                        l.AccountGroupName.Contains("Debtor", StringComparison.OrdinalIgnoreCase) ||
                        l.AccountGroupName.Contains("Vendor", StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
                _supplier.ItemsSource = _suppliers.Select(s => s.Name).ToList();
                var groups = await _client.Inventory.GetItemGroupsAsync(_companyId, CancellationToken.None);
                _groups = groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
                _group.ItemsSource = new[] { "(all items from the supplier)" }
                    .Concat(_groups.Select(g => g.Name)).ToList();
            }
            var schemes = await SupplierSchemesApi.GetSupplierSchemesAsync(_client, _companyId);
            _schemes = schemes.ToList();
            // Each row shows the name, then the supplier and period on a second line, with " ·
            // off" added for inactive schemes.
            _list.ItemsSource = _schemes.Select(s => $"{s.Name}\n{s.SupplierName} · {s.Period}{(s.IsActive ? "" : " · off")}").ToList();

            // With an id, the list selects that scheme, or nothing if it is gone; without one, the
            // first scheme is chosen, or none for an empty list. Example: after a save, the saved
            // id is found at index 3, so row 3 is selected and shown.
            var index = select is { } id ? _schemes.FindIndex(s => s.Id == id) : (_schemes.Count > 0 ? 0 : -1);
            if (index >= 0)
            {
                // Setting the index raises SelectionChanged, which also calls Show, so the form
                // may be filled twice from the same scheme with the same result.
                _list.SelectedIndex = index;
                Show(_schemes[index]);
            }
            else Show(null);
            // This clears "Loading…"; callers that want their own message set it after LoadAsync
            // returns.
            _status.Text = _schemes.Count == 0 ? "No tie-up yet - fill the form and Save." : string.Empty;
        }
        catch (Exception ex) { _status.Text = "Could not load: " + ErpApi.Friendly(ex); }
    }

    /// <summary>
    /// Fills every input from a scheme, or resets them all to defaults for a new one when s is
    /// null.
    /// </summary>
    private void Show(SupplierSchemeDto? s)
    {
        _current = s;
        // Selection is cleared for a new entry so the list no longer highlights the previous
        // scheme.
        if (s is null) _list.SelectedIndex = -1;
        _name.Text = s?.Name ?? string.Empty;
        _brand.Text = s?.Brand ?? string.Empty;
        _supplier.Text = s?.SupplierName ?? string.Empty;
        // Enum value 1 maps to combo index 0; Read adds the one back.
        _period.SelectedIndex = s is null ? 0 : (int)s.Period - 1;
        _basis.SelectedIndex = s is { Basis: SchemeBasis.PurchaseQuantity } ? 1 : 0;
        // FindIndex gives -1 when the group is missing from _groups, and adding one turns that
        // into 0, the "all items" entry. Example: the group at _groups[2] gives combo index 3.
        _group.SelectedIndex = s?.ItemGroupId is { } g ? Math.Max(0, _groups.FindIndex(x => x.Id == g) + 1) : 0;
        // A new tie-up runs from today to the end of the current FY (Mar 31).
        var today = DateTime.Today;
        // A month of April or later counts toward the next year. So a day in June ends at the end
        // of March of the following year, while a day in February ends at the end of March of the
        // same year.
        var fyEnd = new DateTime(today.Month >= 4 ? today.Year + 1 : today.Year, 3, 31);
        _from.SelectedDate = s?.ValidFrom.ToDateTime(TimeOnly.MinValue) ?? today;
        _to.SelectedDate = s?.ValidTo.ToDateTime(TimeOnly.MinValue) ?? fyEnd;
        _active.IsChecked = s?.IsActive ?? true;
        _notes.Text = s?.Notes ?? string.Empty;
        _slabs.Children.Clear();
        // A new scheme starts with a single empty "Discount %" slab so the form shows at least one
        // row.
        foreach (var slab in s?.Slabs ?? [new SchemeSlab(0, "Discount %", 0, null)])
            AddSlab(slab);
        // Only a scheme already shown from the list can be deleted.
        _delete.IsEnabled = s is not null;
    }

    private void AddSlab(SchemeSlab slab)
    {
        // The target keeps up to three decimals because, depending on the basis, it holds either a
        // rupee value or a quantity.
        var target = new NumericUpDown
        {
            Minimum = 0, Maximum = 1_000_000_000, Increment = 1000, FormatString = "0.###",
            Value = slab.Target, Width = 160
        };
        var reward = new ComboBox
        {
            ItemsSource = Rewards,
            SelectedItem = Rewards.Contains(slab.RewardKind) ? slab.RewardKind : "Other",
            Width = 140
        };
        var value = new NumericUpDown
        {
            Minimum = 0, Maximum = 100_000_000, Increment = 0.5m, FormatString = "0.##",
            Value = slab.RewardValue, Width = 120
        };
        var note = new TextBox { Text = slab.RewardNote ?? string.Empty, Watermark = "details (e.g. Goa trip for 2)", MinWidth = 220 };
        var remove = new Button { Content = "✕" };
        ToolTip.SetTip(remove, "Remove this slab");
        // Children go in a fixed order that Read relies on: target, reward kind, value, note, then
        // the remove button.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Tag = "slab" };
        row.Children.Add(target);
        row.Children.Add(reward);
        row.Children.Add(value);
        row.Children.Add(note);
        row.Children.Add(remove);
        // Removing is refused while this is the last row, so at least one slab row stays in the
        // form.
        remove.Click += (_, _) => { if (_slabs.Children.Count > 1) _slabs.Children.Remove(row); };
        // Without the manage right the row is read-only, including its remove button.
        foreach (var control in new Control[] { target, reward, value, note, remove })
            control.IsEnabled = _canManage;
        _slabs.Children.Add(row);
    }

    /// <summary>
    /// Returns null and writes the reason into the status line when the supplier or either date is
    /// missing, so SaveAsync stops without calling the server.
    /// </summary>
    private SaveSupplierSchemeInput? Read()
    {
        // The supplier must match a listed ledger name exactly, apart from case and surrounding
        // spaces; free text that matches no ledger is rejected.
        var supplier = _suppliers.FirstOrDefault(l =>
            string.Equals(l.Name, _supplier.Text?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (supplier is null) { _status.Text = "Choose the supplier from the list."; return null; }
        if (_from.SelectedDate is not { } from || _to.SelectedDate is not { } to)
        { _status.Text = "Give the scheme's dates."; return null; }

        // Each row's controls are read by position, so the casts depend on AddSlab's child order.
        // Rows whose target is 0 or empty are dropped, so the default blank slab is never saved
        // and a scheme can be saved with no slabs.
        var slabs = _slabs.Children.OfType<StackPanel>().Select(r =>
        {
            var children = r.Children;
            return new SchemeSlab(
                ((NumericUpDown)children[0]).Value ?? 0,
                ((ComboBox)children[1]).SelectedItem as string ?? "Other",
                ((NumericUpDown)children[2]).Value ?? 0,
                ((TextBox)children[3]).Text);
        })
        .Where(s => s.Target > 0)
        .ToList();

        // Index 0 is the "all items" entry and -1 means nothing was picked; both give no group.
        // Example: index 3 gives _groups[2].
        var groupId = _group.SelectedIndex <= 0 || _group.SelectedIndex > _groups.Count
            ? (Guid?)null
            : _groups[_group.SelectedIndex - 1].Id;
        // A period index of -1 is clamped to 0 before adding one, so it saves as the first period;
        // only a checked Active box counts as active, and an unset box counts as inactive.
        return new SaveSupplierSchemeInput(
            _name.Text?.Trim() ?? string.Empty,
            supplier.Id,
            _brand.Text,
            (SchemePeriod)(Math.Max(0, _period.SelectedIndex) + 1),
            _basis.SelectedIndex == 1 ? SchemeBasis.PurchaseQuantity : SchemeBasis.PurchaseValue,
            groupId,
            DateOnly.FromDateTime(from),
            DateOnly.FromDateTime(to),
            slabs,
            _notes.Text,
            _active.IsChecked == true);
    }

    private async Task SaveAsync()
    {
        // The disabled save button also marks a save in progress, so a Ctrl+S pressed during a
        // save is ignored.
        if (!_canManage || !_save.IsEnabled) return;
        var input = Read();
        if (input is null) return;
        try
        {
            _save.IsEnabled = false;
            // A null id from _current makes this a new scheme; otherwise the shown scheme is
            // replaced.
            var saved = await SupplierSchemesApi.SaveSupplierSchemeAsync(_client, _companyId, _current?.Id, input);
            // Reloading by the returned id keeps the saved scheme selected; the status is set
            // afterwards because LoadAsync overwrites the status line.
            await LoadAsync(saved.Id);
            _status.Text = "Saved \"" + saved.Name + "\".";
        }
        catch (Exception ex) { _status.Text = "Not saved: " + ErpApi.Friendly(ex); }
        finally { _save.IsEnabled = true; }
    }

    private async Task DeleteAsync()
    {
        // The scheme is captured here because LoadAsync later resets _current, and the status
        // message still needs its name.
        if (!_canManage || _current is not { } s) return;
        if (!await ConfirmAsync("Delete the tie-up \"" + s.Name + "\"?")) return;
        try
        {
            await SupplierSchemesApi.DeleteSupplierSchemeAsync(_client, _companyId, s.Id);
            // Reloading without an id selects the first remaining scheme, or shows an empty form
            // if none is left.
            await LoadAsync(null);
            _status.Text = "Deleted \"" + s.Name + "\".";
        }
        catch (Exception ex) { _status.Text = "Not deleted: " + ErpApi.Friendly(ex); }
    }

    /// <summary>
    /// Shows a modal Delete/Keep question over this window and returns true only when Delete was
    /// clicked; closing the dialog any other way keeps the scheme.
    /// </summary>
    private async Task<bool> ConfirmAsync(string question)
    {
        var ok = false;
        var dialog = new Window { Title = "Delete", Width = 420, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var keep = new Button { Content = "Keep" };
        keep.Classes.Add("primary");
        keep.Click += (_, _) => dialog.Close();
        var del = new Button { Content = "Delete" };
        del.Classes.Add("danger");
        del.Click += (_, _) => { ok = true; dialog.Close(); };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        row.Children.Add(del); row.Children.Add(keep);
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = question, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(row);
        dialog.Content = panel;
        // Focus starts on Keep, so keyboard activation lands on keeping rather than deleting.
        dialog.Opened += (_, _) => keep.Focus();
        await dialog.ShowDialog(this);
        return ok;
    }
}
