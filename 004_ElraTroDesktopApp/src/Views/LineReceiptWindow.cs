/*
 * Shows one line receipt in a modal window and rebuilds its whole content from the view model
 * whenever the receipt, error, result text or busy flag changes. ShowAsync starts the load and
 * opens the dialog together, so the window first draws a progress bar and then redraws when the
 * data arrives. Render lays out the header, the info fields, the status banners and one row per
 * line, then adds the action buttons allowed by the status and the view model's permission flags.
 * Hand-over and cancel each open a small modal form, and the view model is called only after that
 * form is confirmed.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.RouteCollections;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Opens a line receipt: its lines, the phone on each, SMS / WhatsApp buttons, and Print.
/// </summary>
public sealed class LineReceiptWindow : Window
{
    /// <summary>
    /// Owns no data of its own; every redraw reads Receipt, ErrorMessage, ResultText, IsBusy and
    /// the permission flags from here.
    /// </summary>
    private readonly LineReceiptDetailViewModel _vm;
    /// <summary>
    /// Set only by the caller of ShowAsync, and used to show the posted-voucher banner once.
    /// </summary>
    private readonly bool _justCreated;
    /// <summary>
    /// Cleared and refilled on every Render, so nothing added here outside Render survives a
    /// redraw.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 10 };
    /// <summary>
    /// Docked at the bottom so the buttons stay visible while the body scrolls.
    /// </summary>
    private readonly WrapPanel _actions = new() { HorizontalAlignment = HorizontalAlignment.Right };

    private LineReceiptWindow(LineReceiptDetailViewModel vm, bool justCreated)
    {
        _vm = vm;
        _justCreated = justCreated;
        Title = "Line receipt";
        Width = 860; Height = 640; MinWidth = 560; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(_actions, Dock.Bottom); _actions.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(_actions);
        panel.Children.Add(new ScrollViewer { Content = _body });
        Content = panel;
        // Escape is ignored while the view model is busy, so a running operation cannot be closed
        // away.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && !_vm.IsBusy) Close(); };

        // A redraw is triggered on each change event, so a busy flag going on and off causes two
        // full rebuilds.
        _vm.PropertyChanged += (_, e) =>
        {
            // Only these four properties affect what Render draws; changes to any other property
            // are ignored.
            if (e.PropertyName is nameof(LineReceiptDetailViewModel.Receipt)
                or nameof(LineReceiptDetailViewModel.ErrorMessage)
                or nameof(LineReceiptDetailViewModel.ResultText)
                or nameof(LineReceiptDetailViewModel.IsBusy))
            {
                Render();
            }
        };
    }

    /// <summary>
    /// The load is started before ShowDialog and awaited only after it, so loading runs while the
    /// dialog is already on screen; the method returns only when the window closes and the load has
    /// finished.
    /// </summary>
    public static async Task ShowAsync(Window owner, LineReceiptDetailViewModel vm, Guid id, bool justCreated = false)
    {
        var window = new LineReceiptWindow(vm, justCreated);
        // Drawn once before loading, when Receipt may still be null, so the window opens with the
        // progress bar or error state rather than empty.
        window.Render();
        var load = vm.LoadAsync(id);
        var shown = window.ShowDialog(owner);
        await load;
        await shown;
    }

    // --------------------------------------------------------------- drawing helpers

    private static IBrush Muted => new SolidColorBrush(Color.Parse("#6B7A90"));
    /// <summary>
    /// Each access builds a new brush, so every call hands out its own instance.
    /// </summary>
    private static IBrush Bad => new SolidColorBrush(Color.Parse("#C62828"));
    private static IBrush Good => new SolidColorBrush(Color.Parse("#2E7D32"));
    private static IBrush Warn => new SolidColorBrush(Color.Parse("#B26A00"));

    private static Button Btn(string text, bool primary = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 5), Margin = new Thickness(6, 0, 0, 6) };
        if (primary) b.Classes.Add("primary");
        return b;
    }

    /// <summary>
    /// Text helper with wrapping on; a null color leaves the Foreground value null.
    /// </summary>
    private static TextBlock T(string text, double size = 13, IBrush? color = null,
        FontWeight weight = FontWeight.Normal) =>
        new() { Text = text, FontSize = size, Foreground = color, FontWeight = weight, TextWrapping = TextWrapping.Wrap };

    // --------------------------------------------------------------- render

    private void Render()
    {
        // Both panels are emptied first, so old buttons and their click handlers are dropped along
        // with them.
        _body.Children.Clear();
        _actions.Children.Clear();
        var r = _vm.Receipt;

        if (r is null)
        {
            // With no receipt, an error message replaces the progress bar, and Close is the only
            // action offered.
            _body.Children.Add(_vm.ErrorMessage is null
                ? new ProgressBar { IsIndeterminate = true, Height = 4 }
                : T(_vm.ErrorMessage, 13, Bad));
            var close = Btn("Close");
            close.Click += (_, _) => Close();
            _actions.Children.Add(close);
            return;
        }

        Title = $"Line receipt {r.Number} - {RouteCollectionPrint.StatusLabel(r.Status)}";
        _body.Children.Add(T($"Line receipt {r.Number}  ·  {RouteCollectionPrint.StatusLabel(r.Status)}",
            18, weight: FontWeight.Bold));

        // Shown only when the window was opened for a receipt just created and its status is still
        // "Collected".
        if (_justCreated && r.Status == "Collected")
        {
            _body.Children.Add(Panel(
                $"✔ Cash receipt {r.ReceiptVoucherNumber} posted for Rs. {RouteCollectionRules.Money(r.TotalAmount)} " +
                $"from {r.CustomerCount} customer(s). " +
                "Send the customers a confirmation, print the slip, and hand the cash over to the office.",
                Good));
        }

        var info = new WrapPanel();
        // Each field is a fixed-width label-over-value block, so the WrapPanel flows them into as
        // many columns as the window width allows.
        void Field(string label, string value)
        {
            info.Children.Add(new StackPanel
            {
                Width = 190, Margin = new Thickness(0, 0, 8, 6),
                Children = { T(label, 11, Muted), T(value, 13, weight: FontWeight.SemiBold) },
            });
        }
        Field("Date", r.CollectionDate.ToString("dd-MM-yyyy"));
        Field("Receipt voucher", r.ReceiptVoucherNumber ?? "-");
        Field("Route", r.RouteName ?? "-");
        Field("Load sheet", r.LoadSheetNumber ?? "-");
        // The phone is appended after a separator only when it is not blank.
        Field("Collected by", r.CollectorName + (string.IsNullOrWhiteSpace(r.CollectorPhone) ? string.Empty : $" · {r.CollectorPhone}"));
        Field("Cash account", r.CashLedgerName ?? "-");
        Field("Customers", r.CustomerCount.ToString());
        Field("Total received", "Rs. " + RouteCollectionRules.Money(r.TotalAmount));
        _body.Children.Add(info);

        // The banner uses Good only when the handed-over amount equals the total; a missing amount
        // is printed as Money(0) and, since it cannot equal the total, gets Warn.
        if (r.HandedOverAtUtc is { } at)
            _body.Children.Add(Panel(
                $"Handed over to {r.HandedOverTo}: Rs. {RouteCollectionRules.Money(r.HandedOverAmount ?? 0)} on {at.ToLocalTime():dd-MM-yyyy HH:mm}"
                + (string.IsNullOrWhiteSpace(r.HandOverNote) ? string.Empty : $" - {r.HandOverNote}"),
                r.HandedOverAmount == r.TotalAmount ? Good : Warn));
        if (r.Status == "Cancelled")
            _body.Children.Add(Panel(
                "Cancelled" + (string.IsNullOrWhiteSpace(r.CancelReason) ? string.Empty : $": {r.CancelReason}")
                + ". Its receipt voucher is cancelled, so the bills are due again.", Bad));
        if (!string.IsNullOrWhiteSpace(r.Remarks))
            _body.Children.Add(T("Remarks: " + r.Remarks, 12, Muted));

        // Any status other than "Cancelled" counts as open; open receipts get the per-line
        // WhatsApp buttons and the bulk SMS / WhatsApp actions.
        var open = r.Status != "Cancelled";
        foreach (var line in r.Lines)
            _body.Children.Add(LineRow(line, open));

        if (_vm.ResultText is not null)
            _body.Children.Add(Panel(_vm.ResultText, _vm.ResultText.Contains('•') ? Warn : Good));
        if (_vm.ErrorMessage is not null)
            _body.Children.Add(T(_vm.ErrorMessage, 13, Bad));

        var print = Btn("🖨 Print slip");
        print.Click += (_, _) => Print(r);
        _actions.Children.Add(print);

        if (open)
        {
            var sms = Btn("✉ SMS all");
            sms.Click += async (_, _) => await _vm.NotifyAsync("sms");
            var wa = Btn("💬 WhatsApp all");
            wa.Click += async (_, _) => await _vm.NotifyAsync("whatsapp");
            // The bulk buttons are disabled while busy, and because IsBusy changes trigger a
            // redraw they come back enabled afterwards.
            sms.IsEnabled = wa.IsEnabled = !_vm.IsBusy;
            _actions.Children.Add(sms);
            _actions.Children.Add(wa);
        }
        // Cancel and hand-over appear only for "Collected"; CanCancel and CanHandOver then decide
        // each one, and without hand-over rights a hint text takes its place.
        if (r.Status == "Collected")
        {
            var cancel = Btn("Cancel…");
            cancel.Foreground = Bad;
            cancel.Click += async (_, _) => await CancelAsync();
            var handover = Btn("🤝 Hand over to office…", primary: true);
            handover.Click += async (_, _) => await HandOverAsync(r);
            cancel.IsEnabled = handover.IsEnabled = !_vm.IsBusy;
            if (_vm.CanCancel) _actions.Children.Add(cancel);
            if (_vm.CanHandOver) _actions.Children.Add(handover);
            else _actions.Children.Add(new TextBlock
            {
                Text = "Hand the cash to the cashier / accountant - they mark it received.",
                VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray, Margin = new Thickness(8, 0),
            });
        }
        // Close is always the last action, so it ends up on the far right of the wrap panel.
        var closeBtn = Btn("Close (Esc)");
        closeBtn.Click += (_, _) => Close();
        _actions.Children.Add(closeBtn);
    }

    private static Border Panel(string text, IBrush color) => new()
    {
        BorderBrush = color, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
        Padding = new Thickness(10, 6),
        Child = new TextBlock { Text = text, Foreground = color, TextWrapping = TextWrapping.Wrap },
    };

    private Control LineRow(RouteCollectionLineDto l, bool open)
    {
        // Each allocation is labelled by its invoice number or, when that is null, its bill
        // reference, followed by its amount in brackets.
        var bills = string.Join(", ", l.Allocations.Select(a => (a.InvoiceNumber ?? a.BillReference) + " (" + RouteCollectionRules.Money(a.Amount) + ")"));
        // The separator goes in only when bill labels came before it, so a line that is wholly on
        // account reads just "on account …".
        if (l.OnAccount > 0) bills += (bills.Length > 0 ? " · " : string.Empty) + "on account " + RouteCollectionRules.Money(l.OnAccount);
        // Each flag is set by its own timestamp being present; if neither is set, the row shows an
        // empty text.
        var sms = (l.SmsSentAtUtc.HasValue ? "✉ SMS sent  " : string.Empty)
                  + (l.WhatsAppSentAtUtc.HasValue ? "💬 WhatsApp sent" : string.Empty);

        var left = new StackPanel
        {
            Children =
            {
                T(l.Name, 13, weight: FontWeight.SemiBold),
                T((string.IsNullOrWhiteSpace(l.Phone) ? "No phone" : l.Phone) + (bills.Length > 0 ? " · " + bills : string.Empty),
                    11, Muted),
                T(sms, 11, Good),
            },
        };
        var right = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12, 0),
            Children =
            {
                T("Rs. " + RouteCollectionRules.Money(l.Amount), 13, weight: FontWeight.Bold),
                T("Balance " + RouteCollectionRules.Money(l.BalanceAfter), 11, Muted),
            },
        };

        // The name column stretches, and the amount and optional WhatsApp button take only the
        // width they need; left sits in column 0 by default.
        var panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
        };
        right.SetValue(Grid.ColumnProperty, 1);
        panel.Children.Add(left);
        panel.Children.Add(right);

        // The per-line button needs both an open receipt and a phone that is not blank, and that
        // check is what lets the null-forgiving Phone! below hold.
        if (open && !string.IsNullOrWhiteSpace(l.Phone))
        {
            var wa = new Button { Content = "💬", Padding = new Thickness(8, 4), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(wa, "Open WhatsApp on this computer with the message for " + l.Name);
            wa.Click += (_, _) => OpenWhatsApp(l.Phone!, _vm.Message(l));
            wa.SetValue(Grid.ColumnProperty, 2);
            panel.Children.Add(wa);
        }

        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#D0D7E2")), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 4),
            Child = panel,
        };
    }

    /// <summary>
    /// The wa.me link for a phone number: 10 digits get the India code, and the message is URL-encoded.
    /// </summary>
    internal static string WhatsAppLink(string phone, string message)
    {
        // Spaces, dashes, brackets and a leading plus are all stripped. For example, "0" followed
        // by ten digits loses the 0 and gains the prefix, while twelve-digit or other-length
        // numbers are left unchanged.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 10) digits = "91" + digits;
        else if (digits.Length == 11 && digits.StartsWith('0')) digits = "91" + digits[1..];
        return $"https://wa.me/{digits}?text={Uri.EscapeDataString(message)}";
    }

    private static void OpenWhatsApp(string phone, string message)
    {
        // The link is handed to the shell to open; any exception from the launch is discarded, so
        // nothing is reported to the user.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WhatsAppLink(phone, message)) { UseShellExecute = true }); }
        catch { }
    }

    private void Print(RouteCollectionDto r)
    {
        var title = "Line receipt " + r.Number;
        // The slip HTML is written to a file first, because both paths below work from a file
        // path.
        var path = VoucherPrinter.WriteHtml(title, _vm.SlipHtml());
        var sink = ElraTro.Desktop.App.Infrastructure.PrintPreviewService.Current;
        // When a print preview service is present the job goes there; otherwise the HTML file is
        // opened with the shell and any launch error is discarded.
        if (sink is not null)
            sink.Show(new PrintJob(title, path, new ElraTro.Desktop.Core.Printing.PrintProfile { Document = "Report" },
                null, (8.27, 11.69, 0.4724409448818898), null), false);
        else
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    // --------------------------------------------------------------- dialogs

    private async Task HandOverAsync(RouteCollectionDto r)
    {
        var receivedBy = new TextBox { Watermark = "Office cashier's name", MaxLength = 100 };
        // The amount is pre-filled with the total in invariant format, e.g. 1500.50 becomes
        // "1500.5", so an unchanged field matches the receipt.
        var amount = new TextBox { Text = r.TotalAmount.ToString("0.##", CultureInfo.InvariantCulture), Width = 160 };
        var note = new TextBox { Watermark = "Note (optional)", MaxLength = 500 };
        var diff = T("Matches the receipt", 11, Good);
        amount.TextChanged += (_, _) =>
        {
            // The difference is rounded to two places before comparing, e.g. total 1500 and entry
            // 1450.5 give -49.5, shown as "Short by Rs." with Money(49.5) in the Warn brush.
            var entered = LineReceiptCustomerRow.ParseAmount(amount.Text) - r.TotalAmount;
            entered = Math.Round(entered, 2, MidpointRounding.AwayFromZero);
            diff.Text = entered == 0 ? "Matches the receipt"
                : entered < 0 ? "Short by Rs. " + RouteCollectionRules.Money(-entered) : "Excess Rs. " + RouteCollectionRules.Money(entered);
            diff.Foreground = entered == 0 ? Good : Warn;
        };
        // Set only by a valid Confirm; Back or closing the window leaves it false, and then
        // nothing is sent.
        var ok = false;

        var dialog = new Window { Title = "Hand the cash over to the office", Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var msg = T("", 12, Bad);
        var save = Btn("Confirm hand-over", primary: true);
        var cancel = Btn("Back");
        save.Click += (_, _) =>
        {
            // Only blankness is checked here; the amount text is parsed only after the dialog
            // closes.
            if (string.IsNullOrWhiteSpace(receivedBy.Text)) { msg.Text = "Enter who received the cash."; return; }
            if (string.IsNullOrWhiteSpace(amount.Text)) { msg.Text = "Enter the cash counted."; return; }
            ok = true;
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 8,
            Children =
            {
                T("Received by (office) *", 11, Muted), receivedBy,
                T("Cash counted", 11, Muted), amount,
                diff,
                T("Note", 11, Muted), note,
                msg,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, save },
                },
            },
        };

        await dialog.ShowDialog(this);
        // The amount is parsed again from the final text, not taken from the live difference
        // label, and the note is passed as typed.
        if (ok) await _vm.HandOverAsync(receivedBy.Text ?? string.Empty, LineReceiptCustomerRow.ParseAmount(amount.Text), note.Text);
    }

    private async Task CancelAsync()
    {
        // The reason is the only input and must not be blank before Confirm will close the form.
        var reason = new TextBox { Watermark = "Reason", MaxLength = 500 };
        var ok = false;

        var dialog = new Window { Title = "Cancel this line receipt", Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var msg = T("", 12, Bad);
        var save = Btn("Cancel line receipt", primary: true);
        var cancel = Btn("Back");
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(reason.Text)) { msg.Text = "Enter why it is cancelled."; return; }
            ok = true;
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 8,
            Children =
            {
                T("Its receipt voucher " + _vm.Receipt?.ReceiptVoucherNumber + " is cancelled too, and the customers' bills become due again.", 12),
                reason,
                msg,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, save },
                },
            },
        };

        await dialog.ShowDialog(this);
        // The view model is called only after a confirmed close; its busy and result changes then
        // redraw the main window.
        if (ok) await _vm.CancelAsync(reason.Text ?? string.Empty);
    }
}
