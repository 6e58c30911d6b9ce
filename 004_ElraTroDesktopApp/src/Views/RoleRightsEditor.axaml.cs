/*
 * Shows one role's rights as a grid of checkboxes, lets an administrator edit them, and saves them
 * back through the client. OpenAsync or NewAsync fetches a RoleRightsDto. Show then copies its
 * ticks and locked columns into dictionaries and fills the fixed inputs. Render rebuilds the tab
 * buttons, header and rows from those dictionaries on every change. Each checkbox handler calls
 * Set and then Render, and SaveAsync sends the ticks and fields to the server and calls Show on
 * the answer. Three pieces of state hold this together: _syncing mutes control events while code
 * refills them, _dirty records unsaved work, and the _load counter drops answers from loads that a
 * later load has overtaken.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Roles.Rights;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Roles → edit → Rights: one role, every screen and report, every right, as a grid of ticks.
/// Columns that cannot be given to the role are greyed out; Owner and Administrator always have every right.
/// </summary>
public sealed class RoleRightsEditor : UserControl
{
    /// <summary>
    /// Kept as a function and called every time it is needed (Show, Render, SaveAsync, HasChanges),
    /// so a change in the answer takes effect at the next call rather than being fixed at
    /// construction.
    /// </summary>
    private readonly IElraTroClient _client;
    private readonly Func<bool> _canManage;     // am I an administrator? A reader sees the grid but cannot change or save it.

    /// <summary>
    /// Render and SaveAsync do nothing while this is null, that is, before the first successful
    /// load.
    /// </summary>
    private RoleRightsDto? _rights;                                   // GET answer — everything that is NOT a tick
    /// <summary>
    /// A row missing from the dictionary means nothing is ticked on that row; SaveAsync also drops
    /// rows whose set is empty.
    /// </summary>
    private Dictionary<string, HashSet<string>> _ticks  = new(StringComparer.Ordinal); // row → columns the role HAS
    private Dictionary<string, HashSet<string>> _locked = new(StringComparer.Ordinal); // row → columns that cannot be changed here
    /// <summary>
    /// Key of the tab on show; Show moves it to the first tab when the loaded role has no tab with
    /// this key.
    /// </summary>
    private string _tab = "transactions";

    /// <summary>
    /// Checkbox, text and date handlers all return early, or skip marking the grid changed, while
    /// this is true.
    /// </summary>
    private bool _syncing;                                                // Render() refills checkboxes — block their change events
    private bool _dirty;                                                  // a tick changed, a name typed; not saved yet
    /// <summary>
    /// Render clears and refills these three maps on every pass, keyed by row and column key.
    /// </summary>
    private readonly Dictionary<(string Row, string Col), CheckBox> _cells = new();
    private readonly Dictionary<string, CheckBox> _rowAll = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CheckBox> _columnAll = new(StringComparer.Ordinal);

    // Fixed controls, built once.
    private readonly TextBlock _title, _subtitle, _message;
    private readonly Button    _save, _cancel, _delete;
    private readonly ComboBox  _startFrom;
    private readonly Control   _startRow;
    private readonly TextBox   _name, _description, _days;
    private readonly CalendarDatePicker _cutoff;
    private readonly Border    _fullAccess;
    private readonly StackPanel _tabs;
    private readonly TextBox   _search;
    private readonly ComboBox  _copyFrom;
    private readonly TextBlock _tabNote;
    private readonly Grid      _header;
    private readonly StackPanel _rows;
    /// <summary>
    /// Indexes into this list are taken straight from the combo boxes' SelectedIndex, so both boxes
    /// must be filled from it in the same order.
    /// </summary>
    private List<RightsStartDto> _starts = new();       // same order as the two combo boxes' lists
    /// <summary>
    /// Set while code itself changes a combo box selection, so the SelectionChanged handlers do not
    /// treat it as a user choice and fetch a template.
    /// </summary>
    private bool _loadingStarts;
    /// <summary>
    /// Each OpenAsync or NewAsync takes the next value as its ticket; an answer is shown only if
    /// its ticket still equals this field.
    /// </summary>
    private int _load;

    /// <summary>
    /// Each read builds a new brush from the hex string rather than sharing one instance.
    /// </summary>
    private static IBrush Muted  => new SolidColorBrush(Color.Parse("#6B7A90"));
    private static IBrush Danger => new SolidColorBrush(Color.Parse("#B42318"));
    private static IBrush Good   => new SolidColorBrush(Color.Parse("#067647"));
    private static IBrush Line   => new SolidColorBrush(Color.Parse("#D8DEE8"));
    private static IBrush Head   => new SolidColorBrush(Color.Parse("#EEF2F8"));
    private static IBrush Accent => new SolidColorBrush(Color.Parse("#2459A8"));

    /// <summary>Fires with the role id and name after a save, while the grid is still open. The caller decides
    /// what happens to the section that opened the grid — this editor never closes itself.</summary>
    public event Action<Guid, string>? Saved;

    /// <summary>Asks the caller to delete this role. The caller confirms, deletes and goes back to the list.</summary>
    public event Action? DeleteRequested;

    /// <summary>Close this grid without a role id of its own: cancelling a yet-unnamed new role
    /// goes back to the list, which has nothing to go back to by itself.</summary>
    public event Action? Cancelled;

    /// <summary>
    /// Builds every fixed control once and lays out the page; the grid's tabs, header and rows stay
    /// empty until Show calls Render.
    /// </summary>
    public RoleRightsEditor(IElraTroClient client, Func<bool> canManage)
    {
        _client = client;
        _canManage = canManage;

        _title    = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
        _subtitle = new TextBlock { FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        _message  = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };

        _save   = new Button { Content = "Save role  Ctrl+S" }; _save.Classes.Add("primary");
        _cancel = new Button { Content = "Cancel" };            _cancel.Classes.Add("secondary");
        _delete = new Button { Content = "Delete role" };       _delete.Classes.Add("danger");
        // The save and cancel handlers are async void lambdas, so their exceptions are caught
        // inside SaveAsync, CancelAsync and the methods they call.
        _save.Click   += async (_, _) => await SaveAsync();
        _cancel.Click += async (_, _) => await CancelAsync();
        _delete.Click += (_, _) => DeleteRequested?.Invoke();

        _startFrom = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "Blank / ready-made / copy of a role" };
        _startRow = Row(
            ("Start from", _startFrom, 2),
            ("", new TextBlock { Text = "Its ticks are filled in - change only what this role should do differently.", FontSize = 11.5, Foreground = Muted, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }, 3));
        _startFrom.SelectionChanged += async (_, _) =>
        {
            if (_loadingStarts) return;
            // SelectedIndex is -1 while the placeholder shows, and it can be out of range if the
            // item list failed to load, so both ends are checked before indexing _starts.
            if (_startFrom.SelectedIndex < 0 || _startFrom.SelectedIndex >= _starts.Count) return;
            await StartFromAsync(_starts[_startFrom.SelectedIndex].Key);
        };

        _name         = new TextBox { Watermark = "e.g. Cashier, Store Manager" };
        _description  = new TextBox { Watermark = "What this role is for (optional)" };
        _days         = new TextBox { Watermark = "no limit" };
        _cutoff       = new CalendarDatePicker { SelectedDateFormat = CalendarDatePickerFormat.Custom,
                                                 CustomDateFormatString = "dd-MMM-yyyy",
                                                 HorizontalAlignment = HorizontalAlignment.Stretch,
                                                 Watermark = "none" };
        // TextChanging comes while the text is set; TextChanged is posted and would arrive after Show
        // has cleared _syncing, marking every role just opened as changed.
        foreach (Control input in new Control[] { _name, _description, _days })
            ((TextBox)input).TextChanging += (_, _) => { if (!_syncing) _dirty = true; };
        // The date picker follows the same rule as the text boxes: a date set by Show while
        // _syncing is true does not count as a change.
        _cutoff.SelectedDateChanged += (_, _) => { if (!_syncing) _dirty = true; };

        _fullAccess = new Border { Padding = new Thickness(10, 8),
                                   CornerRadius = new CornerRadius(6),
                                   Background = new SolidColorBrush(Color.Parse("#E7F5EC")),
                                   IsVisible = false,
                                   Child = new TextBlock { Text = "Owner and Administrator always have every right - nothing here can limit them. "
                                                                  + "Make a new role (or copy one) for limited users.",
                                                           TextWrapping = TextWrapping.Wrap, Foreground = Good, FontWeight = FontWeight.SemiBold } };

        _tabs = new StackPanel { Spacing = 4 };
        // The tab buttons sit in a fixed 190 px column to the left of the grid.
        Border groups = new() { Width = 190, Padding = new Thickness(0, 0, 12, 0), Child = _tabs };

        _search = new TextBox { Watermark = "Search a screen or report …" };
        // Only re-filters the rows; the ticks themselves do not change, so _dirty stays as it is.
        _search.TextChanged += (_, _) => Render();
        _copyFrom = new ComboBox { Width = 230, PlaceholderText = "Copy rights from …" };
        _copyFrom.SelectionChanged += async (_, _) =>
        {
            if (_loadingStarts) return;
            if (_copyFrom.SelectedIndex < 0 || _copyFrom.SelectedIndex >= _starts.Count) return;
            string from = _starts[_copyFrom.SelectedIndex].Key;
            await CopyRightsAsync(from);

            // A copy is an action, not a choice: leave the box on its placeholder so copying the same
            // source a second time still raises SelectionChanged. Otherwise Avalonia fires nothing for
            // an item that is already selected, and a second copy silently does nothing at all.
            _loadingStarts = true;
            _copyFrom.SelectedIndex = -1;
            _loadingStarts = false;
        };
        DockPanel searchBar = new() { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(_copyFrom, Dock.Right);
        _copyFrom.Margin = new Thickness(8, 0, 0, 0);
        // _copyFrom is docked right and added first, so _search, as the last child, fills the
        // width that is left.
        searchBar.Children.Add(_copyFrom);
        searchBar.Children.Add(_search);

        _tabNote = new TextBlock { FontSize = 11.5, Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        _header  = new Grid();
        _rows    = new StackPanel();
        Border gridHead = new() { Background = Head, BorderBrush = Line, BorderThickness = new Thickness(1),
                                  Child = _header, Padding = new Thickness(0, 4) };

        DockPanel body = new() { Margin = new Thickness(0, 10, 0, 0) };
        // The tab column is docked left and mainArea, added last, takes the remaining width.
        DockPanel.SetDock(groups, Dock.Left);
        body.Children.Add(groups);
        DockPanel mainArea = new();
        DockPanel.SetDock(searchBar, Dock.Top);
        DockPanel.SetDock(_tabNote, Dock.Top);
        DockPanel.SetDock(gridHead, Dock.Top);
        // The search bar, tab note and header are docked to the top; the scroll viewer holding the
        // rows is the last child and fills the height below them.
        mainArea.Children.Add(searchBar);
        mainArea.Children.Add(_tabNote);
        mainArea.Children.Add(gridHead);
        mainArea.Children.Add(new Border
        {
            BorderBrush = Line, BorderThickness = new Thickness(1, 0, 1, 1),
            Child = new ScrollViewer { Content = _rows, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
        });
        body.Children.Add(mainArea);

        DockPanel top = new();
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top };
        actions.Children.Add(_delete);
        actions.Children.Add(_cancel);
        actions.Children.Add(_save);
        StackPanel titles = new() { Spacing = 2 };
        titles.Children.Add(_title);
        titles.Children.Add(_subtitle);
        // The buttons are docked right and the title block fills what is left.
        DockPanel.SetDock(actions, Dock.Right);
        top.Children.Add(actions);
        top.Children.Add(titles);

        DockPanel page = new();
        // Each part is docked to the top in this order with an 8 px gap below it; the body is
        // added after the loop so it fills the remaining height.
        foreach (Control part in new Control[] { top, _message, _startRow, Row(
                    ("Role name *", _name, 3), ("Description", _description, 4),
                    ("Days allowed back-dated", _days, 2), ("Back dates not before", _cutoff, 2)),
                _fullAccess })
        {
            DockPanel.SetDock(part, Dock.Top);
            part.Margin = new Thickness(0, 0, 0, 8);
            page.Children.Add(part);
        }
        page.Children.Add(body);
        Content = page;

        // Ctrl+S saves from anywhere in the editor.
        KeyDown += async (_, e) =>
        {
            // HasFlag only tests the Control bit, so Ctrl+Shift+S also saves.
            if (e.Key == Key.S && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Marked handled so the key press goes no further once this editor has acted on
                // it.
                e.Handled = true;
                await SaveAsync();
            }
        };
    }

    // ---------------------------------------------------------------------
    // Leaving
    // ---------------------------------------------------------------------

    /// <summary>True when this grid holds ticks or a name that a save has not stored yet.</summary>
    public bool HasChanges => _dirty && _rights is not null && !_rights.FullAccess && _canManage();

    /// <summary>Asks before leaving work that a save would have kept. True once it is safe to continue —
    /// either nothing was changed, or the user said to leave without saving.</summary>
    public async System.Threading.Tasks.Task<bool> ConfirmDiscardAsync()
    {
        // HasChanges is false for a reader or a full-access role even when _dirty is set, so those
        // cases never ask.
        if (!HasChanges) return true;

        // The prompt uses "the new role" in place of a blank or whitespace name.
        bool left = await ConfirmWindow.AskAsync(this, "Unsaved changes",
            "The changes to \"" + (string.IsNullOrWhiteSpace(_name.Text) ? "the new role" : _name.Text)
            + "\" are not saved. Leave them?",
            "Leave without saving");
        // Clearing the flag means a second call right after, for example from another way of
        // leaving, does not ask again.
        if (left) _dirty = false;
        return left;
    }

    // ---------------------------------------------------------------------
    // Loading
    // ---------------------------------------------------------------------

    public async System.Threading.Tasks.Task OpenAsync(Guid roleId)
    {
        // Example: opening role A takes ticket 1, then opening role B takes ticket 2; if A's
        // answer arrives after that, 1 differs from 2 and it is dropped, so B's grid is never
        // overwritten by A.
        int mine = ++_load;
        try
        {
            RoleRightsDto r = await RoleRightsApi.GetRoleRightsAsync(_client, roleId);
            if (mine == _load) Show(r);
        }
        catch (Exception ex)
        {
            if (mine == _load) Say("Could not load the role: " + ErpApi.Friendly(ex), bad: true);
        }
        // The start list is reloaded after the role whether the load failed or was overtaken.
        await LoadStartsAsync();
    }

    /// <param name="from"><c>blank</c>, a ready-made scenario key, or <c>copy:&lt;role id&gt;</c>.</param>
    public async System.Threading.Tasks.Task NewAsync(string from = "blank", string? name = null)
    {
        int mine = ++_load;
        // The start list comes first so that _starts holds the key FindIndex looks for below.
        await LoadStartsAsync();
        try
        {
            RoleRightsDto fresh = await RoleRightsApi.GetRoleRightsTemplateAsync(_client, from);
            if (mine != _load) return;
            // The template's name is replaced by the caller's name, or by an empty one, so a new
            // role does not take the template's name.
            Show(fresh with { Name = name ?? string.Empty });

            _loadingStarts = true;
            // FindIndex gives -1 when the key is not in the list, which leaves the box on its
            // placeholder; _loadingStarts stops this selection from fetching the same template
            // again.
            _startFrom.SelectedIndex = _starts.FindIndex(s => s.Key == from);
            _loadingStarts = false;
        }
        catch (Exception ex)
        {
            if (mine == _load) Say("Could not start the role: " + ErpApi.Friendly(ex), bad: true);
        }
    }

    private async System.Threading.Tasks.Task LoadStartsAsync()
    {
        try
        {
            // Both combo boxes get the same list of names, so an index means the same start in
            // either box.
            List<RightsStartDto> starts = await RoleRightsApi.GetRightsStartsAsync(_client);
            _starts = starts;
            _loadingStarts = true;
            List<string> labels = starts.Select(s => s.Name).ToList();
            _startFrom.ItemsSource = labels;
            _copyFrom.ItemsSource = labels;
            // Replacing ItemsSource could leave an item selected; this resets the box while
            // _loadingStarts still mutes its handler.
            _copyFrom.SelectedIndex = -1; // an action box wears its placeholder, not a chosen item
            _loadingStarts = false;
        }
        catch (Exception) { _starts = new List<RightsStartDto>(); }
    }

    /// <summary>Fill the grid from a ready-made scenario or an existing role — a fill, not an import:
    /// it changes nothing on the server and the result is still ticks the administrator can change.</summary>
    private async System.Threading.Tasks.Task StartFromAsync(string key)
    {
        // Read before the await so the name and description typed so far survive the refill.
        string? typedName = _name.Text;
        string? typedDescription = _description.Text;
        try
        {
            RoleRightsDto fill = await RoleRightsApi.GetRoleRightsTemplateAsync(_client, key);
            // The typed name always wins, even when blank; the typed description wins only when it
            // has visible text, otherwise the template's description is used.
            Show(fill with { Name = typedName ?? string.Empty,
                             Description = string.IsNullOrWhiteSpace(typedDescription) ? fill.Description : typedDescription });
            // Show clears _dirty, so it is set again afterwards: the grid now differs from what is
            // stored.
            _dirty = true;
            Say("Ticks filled in from \"" + _starts.First(s => s.Key == key).Name
                + "\" - change what this role does differently, then Save.", bad: false);
        }
        catch (Exception ex) { Say(ErpApi.Friendly(ex), bad: true); }
    }

    /// <summary>Replace the ticks with those of another role or a ready-made scenario, without touching the name,
    /// the description or the back-dating settings. Columns that cannot be changed here keep what this role had.</summary>
    private async System.Threading.Tasks.Task CopyRightsAsync(string key)
    {
        // Full-access roles have nothing to copy into, and before a load there is no grid to
        // change.
        if (_rights is null || _rights.FullAccess) return;

        try
        {
            // The source's ticks become the new tick set as they are; rows the source lacks end up
            // with nothing ticked, and only locked rows are adjusted below.
            Dictionary<string, HashSet<string>> source = TicksOf((await RoleRightsApi.GetRoleRightsTemplateAsync(_client, key)).Tabs);
            foreach (KeyValuePair<string, HashSet<string>> t in _locked)
            {
                HashSet<string> had   = _ticks.TryGetValue(t.Key, out HashSet<string>? h) ? h : new HashSet<string>();
                HashSet<string> next  = new(source.TryGetValue(t.Key, out HashSet<string>? s) ? s : new HashSet<string>());
                // For a locked row, the source decides the unlocked columns and this role's
                // current state decides the locked ones. The mix then goes through Normalised so
                // linked columns stay in step.
                next = Normalised(t.Key, next.Where(x => !t.Value.Contains(x)).Concat(had.Where(t.Value.Contains)));

                // If linking would change a locked column, the row keeps what it had.
                source[t.Key] = t.Value.Any(x => had.Contains(x) != next.Contains(x)) ? new HashSet<string>(had) : next;
            }
            // The whole dictionary is swapped at once, so Render never sees a half-copied grid.
            _ticks = source;
            _dirty = true;
            Render();
            Say("Rights copied from \"" + _starts.First(s => s.Key == key).Name + "\" - Save to keep them.", bad: false);
        }
        catch (Exception ex) { Say(ErpApi.Friendly(ex), bad: true); }
    }

    /// <summary>
    /// Only cells whose value is true become ticks. ToDictionary throws if two rows in any of the
    /// tabs share a key, so row keys must be unique across the whole role.
    /// </summary>
    private static Dictionary<string, HashSet<string>> TicksOf(IEnumerable<RightsTabDto> tabs) =>
        tabs.SelectMany(t => t.Rows).ToDictionary(r => r.Key,
            r => r.Cells.Where(c => c.Value).Select(c => c.Key).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);

    private void Show(RoleRightsDto r)
    {
        // Raised before any input is filled, so the TextChanging and SelectedDateChanged handlers
        // do not mark the role as changed.
        _syncing = true;
        _rights = r;
        _ticks = TicksOf(r.Tabs);
        // A null Locked list compares as not greater than zero, so such rows are left out just
        // like rows with an empty list.
        _locked = r.Tabs.SelectMany(t => t.Rows).Where(x => x.Locked?.Count > 0)
                   .ToDictionary(x => x.Key, x => x.Locked!.ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);

        // A role without an id has not been saved yet; that decides the title, the start row and
        // whether Delete shows.
        bool isNew = r.RoleId is null;
        _title.Text = isNew ? "New role" : "Role: " + r.Name;
        _subtitle.Text = isNew ? "Tick what users with this role may do. Changes apply at their next sign-in."
                         : r.IsSystemDefined ? "A built-in role: it keeps its name; its rights can be changed."
                         : "Users with this role get the changes at their next sign-in.";

        _name.Text = r.Name;
        // The name box is made read-only rather than disabled, while the other inputs below are
        // disabled when the grid cannot be edited.
        _name.IsReadOnly = r.IsSystemDefined || !_canManage();          // a built-in role keeps its name
        _description.Text = r.Description ?? string.Empty;
        // An empty box means no back-dating limit; invariant culture keeps the digits plain, with
        // no group separators.
        _days.Text = r.MaxBackdatedVoucherDays?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // The stored date becomes midnight of that day for the picker; SaveAsync turns it back
        // into a date only.
        _cutoff.SelectedDate = r.BackdatedVoucherCutoffDate?.ToDateTime(TimeOnly.MinValue);

        _startRow.IsVisible = isNew;
        _fullAccess.IsVisible = r.FullAccess;
        // A reader sees the grid but cannot save; a full-access role cannot be edited by anyone.
        bool editable = _canManage() && !r.FullAccess;
        _save.IsVisible = editable;
        _delete.IsVisible = _canManage() && !isNew && !r.IsSystemDefined;  // a built-in role is permanent
        _copyFrom.IsVisible = editable;
        foreach (Control input in new Control[] { _description, _days, _cutoff })
            input.IsEnabled = editable;
        _message.Text = string.Empty;
        // _syncing is cleared before _dirty is reset, and both happen after every input has been
        // set.
        _syncing = false;
        _dirty = false;

        // First throws if the role has no tabs, so every role must arrive with at least one.
        if (r.Tabs.All(t => t.Key != _tab)) _tab = r.Tabs.First().Key;
        Render();
    }

    private async System.Threading.Tasks.Task CancelAsync()
    {
        // Clears the flag before reloading, so whatever asks about unsaved work afterwards does
        // not ask about the edits being thrown away.
        ForgetChanges();
        // A saved role is fetched again from the server, which replaces every local tick; a new
        // role has nothing to reload, so the caller is told instead.
        if (_rights?.RoleId is { } id) await OpenAsync(id);
        else Cancelled?.Invoke();
    }

    /// <summary>Treats ticks, name and description that were never saved as discarded. This does not ask.</summary>
    public void ForgetChanges() => _dirty = false;

    // ---------------------------------------------------------------------
    // Ticks
    // ---------------------------------------------------------------------

    private static HashSet<string> Normalised(string row, IEnumerable<string> columns) =>
        RoleRightsGrid.Normalise(new Dictionary<string, List<string>> { [row] = columns.ToList() })
                      .TryGetValue(row, out HashSet<string>? h) ? h : new HashSet<string>();

    /// <summary>One cell. Linked columns move together: unticking one also unticks every column
    /// that would bring it back.</summary>
    private void Set(string row, string column, bool on)
    {
        // A copy of the old set is kept so the locked check below can compare before and after.
        HashSet<string> before = _ticks.TryGetValue(row, out HashSet<string>? h) ? new HashSet<string>(h) : new HashSet<string>();
        HashSet<string> next = new(before);
        // On unticking, any other ticked column that normalises to a set containing this column is
        // removed too. For example, if ticking A alone brings in B, then unticking B also unticks
        // A, otherwise Normalised would tick B again.
        if (on) next.Add(column); else { next.Remove(column); foreach (string other in next.ToList()) if (Normalised(row, new[] { other }).Contains(column)) next.Remove(other); }
        next = Normalised(row, next);                  // keeps the row's linked columns in step
        if (!on) next.Remove(column);                  // …but never re-ticks the thing just unticked

        // A change that would touch a locked column is refused.
        if (_locked.TryGetValue(row, out HashSet<string>? protectedColumns)
            && protectedColumns.Any(c => before.Contains(c) != next.Contains(c)))
            return;

        _ticks[row] = next;
        _dirty = true;
    }

    private IEnumerable<RightsRowDto> VisibleRows(RightsTabDto tab)
    {
        // Each space-separated word must occur, ignoring case, in the row's name or its group. An
        // empty search gives no words, so All is true and every row shows.
        string[] words = (_search.Text ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tab.Rows.Where(r => words.All(w => r.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
                                                  || (r.Group ?? string.Empty).Contains(w, StringComparison.OrdinalIgnoreCase)));
    }

    private void Render()
    {
        // Nothing to draw before the first load.
        if (_rights is null) return;
        // New checkboxes get IsChecked while being built; this flag keeps their handlers from
        // treating that as a user click.
        _syncing = true;
        _cells.Clear();
        _rowAll.Clear();
        _columnAll.Clear();
        bool editable = _canManage() && !_rights.FullAccess;

        // Tabs.
        _tabs.Children.Clear();
        foreach (RightsTabDto t in _rights.Tabs)
        {
            // Counts every row in the tab, including rows the search hides; for example, a tab
            // with 4 rows of 3 cells, 5 of them ticked, reads "5 of 12 ticked".
            int cells = t.Rows.Sum(r => r.Cells.Count);
            int ticked = t.Rows.Sum(r => _ticks.TryGetValue(r.Key, out HashSet<string>? s) ? s.Count : 0);
            Button b = new()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = t.Label, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = $"{ticked} of {cells} ticked", FontSize = 11, Foreground = Muted }
                    }
                }
            };
            b.Classes.Add(t.Key == _tab ? "primary" : "secondary");
            string key = t.Key;
            // Copies the loop's tab key into a local so each button's handler keeps its own key.
            b.Click += (_, _) => { _tab = key; Render(); };
            _tabs.Children.Add(b);
        }

        // Show has already made sure _tab names an existing tab, otherwise First would throw here.
        RightsTabDto tab = _rights.Tabs.First(t => t.Key == _tab);
        _tabNote.Text = tab.Note ?? string.Empty;
        _tabNote.IsVisible = !string.IsNullOrEmpty(tab.Note);
        _tabNote.Margin = new Thickness(0, 0, 0, 6);

        List<RightsRowDto> rows = VisibleRows(tab).ToList();

        // Header: the row label column and one tappable column per screen action / report side.
        _header.Children.Clear();
        // Header and every row line get the same columns: 44 px for the row's all-box, a star
        // column for the name, and 110 px per right, so the boxes line up under their headers.
        void Columns(Grid g)
        {
            g.ColumnDefinitions.Clear();
            g.ColumnDefinitions.Add(new ColumnDefinition(44, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            foreach (RightsColumnDto _ in tab.Columns) g.ColumnDefinitions.Add(new ColumnDefinition(110, GridUnitType.Pixel));
        }
        Columns(_header);

        TextBlock rowHead = new() { Text = tab.Key == "reports" ? "Report" : "Menu / screen", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(rowHead, 1);
        _header.Children.Add(rowHead);

        for (int i = 0; i < tab.Columns.Count; i++)
        {
            RightsColumnDto col = tab.Columns[i];
            // Only rows that are visible and have this column count; with none, the header box is
            // disabled and left unticked.
            List<RightsRowDto> withIt = rows.Where(r => r.Cells.ContainsKey(col.Key)).ToList();
            CheckBox y = new()
            {
                Content = new TextBlock { Text = col.Label, FontWeight = FontWeight.SemiBold },
                IsEnabled = editable && withIt.Count > 0,
                IsChecked = withIt.Count > 0 && withIt.All(r => _ticks.TryGetValue(r.Key, out HashSet<string>? s) && s.Contains(col.Key)),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            ToolTip.SetTip(y, "Tick / untick \"" + col.Label + "\" for every line shown");
            string key = col.Key;
            y.IsCheckedChanged += (_, _) =>
            {
                if (_syncing) return;
                // Rows are taken again from the current search at click time, and each goes
                // through Set on its own, so a locked row refuses its change without stopping the
                // others.
                foreach (RightsRowDto r in VisibleRows(tab).Where(r => r.Cells.ContainsKey(key)))
                    Set(r.Key, key, y.IsChecked == true);
                Render();
            };
            Grid.SetColumn(y, i + 2);
            _header.Children.Add(y);
            _columnAll[col.Key] = y;
        }

        // Rows.
        _rows.Children.Clear();
        string? group = null;
        bool striped = false;
        foreach (RightsRowDto r in rows)
        {
            // A group heading is added whenever the group differs from the previous row's, so rows
            // must arrive sorted by group or a group's heading appears more than once.
            if (r.Group != group)
            {
                group = r.Group;
                if (!string.IsNullOrEmpty(group))
                    _rows.Children.Add(new Border
                    {
                        Background = Head, Padding = new Thickness(10, 3),
                        Child = new TextBlock { Text = group.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Accent }
                    });
            }

            Grid line = new() { MinHeight = 32 };
            Columns(line);

            // A missing entry is treated as an empty set, so the row shows with nothing ticked.
            HashSet<string> mine = _ticks.TryGetValue(r.Key, out HashSet<string>? s) ? s : new HashSet<string>();
            CheckBox all = new()
            {
                IsChecked = r.Cells.Count > 0 && r.Cells.Keys.All(mine.Contains),
                IsEnabled = editable,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            ToolTip.SetTip(all, "Every right on this line");
            string row = r.Key;
            List<string> cellKeys = r.Cells.Keys.ToList();
            all.IsCheckedChanged += (_, _) =>
            {
                if (_syncing) return;
                // Each cell goes through Set separately, so locked and linked columns follow the
                // same rules as single clicks.
                foreach (string col in cellKeys) Set(row, col, all.IsChecked == true);
                Render();
            };
            line.Children.Add(all);
            _rowAll[r.Key] = all;

            StackPanel name = new() { VerticalAlignment = VerticalAlignment.Center };
            name.Children.Add(new TextBlock { Text = r.Name, TextTrimming = TextTrimming.CharacterEllipsis });

            IReadOnlyList<string> locked = r.Locked ?? Array.Empty<string>();
            // The tags join the row's note, the locked warning and the linked columns with a
            // middle dot; empty parts are left out, and if none remain no second line is added.
            string tags = string.Join(" · ", new[]
            {
                r.Note,
                locked.Count > 0 ? "owner only - you cannot give this right" : null,
                r.Linked.Count > 1 ? "one right: " + string.Join(" / ", r.Linked.Select(l => Columns_Label(tab, l))) : null
            }.Where(x => !string.IsNullOrEmpty(x)));
            if (tags.Length > 0)
                name.Children.Add(new TextBlock { Text = tags, FontSize = 10.5, Foreground = Muted });
            Grid.SetColumn(name, 1);
            line.Children.Add(name);

            for (int c = 0; c < tab.Columns.Count; c++)
            {
                string col = tab.Columns[c].Key;
                // Rights the row does not have leave that grid cell empty.
                if (!r.Cells.ContainsKey(col)) continue;
                CheckBox box = new()
                {
                    IsChecked = mine.Contains(col),
                    IsEnabled = editable && !locked.Contains(col),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // Gives the box a name of row and column for screen readers, since the box itself
                // has no visible text.
                AutomationProperties.SetName(box, r.Name + " - " + tab.Columns[c].Label);
                box.IsCheckedChanged += (_, _) =>
                {
                    if (_syncing) return;
                    Set(row, col, box.IsChecked == true);
                    Render();
                };
                Grid.SetColumn(box, c + 2);
                line.Children.Add(box);
                _cells[(r.Key, col)] = box;
            }

            _rows.Children.Add(new Border
            {
                Background = striped ? new SolidColorBrush(Color.Parse("#FAFBFD")) : Brushes.Transparent,
                BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 2),
                Child = line
            });
            // Stripes alternate per row; group headings do not change the pattern.
            striped = !striped;
        }

        // Shown in place of rows when the search, or an empty tab, leaves nothing to draw.
        if (rows.Count == 0)
            _rows.Children.Add(new TextBlock { Text = "Nothing matches the search.", Margin = new Thickness(12), Foreground = Muted });

        _syncing = false;
    }

    // ---------------------------------------------------------------------
    // Save
    // ---------------------------------------------------------------------

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // Same guards as the hidden Save button, repeated because Ctrl+S calls this directly.
        if (_rights is null || !_canManage() || _rights.FullAccess) return;

        string name = (_name.Text ?? string.Empty).Trim();
        // The name is trimmed first, so " A " counts as one letter and is rejected.
        if (name.Length < 2) { Say("Give the role a name (2 letters or more).", bad: true); _name.Focus(); return; }

        int? days = null;
        if (!string.IsNullOrWhiteSpace(_days.Text))
        {
            // NumberStyles.None allows digits only, so "-1", "1.5" and "1,000" fail, as does a
            // number too large for int; "30" gives 30, and the upper limit is 3650.
            if (!int.TryParse(_days.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int d) || d > 3650)
            { Say("Days allowed back-dated must be a whole number from 0 to 3650, or empty for no limit.", bad: true); return; }
            days = d;
        }

        // Rows with nothing ticked are left out of the command.
        Dictionary<string, List<string>> ticks = _ticks.Where(t => t.Value.Count > 0)
                                                        .ToDictionary(t => t.Key, t => t.Value.ToList());
        if (ticks.Count == 0)
        { Say("Tick at least one right - a role with nothing ticked cannot do anything.", bad: true); return; }

        // A picked date keeps only its day; no date means no cutoff.
        DateOnly? cutoff = _cutoff.SelectedDate is { } picked ? DateOnly.FromDateTime(picked) : null;

        // The button is disabled while the save runs so a second click cannot send it twice.
        // Ctrl+S checks this too.
        if (!_save.IsEnabled) return;
        // Re-enabled in finally, so a failed save leaves the button usable.
        _save.IsEnabled = false;
        try
        {
            // RoleId is null for a new role and otherwise the id being edited.
            RoleRightsDto saved = await RoleRightsApi.SaveRoleRightsAsync(_client, new SaveRoleRightsCommand(
                _rights.RoleId,
                name,
                string.IsNullOrWhiteSpace(_description.Text) ? null : _description.Text.Trim(),
                days,
                cutoff,
                ticks));
            // The server's answer replaces the grid and clears _dirty, so what shows is what was
            // stored.
            Show(saved);
            Say("Role \"" + saved.Name + "\" saved. Users with this role get the change at their next sign-in.", bad: false);
            // Raised after Show, so handlers see the saved state; RoleId is read with the
            // null-forgiving operator.
            Saved?.Invoke(saved.RoleId!.Value, saved.Name);
        }
        catch (Exception ex) { Say("Role not saved: " + ErpApi.Friendly(ex), bad: true); }
        finally { _save.IsEnabled = true; }
    }

    // ---------------------------------------------------------------------
    // Small helpers
    // ---------------------------------------------------------------------

    /// <summary>Shows a message: success (green) or error (red). An empty text hides it.</summary>
    public void Say(string text, bool bad)
    {
        _message.Text = text;
        _message.Foreground = bad ? Danger : Good;
        // An empty text hides the message rather than leaving a blank line.
        _message.IsVisible = !string.IsNullOrEmpty(text);
    }

    /// <summary>A column's label by its key; the key itself when the tab has no such column.</summary>
    private static string Columns_Label(RightsTabDto tab, string key) =>
        tab.Columns.FirstOrDefault(c => c.Key == key)?.Label ?? key;

    private static Control Field(string label, Control input)
    {
        StackPanel panel = new() { Spacing = 3 };
        // An empty label adds no caption above the input, as in the start row's hint.
        if (label.Length > 0)
            panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Muted });
        panel.Children.Add(input);
        return panel;
    }

    /// <summary>One column per field, 10 px apart. The numbers after each field are star weights.</summary>
    private static Control Row(params (string Label, Control Input, int Width)[] fields)
    {
        Grid g = new();
        for (int i = 0; i < fields.Length; i++)
        {
            // Fields sit in even columns with 10 px spacers between them; three fields use columns
            // 0, 2 and 4, with spacers in 1 and 3.
            if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition(10, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(fields[i].Width, GridUnitType.Star));
            Control f = Field(fields[i].Label, fields[i].Input);
            Grid.SetColumn(f, i * 2);
            g.Children.Add(f);
        }
        return g;
    }
}
