/*
 * Builds a GST correction dialog in code. It either previews a list of automatic changes for a
 * yes/no answer, or collects corrections for one invoice (buyer state, GSTIN, party-ledger update,
 * item HSN and rate) and sends them to the compliance API. Both public entry points build the
 * window through the private constructor, fill the shared body panel and attach their own Save
 * handler. They then await ShowModalAsync and read the outcome from _confirmed or _result, which
 * Save sets before closing. Invalid input is reported in the error line and the window stays open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Compliance.Gstr1Fix;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Shared.Constants;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// GST Compliance fixer window: type the corrected value for each invalid field of an invoice
/// (place of supply, buyer GSTIN and/or party-ledger correction) and save.
/// One window type, two header texts — laid out in code.
/// </summary>
public sealed class Gstr1FixWindow : Window
{
    /// <summary>
    /// Scrolling panel that each entry point fills with its own rows; the frame around it stays the
    /// same for both.
    /// </summary>
    private readonly StackPanel _body;
    private readonly TextBlock _error;
    private readonly Button _save;
    /// <summary>
    /// Set only after ApplyGstr1FixesAsync returns, so Cancel, Escape, closing the window or a
    /// failed save all leave it null.
    /// </summary>
    private GstFixResultDto? _result;
    /// <summary>
    /// Becomes true only through the preview's Save button; any other way of closing leaves it
    /// false.
    /// </summary>
    private bool _confirmed;

    /// <summary>
    /// Docking order matters: buttons are added first so they sit at the very bottom, the error
    /// line docks just above them, and the ScrollViewer, added last, fills the space that is left.
    /// </summary>
    private Gstr1FixWindow(string title, string saveText)
    {
        Title = title;
        Width = 640;
        // The height follows the content up to MaxHeight 720, after which the ScrollViewer scrolls
        // the body instead of the window growing.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("Paper", "#F4F6F9");

        _body = new StackPanel { Spacing = 10 };
        _error = new TextBlock { Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#B91C1C")), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _save = new Button { Content = saveText };
        _save.Classes.Add("primary");
        var cancel = new Button { Content = "Cancel   Esc" };
        cancel.Click += (_, _) => Close();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        buttons.Children.Add(_save);
        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_error, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(_error);
        root.Children.Add(new ScrollViewer { Content = _body, Margin = new Thickness(0, 0, 0, 12) });
        Content = root;
        // Escape behaves like Cancel; marking it handled keeps the key from reaching other
        // handlers.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { Close(); e.Handled = true; } };
    }

    /// <summary>
    /// Returns the desktop main window, or null when the app is not running with a classic desktop
    /// lifetime.
    /// </summary>
    private static Window? Owner() => (Avalonia.Application.Current?.ApplicationLifetime
        as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// With an owner the dialog is modal and awaited directly. Without one, the window is shown
    /// non-modally and the method waits on Closed through a TaskCompletionSource, so callers read
    /// the result fields only after the window has closed.
    /// </summary>
    private async Task ShowModalAsync()
    {
        var owner = Owner();
        if (owner is not null) { await ShowDialog(owner); return; }
        Show();
        var done = new TaskCompletionSource();
        Closed += (_, _) => done.TrySetResult();
        await done.Task;
    }

    private static TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Brush("InkMuted", "#6B7A90"), TextWrapping = TextWrapping.Wrap
    };

    /// <summary>"Auto-fix" preview of what will be written — same modal, plain messages, one Save button.</summary>
    public static async Task<bool> ConfirmAutoFixAsync(IReadOnlyList<string> changes)
    {
        // The count goes into the title, e.g. three changes give "Auto-fix 3 GST gap(s)?".
        var w = new Gstr1FixWindow($"Auto-fix {changes.Count} GST gap(s)?", "Apply fixes");
        w._body.Children.Add(new TextBlock { Text = "These values are saved on the invoices (and their party ledgers) and item masters:", TextWrapping = TextWrapping.Wrap });
        foreach (var change in changes) w._body.Children.Add(new TextBlock { Text = "•  " + change, TextWrapping = TextWrapping.Wrap });
        // Save only records consent and closes; nothing is written here, and the caller acts on
        // the returned true.
        w._save.Click += (_, _) => { w._confirmed = true; w.Close(); };
        await w.ShowModalAsync();
        return w._confirmed;
    }

    /// <summary>Fix one invoice. Null when Cancel was pressed.</summary>
    public static async Task<GstFixResultDto?> FixAsync(IElraTroClient client, Guid companyId, Gstr1ExceptionDto exception)
    {
        // The flags on the fix data decide which sections are added, so a section missing from the
        // window means that field is not editable.
        var f = exception.Fix;
        var w = new Gstr1FixWindow($"Fix {exception.VoucherNumber} · {exception.PartyName}", "Save fixes");

        AutoCompleteBox? stateBox = null;
        // For the default text, a suggested state wins over the state already on the invoice, and
        // the box is empty when neither exists.
        if (f.NeedsState || f.StateMismatch)
        {
            w._body.Children.Add(new TextBlock { Text = "Place of Supply (buyer state)", FontWeight = FontWeight.SemiBold });
            stateBox = new AutoCompleteBox
            {
                ItemsSource = StateNames,
                FilterMode = AutoCompleteFilterMode.Contains,
                Text = f.SuggestedState ?? f.CurrentState ?? string.Empty,
                Watermark = "Type to search the state",
                MinimumPrefixLength = 1
            };
            w._body.Children.Add(stateBox);
            // The caption explains why the field is shown, naming both states when they disagree.
            w._body.Children.Add(Caption(
                f.StateMismatch ? $"Invoice says {f.CurrentState ?? "-"}, but the buyer's GSTIN belongs to {f.SuggestedState ?? "another state"}."
                : "No state on the invoice or the party ledger - needed for the tax split and Place of Supply."));
        }

        TextBox? gstinBox = null;
        if (f.InvalidGstin)
        {
            w._body.Children.Add(new TextBlock { Text = "Buyer GSTIN", FontWeight = FontWeight.SemiBold });
            // MaxLength 20 leaves room for pasted values with spaces or dashes; Save checks the
            // format on the letters-and-digits-only form.
            gstinBox = new TextBox
            {
                Text = f.SuggestedGstin ?? f.CurrentGstin ?? string.Empty,
                MaxLength = 20,
                Watermark = "15 characters, e.g. 27AAAAA0000A1Z5"
            };
            w._body.Children.Add(gstinBox);
            w._body.Children.Add(Caption(f.SuggestedGstin is not null
                ? "Spaces / dashes removed from the GSTIN on file."
                : "On file: " + (f.CurrentGstin ?? "-")));
        }

        CheckBox? ledgerBox = null;
        // The ledger option appears only when a state or GSTIN field is shown and a party ledger
        // is linked; it starts checked.
        if ((f.NeedsState || f.StateMismatch || f.InvalidGstin) && f.PartyLedgerId is not null)
        {
            ledgerBox = new CheckBox { IsChecked = true, Content = $"Also correct the party ledger \"{f.PartyLedgerName ?? exception.PartyName}\" (future invoices)" };
            w._body.Children.Add(ledgerBox);
        }

        // Keeps each item with its editors so Save can read them back; a null editor means that
        // field was not offered.
        var itemBoxes = new List<(Gstr1ItemFixDto Item, TextBox? Hsn, ComboBox? Rate)>();
        if (f.Items.Count > 0)
        {
            w._body.Children.Add(new TextBlock { Text = "Items (saved on the item master)", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
            foreach (var item in f.Items)
            {
                // Columns: item name takes the remaining width, HSN 180 and rate 140.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,180,140"), Margin = new Thickness(0, 2) };
                row.Children.Add(new TextBlock
                {
                    Text = item.Name, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                });
                TextBox? hsnBox = null;
                ComboBox? rateBox = null;
                if (item.NeedsHsn)
                {
                    // An HSN already on the item is shown before the suggested one.
                    hsnBox = new TextBox { Text = item.HsnCode ?? item.SuggestedHsn ?? string.Empty, Watermark = "HSN / SAC", MaxLength = 8, Margin = new Thickness(8, 0, 0, 0) };
                    // Hint at the suggested HSN when one is known - a guide only.
                    if (item.SuggestedHsn is not null) ToolTip.SetTip(hsnBox, $"Suggested: {item.SuggestedHsn} (same name / group)");
                    Grid.SetColumn(hsnBox, 1);
                    row.Children.Add(hsnBox);
                }
                if (item.InvalidRate)
                {
                    // Labels are PortalRates formatted to at most two decimals, e.g. 0.25 gives
                    // "0.25%" and 18 gives "18%". The list order matches PortalRates, so
                    // SelectedIndex maps straight back to the rate. The placeholder shows a
                    // missing rate as 0%.
                    rateBox = new ComboBox
                    {
                        ItemsSource = PortalRates.Select(r => $"{r:0.##}%").ToList(),
                        PlaceholderText = $"{item.GstRatePercent.GetValueOrDefault():0.##}% invalid",
                        Margin = new Thickness(8, 0, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    Grid.SetColumn(rateBox, 2);
                    row.Children.Add(rateBox);
                }
                w._body.Children.Add(row);
                itemBoxes.Add((item, hsnBox, rateBox));
            }
        }

        // These captions are notices only and add nothing to the saved input.
        if (f.AmountMismatch)
            w._body.Children.Add(Caption("⚠ The invoice total does not match its items plus tax - open the invoice itself to correct the amounts."));
        if (f.DocNumberAutoCorrected)
            w._body.Children.Add(Caption("The invoice number is corrected automatically in the portal JSON - nothing to do here."));

        // Checks every field first, collects all messages at once, then makes one API call for the
        // voucher and all items.
        w._save.Click += async (_, _) =>
        {
            w._error.IsVisible = false;
            var errors = new List<string>();
            var state = stateBox?.Text?.Trim();
            // An empty state means "leave unchanged"; a typed value must match a list name,
            // ignoring case.
            if (!string.IsNullOrEmpty(state) && !StateNames.Contains(state, StringComparer.OrdinalIgnoreCase))
                errors.Add($"'{state}' is not a GST state - pick one from the list.");
            var gstin = gstinBox?.Text?.Trim();
            if (!string.IsNullOrEmpty(gstin) && !GstStateCodes.IsValidGstinFormat(new string(gstin.Where(char.IsLetterOrDigit).ToArray())))
                errors.Add("The GSTIN must be 15 characters, e.g. 27AAAAA0000A1Z5.");

            var items = new List<GstItemFixInput>();
            foreach (var (item, hsnBox, rateBox) in itemBoxes)
            {
                var hsn = hsnBox?.Text?.Trim();
                // An HSN must be all digits with length 4, 6 or 8, e.g. "8517" and "85171300" pass
                // while "85171" fails.
                if (!string.IsNullOrEmpty(hsn) && (hsn.Length is not (4 or 6 or 8) || !hsn.All(char.IsDigit)))
                    errors.Add($"{item.Name}: HSN must be 4, 6 or 8 digits.");
                // A SelectedIndex of -1 (nothing picked) or a missing combo gives a null rate.
                decimal? rate = rateBox?.SelectedIndex is >= 0 ? PortalRates[rateBox!.SelectedIndex] : null;
                // An item is sent only when at least one of its fields was filled.
                if (!string.IsNullOrEmpty(hsn) || rate is not null)
                    items.Add(new GstItemFixInput(item.StockItemId, string.IsNullOrEmpty(hsn) ? null : hsn, rate));
            }

            var vouchers = new List<GstVoucherFixInput>();
            // At most one voucher entry is built; the ledger flag is true only when the checkbox
            // exists and is checked.
            if (!string.IsNullOrEmpty(state) || !string.IsNullOrEmpty(gstin))
                vouchers.Add(new GstVoucherFixInput(
                    exception.VoucherId,
                    string.IsNullOrEmpty(state) ? null : state,
                    string.IsNullOrEmpty(gstin) ? null : gstin,
                    ledgerBox?.IsChecked == true));

            // The "nothing entered" message is added only when there are no other errors, so it
            // does not hide real ones.
            if (errors.Count == 0 && vouchers.Count == 0 && items.Count == 0)
                errors.Add("Enter at least one value to fix.");
            if (errors.Count > 0)
            {
                w._error.Text = string.Join("\n", errors);
                w._error.IsVisible = true;
                return;
            }

            try
            {
                // Save is disabled during the call so it cannot be submitted twice; finally turns
                // it back on, so a failed save can be retried.
                w._save.IsEnabled = false;
                w._result = await client.Compliance.ApplyGstr1FixesAsync(companyId, vouchers, items);
                w.Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open with a readable message and _result keeps its
                // earlier value.
                w._error.Text = ErpApi.Friendly(ex);
                w._error.IsVisible = true;
            }
            finally { w._save.IsEnabled = true; }
        };

        // Returns null unless a save succeeded before the window closed.
        await w.ShowModalAsync();
        return w._result;
    }

    /// <summary>State names for the place-of-supply list.</summary>
    public static IReadOnlyList<string> StateNames { get; } =
        GstStateCodes.ByCode.Values.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>GST rates offered for an invalid item rate.</summary>
    private static readonly decimal[] PortalRates = { 0m, 0.1m, 0.25m, 1m, 1.5m, 3m, 5m, 6m, 7.5m, 12m, 18m, 28m, 40m };

    /// <summary>
    /// Uses the app's theme brush for the key when it exists and is a brush; otherwise parses the
    /// fallback colour.
    /// </summary>
    private static IBrush Brush(string key, string fallback)
        => (Avalonia.Application.Current?.TryGetResource(key, null, out var r) == true && r is IBrush b) ? b
           : new SolidColorBrush(Avalonia.Media.Color.Parse(fallback));
}
