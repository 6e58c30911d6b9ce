/*
 * Builds a window that lists, per customer, what is outstanding on a date and sends each one a
 * payment reminder by WhatsApp or SMS. On open it fetches channel readiness, then posts the
 * current filter to a preview endpoint and fills the grid rows from the returned parties. Sending
 * goes through a confirm bar, then posts ticked ledger ids in batches to a send endpoint and
 * writes each result back onto its row. A separate path opens chats one at a time on this machine
 * instead. A shared busy flag keeps loading and sending from overlapping and feeds the button
 * enabled states.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Notifications.Reminders;
using BranoRel.Application.Features.Notifications.Queries;
using BranoRel.Application.Features.Reports.Common;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Reminders to customers about what they still owe on a given date.
/// </summary>
public sealed class OutstandingRemindersWindow : Window
{
    // Lots of small ones rather than a binary blob the size of the whole send - a slow or long
    // run stays visible and recoverable instead of one all-or-nothing request that times out.
    private const int Batch = 10;

    private readonly IElraTroClient _client;
    private readonly Guid _companyId;
    private readonly DateOnly _asOf;
    private readonly UnreferencedSettlementMethod _method;
    /// <summary>
    /// The grid's item source. LoadAsync clears and refills it, so row statuses from a previous
    /// send are lost on every reload.
    /// </summary>
    private readonly ObservableCollection<ReminderRow> _rows = new();
    private readonly ComboBox _bucket = new() { MinWidth = 170 };
    /// <summary>
    /// Value is nullable; Filter treats null as 0. N0 shows whole numbers, and each step changes
    /// the amount by 100.
    /// </summary>
    private readonly NumericUpDown _minAmount = new() { Minimum = 0, Increment = 100, Value = 0, Width = 140, FormatString = "N0" };
    /// <summary>
    /// The shared GroupName makes the two radios mutually exclusive, with WhatsApp chosen by
    /// default.
    /// </summary>
    private readonly RadioButton _viaWhatsApp = new() { Content = "WhatsApp Business", GroupName = "remindVia", IsChecked = true };
    private readonly RadioButton _viaSms = new() { Content = "SMS", GroupName = "remindVia" };
    private readonly TextBox _message = new() { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 78 };
    private readonly TextBlock _summary = new() { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBlock _channelNote = new() { FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBlock _status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _send = new() { Content = "Send" };
    private readonly Button _confirm = new() { Content = "Yes, send now" };
    private readonly Button _cancelConfirm = new() { Content = "Cancel" };
    private readonly Button _oneByOne = new() { Content = "One at a time on this PC" };
    private readonly StackPanel _confirmBar = new() { Orientation = Orientation.Horizontal, Spacing = 8, IsVisible = false };
    private readonly ProgressBar _progress = new() { IsVisible = false, Height = 6, Minimum = 0 };
    /// <summary>
    /// Holds the entries behind the combo box, shifted by one because the combo's first entry is
    /// "All bills". BucketKey relies on this offset.
    /// </summary>
    private readonly List<OutstandingAgeBuckets.Bucket> _buckets;
    /// <summary>
    /// Stays null when no share service exists. UpdateSummary then treats either channel as ready.
    /// </summary>
    private MessagingChannelsDto? _channels;
    /// <summary>
    /// Set while a preview load or a send is running. It makes a second LoadAsync or SendAllAsync
    /// return at once, disables both send buttons, and blocks Escape from closing the window.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Position in the ticked list for the one-at-a-time path. It is reset by each reload and
    /// whenever the end of the list is passed.
    /// </summary>
    private int _nextOneByOne;

    public OutstandingRemindersWindow(IElraTroClient client, Guid companyId, DateOnly asOf, UnreferencedSettlementMethod method, string? bucket)
    {
        _client = client;
        _companyId = companyId;
        _asOf = asOf;
        _method = method;

        Title = "Payment reminders to customers";
        Width = 980; Height = 700; MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("Paper", "#F4F6F9");

        _buckets = OutstandingAgeBuckets.All.ToList();
        var chosen = OutstandingAgeBuckets.Find(bucket);
        // A bucket passed in from the caller that is not among the standard ones is appended, so
        // it can still be selected and its key is still sent.
        if (chosen is not null && _buckets.All(b => b.Key != chosen.Key)) _buckets.Add(chosen);
        _bucket.ItemsSource = new[] { "All bills" }.Concat(_buckets.Select(b => b.Label)).ToList();
        // Finds where the requested bucket sits in _buckets. A null, unknown or missing bucket
        // gives -1.
        var idx = bucket is null ? -1 : _buckets.FindIndex(b => b.Key.Equals(OutstandingAgeBuckets.Find(bucket)?.Key, StringComparison.OrdinalIgnoreCase));
        // Adds one for the leading "All bills" entry. For example, a bucket at list index 2
        // selects combo index 3, and -1 selects "All bills".
        _bucket.SelectedIndex = idx < 0 ? 0 : idx + 1;

        // Default template. The per-customer placeholders it uses are listed in the hint text
        // under the message box.
        _message.Text = "Dear {PartyName}, a friendly reminder from {CompanyName}: " +
                        "Rs. {Amount} is pending against {Bills}{Due}{Overdue}. " +
                        "Kindly arrange the payment. Please ignore if already paid. Thank you.";

        _send.Classes.Add("primary");
        _confirm.Classes.Add("primary");
        _cancelConfirm.Classes.Add("ghost");
        _oneByOne.Classes.Add("secondary");
        ToolTip.SetTip(_oneByOne, "Opens the next ticked customer's chat in WhatsApp on this PC with their message typed in - press Send there, then click again for the next.");

        _confirmBar.Children.Add(_confirm);
        _confirmBar.Children.Add(_cancelConfirm);

        var refresh = new Button { Content = "Refresh list" };
        refresh.Classes.Add("secondary");
        refresh.Click += async (_, _) => await LoadAsync();
        // The IsLoaded guard stops any load before the window is loaded; the Opened handler does
        // the first load. A change made while a load or send is running is dropped by the busy
        // check in LoadAsync, not queued.
        _bucket.SelectionChanged += async (_, _) => { if (IsLoaded) await LoadAsync(); };
        // Only the WhatsApp radio is hooked. Because the two radios share a group, ticking SMS
        // unticks WhatsApp and still raises this event.
        _viaWhatsApp.IsCheckedChanged += (_, _) => UpdateSummary();
        _send.Click += (_, _) => AskToSend();
        _cancelConfirm.Click += (_, _) => { _confirmBar.IsVisible = false; _send.IsVisible = true; };
        _confirm.Click += async (_, _) => await SendAllAsync();
        _oneByOne.Click += (_, _) => OpenNextChat();
        var close = new Button { Content = "Close   Esc" };
        close.Classes.Add("ghost");
        close.Click += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Key.Escape && !_busy) Close(); };

        var all = new CheckBox { Content = "All", IsChecked = true };
        // Rows without a phone are never ticked by "All", because no reminder can go to them.
        all.IsCheckedChanged += (_, _) => { foreach (var r in _rows) r.Include = all.IsChecked == true && r.Party.Phone is not null; UpdateSummary(); };

        var grid = new ErpGrid { GridId = "OutstandingReminders", EnableTallyNavigation = false, ItemsSource = _rows, AutoGenerateColumns = false, CanUserSortColumns = true, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal };
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Send", Binding = new Avalonia.Data.Binding("Include"), Width = new DataGridLength(60) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Customer", Binding = new Avalonia.Data.Binding("Name"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 160 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Mobile", Binding = new Avalonia.Data.Binding("Phone"), IsReadOnly = true, Width = new DataGridLength(130) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Bills", Binding = new Avalonia.Data.Binding("Bills"), IsReadOnly = true, Width = new DataGridLength(60) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Oldest due", Binding = new Avalonia.Data.Binding("Oldest"), IsReadOnly = true, Width = new DataGridLength(110) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Days overdue", Binding = new Avalonia.Data.Binding("Overdue"), IsReadOnly = true, Width = new DataGridLength(100) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Amount", Binding = new Avalonia.Data.Binding("Amount"), IsReadOnly = true, Width = new DataGridLength(130) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Result", Binding = new Avalonia.Data.Binding("Status"), IsReadOnly = true, Width = new DataGridLength(200) });
        grid.CellEditEnded += (_, _) => UpdateSummary();
        // The summary is recalculated after pointer clicks as well as after ended edits, so
        // ticking a checkbox also updates the counts and the Send button.
        grid.PointerReleased += (_, _) => UpdateSummary();

        var head = new Border { Background = Brush("BrandNavy", "#0B1B3A"), Padding = new Thickness(18, 12),
            Child = new StackPanel { Spacing = 2, Children = {
                new TextBlock { Text = "Payment reminders to every customer who owes", Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = $"Outstanding as of {_asOf:dd-MMM-yyyy} - each customer gets their own bills and amount.",
                    Foreground = Brush("BrandTeal", "#02BCCE"), FontSize = 12.5 } } } };

        var filters = new WrapPanel { Orientation = Orientation.Horizontal };
        // Gives each filter control the same right and bottom spacing inside the wrap panel.
        void Add(Control c) => filters.Children.Add(new Border {
            Margin = new Thickness(0, 0, 14, 6),
            Child = c });
        Add(Labelled("Bills", _bucket));
        Add(Labelled("Owes at least ₹", _minAmount));
        Add(Labelled("Send by", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _viaWhatsApp, _viaSms } }));
        Add(new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { refresh } });
        _minAmount.ValueChanged += async (_, _) => { if (IsLoaded) await LoadAsync(); };

        // The hint text lists the placeholders that are filled in for each customer.
        var msgBox = new StackPanel { Spacing = 4, Children = {
            new TextBlock { Text = "Message", FontWeight = FontWeight.SemiBold, FontSize = 12 }, _message,
            new TextBlock { FontSize = 11.5, Foreground = Brush("InkMuted", "#64748B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Text = "Filled in for each customer: {PartyName} {Amount} {Bills} {BillCount} {Due} {DueDate} {Overdue} {OverdueDays} {CompanyName}. WhatsApp Business sends it inside your approved template when one is set (Settings › SMS and WhatsApp)." } } };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { _oneByOne, _send, _confirmBar, close } };
        DockPanel.SetDock(actions, Dock.Right);
        var footer = new DockPanel { LastChildFill = true, Children = {
            actions,
            new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2, Children = { _summary, _status } } } };

        var top = new StackPanel { Spacing = 8, Children = { filters, _channelNote, msgBox } };
        DockPanel.SetDock(top, Dock.Top);
        var bottom = new StackPanel { Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
            Children = { _progress, footer } };
        DockPanel.SetDock(bottom, Dock.Bottom);
        var board = new DockPanel { Margin = new Thickness(16, 12, 16, 14), Children = {
            top,
            bottom,
            new Border { Margin = new Thickness(0, 10, 0, 0), BorderBrush = Brush("Line", "#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Background = Brushes.White,
                Child = new DockPanel { Children = {
                    all.Also(c => { DockPanel.SetDock(c, Dock.Top); c.Margin = new Thickness(10, 6); }),
                    grid } } } } };

        DockPanel.SetDock(head, Dock.Top);
        Content = new DockPanel { Children = { head, board } };

        Opened += async (_, _) =>
        {
            // Channel readiness is fetched before the first load, so the first UpdateSummary
            // already knows whether direct sending is available.
            _channels = Infrastructure.ShareService.Current is { } s ? await s.ChannelsAsync() : null;
            await LoadAsync();
        };
    }

    private static Control Labelled(string label, Control c) => new StackPanel { Spacing = 3, Children = {
        new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold }, c } };

    private async Task LoadAsync()
    {
        if (_busy) return;
        // While this runs, the busy flag also disables Send and the one-at-a-time button.
        _busy = true; SetStatus("Working out who owes what...", bad: false);
        try
        {
            // The rows are cleared only after the response arrives, so a failed request leaves the
            // previous list and its statuses in place.
            var preview = await _client.HttpClient.PostAsync<OutstandingReminderPreviewDto>(Base + "/preview", Filter());
            _rows.Clear();
            foreach (var p in preview.Parties) _rows.Add(new ReminderRow(p));
            // A new list invalidates the old position in the one-at-a-time path.
            _nextOneByOne = 0;
            SetStatus(preview.Parties.Count == 0 ? "No customer owes anything in this selection." : "", bad: false);
        }
        catch (Exception ex)
        {
            SetStatus("Could not make the list: " + ErpApi.Friendly(ex), bad: true);
        }
        finally { _busy = false; UpdateSummary(); }
    }

    /// <summary>
    /// Combo index 0 ("All bills") or -1 (no selection) gives null, meaning no bucket filter. Index
    /// k maps to _buckets[k-1]; for example, index 2 gives the second bucket's key.
    /// </summary>
    private string? BucketKey => _bucket.SelectedIndex > 0 && _bucket.SelectedIndex <= _buckets.Count
        ? _buckets[_bucket.SelectedIndex - 1].Key : null;

    /// <summary>
    /// Used by both preview and send, and read again for every send batch, so each request carries
    /// the current bucket, minimum amount and message. A blank message is sent as null.
    /// </summary>
    private OutstandingReminderFilterDto Filter() => new(
        _asOf, _method, BucketKey, _minAmount.Value ?? 0, string.IsNullOrWhiteSpace(_message.Text) ? null : _message.Text);

    private string Base => $"api/v1/companies/{_companyId}/notifications/outstanding-reminders";
    private bool ViaSms => _viaSms.IsChecked == true;

    private void UpdateSummary()
    {
        // Only rows that are ticked and have a phone are counted as sendable. The same test is
        // used by AskToSend, SendAllAsync and OpenNextChat.
        var ticked = _rows.Where(r => r.Include && r.Party.Phone is not null).ToList();
        var noPhone = _rows.Count(r => r.Party.Phone is null);
        // Example: 12 rows, 2 of them without a phone and 8 ticked, gives "8 of 12 customers
        // ticked · ₹total · 2 without a mobile (add it in the ledger)".
        _summary.Text = $"{ticked.Count} of {_rows.Count} customers ticked · ₹{OutstandingReminders.Rupees(ticked.Sum(r => r.Party.Amount))}" +
                        (noPhone > 0 ? $" · {noPhone} without a mobile (add it in the ledger)" : "");
        _send.Content = ViaSms ? $"Send {ticked.Count} SMS" : $"Send {ticked.Count} on WhatsApp";

        // Direct sending counts as ready when readiness is unknown, or when the chosen channel
        // reports that it is ready.
        var methodOk = _channels is null || (ViaSms ? _channels.SmsReady : _channels.WhatsAppApiReady);
        _channelNote.Text = methodOk
            ? (ViaSms ? "Sent now from your SMS account." : "Sent now from your WhatsApp Business number.")
            : (ViaSms ? _channels?.SmsNote : _channels?.WhatsAppNote) + (ViaSms ? "" : "  Without it, use \"One at a time on this PC\".");
        _channelNote.Foreground = methodOk ? Brush("InkMuted", "#64748B") : Brush("DangerDeep", "#B42318");
        // Send also needs the channel to be ready, while the one-at-a-time path below only needs a
        // ticked row and no work running.
        _send.IsEnabled = !_busy && ticked.Count > 0 && methodOk;
        _oneByOne.IsEnabled = !_busy && ticked.Count > 0;
    }

    private void AskToSend()
    {
        var n = _rows.Count(r => r.Include && r.Party.Phone is not null);
        if (n == 0) return;
        // The count in the label includes rows already marked Sent, which SendAllAsync then leaves
        // out.
        _confirm.Content = ViaSms ? $"Yes, send {n} SMS now" : $"Yes, send {n} WhatsApp messages now";
        _send.IsVisible = false;
        _confirmBar.IsVisible = true;
    }

    private async Task SendAllAsync()
    {
        // The confirm bar is reset before the busy check, so the Send button comes back even when
        // the call returns early.
        _confirmBar.IsVisible = false;
        _send.IsVisible = true;
        if (_busy) return;
        // Rows already marked "Sent" are skipped, so running Send again after a stopped or partly
        // failed run only covers the rest.
        var todo = _rows.Where(r => r.Include && r.Party.Phone is not null && r.Status != "Sent").ToList();
        if (todo.Count == 0) return;

        _busy = true; UpdateSummary();
        _progress.IsVisible = true; _progress.Maximum = todo.Count; _progress.Value = 0;
        int sent = 0, failed = 0, skipped = 0;
        string? stop = null;
        try
        {
            // Example: 23 rows make chunks of 10, 10 and 3, which means three requests.
            foreach (var chunk in todo.Chunk(Batch))
            {
                foreach (var r in chunk) r.Status = "Sending...";
                var result = await _client.HttpClient.PostAsync<SendOutstandingRemindersResultDto>(Base + "/send",
                    new SendOutstandingRemindersRequestDto(Filter(), ViaSms ? "sms" : "whatsapp",
                        chunk.Select(r => r.Party.LedgerId).ToList()));
                foreach (var res in result.Results)
                {
                    // Results are matched to rows by ledger id within the current chunk only. A
                    // row that gets no result keeps "Sending..." until the finally block marks it.
                    var row = chunk.FirstOrDefault(r => r.Party.LedgerId == res.LedgerId);
                    if (row is not null) row.Status = res.Status == "sent" ? "Sent"
                        : (res.Status == "skipped" ? "Skipped: " : "Failed: ") + res.Error;
                }
                sent += result.Sent; failed += result.Failed; skipped += result.Skipped;
                // The progress bar advances by the chunk size, whatever mix of sent, failed and
                // skipped the server reports.
                _progress.Value += chunk.Length;
                SetStatus($"Sent {sent} of {todo.Count}...", bad: false);
                // A stop reason ends the run. Rows in later chunks are never attempted and keep
                // their earlier status.
                if (result.StopReason is not null) { stop = result.StopReason; break; }
            }
            SetStatus(stop is not null ? "Stopped: " + stop
                : $"Done - {sent} sent" + (failed > 0 ? $", {failed} failed (see Result)" : "") + (skipped > 0 ? $", {skipped} skipped" : "") + ".",
                bad: stop is not null || failed > 0);
        }
        catch (Exception ex) { SetStatus($"Stopped after {sent} sent: " + ErpApi.Friendly(ex), bad: true); }
        finally
        {
            // Any row still showing "Sending..." after an exception, a stop or a missing result is
            // marked "Not sent", so no row is left looking in progress.
            foreach (var r in todo.Where(r => r.Status == "Sending...")) r.Status = "Not sent";
            _busy = false; _progress.IsVisible = false; UpdateSummary();
        }
    }

    // Opens each ticked customer's chat with their message already typed in - the human presses Send
    // in WhatsApp.
    private void OpenNextChat()
    {
        var ticked = _rows.Where(r => r.Include && r.Party.Phone is not null).ToList();
        // The ticked list is rebuilt on every click, so ticking or unticking rows mid-run changes
        // which customer comes next. Passing the end wraps back to the first ticked customer.
        if (_nextOneByOne >= ticked.Count)
        {
            SetStatus("Every ticked customer's chat has been opened.", bad: false);
            _nextOneByOne = 0;
            return;
        }
        // Takes the current position, then advances it, so the next click moves on even if opening
        // this chat failed.
        var row = ticked[_nextOneByOne++];
        var error = Infrastructure.ShareService.OpenWhatsApp(row.Party.Phone, row.Party.Message);
        row.Status = error is null ? "Chat opened" : "Failed: " + error;
        // Example: after opening the first of 5 chats, the position is 1 and the button reads
        // "Next chat (2 of 5)". After the last one it shows its original text again.
        _oneByOne.Content = _nextOneByOne < ticked.Count ? $"Next chat ({_nextOneByOne + 1} of {ticked.Count})" : "One at a time on this PC";
        SetStatus(error ?? $"{row.Name}'s chat is open - press Send in WhatsApp, then click for the next customer.", bad: error is not null);
    }

    private void SetStatus(string text, bool bad)
    {
        _status.Text = text;
        _status.Foreground = bad ? Brush("DangerDeep", "#B42318") : Brush("InkMuted", "#64748B");
    }

    /// <summary>
    /// Looks up a brush in the application resources by key. If the key is missing or is not a
    /// brush, it parses the given hex colour instead.
    /// </summary>
    private static IBrush Brush(string key, string fallback) =>
        (Application.Current?.TryGetResource(key, null, out var value) == true ? value as IBrush : null)
        ?? new SolidColorBrush(Color.Parse(fallback));
}
