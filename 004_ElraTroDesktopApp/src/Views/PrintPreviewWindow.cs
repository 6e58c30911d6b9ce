/*
 * Shows an HTML print job in an embedded web view, with a toolbar for choosing the printer and the
 * number of copies. It then prints the job in one of two ways: receipts go through the job's
 * raw-print delegate, and pages go through the web view. In print-now mode the window is placed
 * off screen and printing starts as soon as the page loads. It also starts if the web view fails
 * on a receipt. The window is brought into view only when a print fails or no attempt finishes
 * within 30 seconds. Web view events are posted to the UI thread, `_busy` stops overlapping
 * prints, and each result goes to the status bar and to the caller's report callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Core.Printing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The on-screen print preview.
///
///  - The page is shown as it prints and is printed through the web view; receipts are
///    printed straight to the receipt printer.
///  - The printer is chosen from the Windows printer list.
///    'Print dialog' opens the standard Windows print dialog for other settings.
///  - A receipt whose preview fails is still printed to the receipt printer, so a
///    bill is never lost.
/// </summary>
public sealed class PrintPreviewWindow : Window
{
    /// <summary>
    /// Supplies the HTML file, the printer profile, the optional raw-print delegate, the share
    /// request and an optional explicit page size with margin.
    /// </summary>
    private readonly PrintJob _job;
    /// <summary>
    /// When true, the window opens off screen, prints without user input, and closes itself after a
    /// successful print.
    /// </summary>
    private readonly bool _printNow;
    /// <summary>
    /// Receives a message and an error flag after each print or browser fallback; every call uses
    /// `?.`, so a null callback is tolerated.
    /// </summary>
    private readonly Action<string, bool> _report;
    private readonly WebPreviewHost _web = new();
    private readonly ComboBox _printers;
    private readonly NumericUpDown _copies;
    private readonly Button _print;
    private readonly Button _dialog;
    private readonly TextBlock _status = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
    };
    private readonly Border _statusBar = new() { Padding = new Thickness(16, 7) };
    /// <summary>
    /// Set once the web view reports a failure; after that, page jobs are opened in the browser
    /// instead of printing through the web view.
    /// </summary>
    private bool _webFailed;
    /// <summary>
    /// Guards `PrintAsync` against re-entry from the button, Ctrl+P and the automatic print-now
    /// calls.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set after any print attempt completes, whether it succeeded or failed; the 30-second timer
    /// in `Open` checks it.
    /// </summary>
    private bool _done;
    /// <summary>
    /// A placeholder entry in the printer list; `ChosenPrinter` maps it back to null, meaning the
    /// Windows default.
    /// </summary>
    private const string DefaultPrinterLabel = "(Windows default printer)";

    public PrintPreviewWindow(PrintJob job, bool printNow, Action<string, bool> report)
    {
        _job = job;
        _printNow = printNow;
        _report = report;

        Title = job.Title + " - Print preview";
        // Text printers are sized by column count, for example 32 columns gives 500, 40 gives 620
        // and 80 gives 1000; page printers always get 1000.
        Width = job.Profile.IsTextPrinter
            ? job.Profile.Columns <= 32 ? 500 : job.Profile.Columns <= 48 ? 620 : 1000
            : 1000;
        Height = job.Profile.IsTextPrinter && job.Profile.Columns <= 48 ? 760 : 820;
        MinWidth = 460;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("Paper", "#F4F6F9");

        // ---------------------------------------------------------------- toolbar

        var printers = new List<string> { DefaultPrinterLabel };
        var installed = InstalledPrinters.List();
        printers.AddRange(installed);
        if (!string.IsNullOrWhiteSpace(job.Profile.PrinterName) && !printers.Contains(job.Profile.PrinterName))
        {
            // a printer this PC does not know right now - still show it, selected, so we do not
            // silently print somewhere else
            printers.Add(job.Profile.PrinterName);
        }

        _printers = new ComboBox
        {
            ItemsSource = printers,
            MinWidth = 230,
            VerticalAlignment = VerticalAlignment.Center
        };
        // An empty profile printer selects the placeholder; otherwise the profile name is
        // selected, and it is always present because of the append above.
        _printers.SelectedItem = string.IsNullOrWhiteSpace(job.Profile.PrinterName)
            ? DefaultPrinterLabel
            : job.Profile.PrinterName;

        _copies = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 99,
            Increment = 1,
            FormatString = "0",
            Width = 110,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Out-of-range profile values are pulled into the spinner's range, for example 0 becomes 1
        // and 150 becomes 99.
        _copies.Value = Math.Clamp(job.Profile.Copies, 1, 99);

        _print = new Button { Content = "Print   Ctrl+P" };
        _print.Classes.Add("primary");
        // The task is discarded; `PrintAsync` shows its own outcome in the status bar.
        _print.Click += (_, _) => _ = PrintAsync();

        _dialog = new Button { Content = "Print dialog..." };
        // receipts print straight to the receipt printer, so the dialog is only offered for pages
        _dialog.IsVisible = job.RawPrint == null;
        ToolTip.SetTip(_dialog, "Windows print dialog: other printer settings, page range, or Save as PDF");
        _dialog.Click += (_, _) =>
        {
            // A false return is treated as the preview not yet being ready for the dialog.
            if (!_web.ShowPrintDialog())
            {
                SetStatus("The preview is not ready yet.", true);
            }
        };

        var open = new Button { Content = "Open in browser" };
        open.Classes.Add("secondary");
        ToolTip.SetTip(open, "Open the page in the web browser (Save as PDF, e-mail)");
        open.Click += (_, _) => OpenInBrowser();

        var close = new Button { Content = "Close   Esc" };
        close.Classes.Add("secondary");
        close.Click += (_, _) => Close();

        _dialog.Classes.Add("secondary");

        // WhatsApp / SMS - only when this is a printed document with a party to send it to
        // (bill, voucher, sales return - not a report)
        var send = new Button { Content = "WhatsApp / SMS" };
        // Shown only when the job carries a share request and a share service instance exists.
        send.IsVisible = job.Share != null && ShareService.Current != null;
        send.Classes.Add("secondary");
        ToolTip.SetTip(send, "Send this document to the customer on WhatsApp (with the PDF) or by SMS (Alt+W)");
        send.Click += (_, _) => OpenShare();

        var title = new TextBlock
        {
            Text = job.Title,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var subtitle = new TextBlock
        {
            Text = job.Profile.IsTextPrinter ? $"{job.Profile.Columns}-column printer" : $"{job.Profile.Paper.Item1} paper",
            Foreground = Brush("BrandTeal", "#02BCCE"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };

        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        titleRow.Children.Add(title);
        Grid.SetColumn(subtitle, 1);
        titleRow.Children.Add(subtitle);
        Grid.SetColumn(close, 2);
        close.Margin = new Thickness(12, 0, 0, 0);
        titleRow.Children.Add(close);

        var controlsRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // Hidden controls such as `_dialog` and `send` stay in the panel but take no space while
        // invisible.
        foreach (var control in new Control[] { Label("Printer"), _printers, Label("Copies"), _copies, _print, _dialog, send, open })
        {
            control.Margin = new Thickness(0, 2, 8, 2);
            controlsRow.Children.Add(control);
        }

        var toolbar = new Border
        {
            Background = Brush("BrandNavy", "#0B1B3A"),
            Padding = new Thickness(16, 10),
            Child = new StackPanel { Children = { titleRow, controlsRow } }
        };

        _statusBar.Child = _status;
        SetStatus(printNow ? "Printing..." : "Loading the preview...", false);

        // The toolbar and status bar dock to the top in order; the last child, the web view, fills
        // the rest.
        var dock = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_statusBar, Dock.Top);
        dock.Children.Add(toolbar);
        dock.Children.Add(_statusBar);

        // ---------------------------------------------------------------- preview

        dock.Children.Add(new Border { Margin = new Thickness(0), Child = _web });
        Content = dock;

        // Both handlers touch controls, so they are posted to the UI thread in case the events are
        // raised elsewhere.
        _web.Failed += msg => Dispatcher.UIThread.Post(() => OnWebFailed(msg));
        _web.PageLoaded += () => Dispatcher.UIThread.Post(OnPageLoaded);
        // Loading starts here, and its outcome arrives later through `PageLoaded` or `Failed`.
        _web.Show(job.HtmlFile);

        KeyDown += OnKey;
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#C8D3E6")),
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 12.5
    };

    /// <summary>
    /// Uses the application resource under `key` when it exists and is a brush; otherwise parses
    /// the fallback colour.
    /// </summary>
    private static IBrush Brush(string key, string fallback) => Avalonia.Application.Current?.TryGetResource(key, null, out var value) == true
        && value is IBrush brush
            ? brush
            : new SolidColorBrush(Avalonia.Media.Color.Parse(fallback));

    /// <summary>
    /// Null means the Windows default printer, both for raw printing and for web printing.
    /// </summary>
    private string? ChosenPrinter => _printers.SelectedItem is string chosen && chosen != DefaultPrinterLabel ? chosen : null;

    private void SetStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? Brush("DangerDeep", "#A3162C") : Brush("InkSoft", "#46566E");
        _statusBar.Background = error ? Brush("DangerSoft", "#FBE9EC") : Brush("SurfaceSunken", "#EEF2F6");
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
        else if (e.Key == Key.P && e.KeyModifiers == KeyModifiers.Control)
        {
            e.Handled = true;
            _ = PrintAsync();
        }
        else if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.Alt && _job.Share != null)
        {
            e.Handled = true;
            OpenShare();
        }
    }

    /// <summary>WhatsApp / SMS the customer what this document settled.</summary>
    private void OpenShare()
    {
        if (_job.Share is { } request)
        {
            ShareService.Current?.Open(request, this);
        }
    }

    /// <summary>
    /// Declared `async void` because it is posted as a plain action; `PrintAsync` is started
    /// without being awaited.
    /// </summary>
    private async void OnPageLoaded()
    {
        if (_printNow)
        {
            // a beat so images and CSS have painted before the print engine reads the page
            await Task.Delay(400);
            _ = PrintAsync();
        }
        else
        {
            SetStatus(
                _job.RawPrint != null
                ? "This is exactly what the receipt printer prints. Choose the printer and press Print (Ctrl+P)."
                : "This is the page as it prints. Choose the printer and press Print (Ctrl+P), or use the print dialog for other settings / Save as PDF.",
                false);
        }
    }

    private void OnWebFailed(string message)
    {
        // Set before anything else, so that any later `PrintAsync` call routes page jobs to the
        // browser.
        _webFailed = true;

        if (_job.RawPrint != null)
        {
            // a receipt the preview cannot open: it still prints to the receipt printer
            SetStatus(message + " You can still print to the receipt printer.", true);
            // A raw print does not depend on the web view, so print-now continues as normal.
            if (_printNow)
            {
                _ = PrintAsync();
            }
            return;
        }

        if (_printNow)
        {
            // a report or voucher can still print through the browser
            OpenInBrowser(autoPrint: true);
            // Reported as an error and the window closed; the injected script in the browser copy
            // triggers the print.
            _report?.Invoke(_job.Title + " opened in the browser for printing (" + message + ")", true);
            Close();
            return;
        }

        SetStatus(message + " The page opened in the browser instead - press Ctrl+P there to print.", true);
        OpenInBrowser();
    }

    private void OpenInBrowser(bool autoPrint = false)
    {
        try
        {
            string file = _job.HtmlFile;
            // Writes a copy of the page that calls `window.print()` 400 ms after load, leaving the
            // original file untouched.
            if (autoPrint)
            {
                var html = File.ReadAllText(file);
                const string call = "<script>window.addEventListener('load',function(){setTimeout(function(){window.print();},400);});</script>";
                // The script goes before the last `</body>`, or is appended at the end when there
                // is none. For example, "bill.html" becomes "bill (print).html" in the same
                // folder.
                var marker = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                file = Path.Combine(
                    Path.GetDirectoryName(_job.HtmlFile)!,
                    Path.GetFileNameWithoutExtension(_job.HtmlFile) + " (print).html");
                File.WriteAllText(file, marker < 0
                    ? html + call
                    : html.Insert(marker, call));
            }
            // Shell execute opens the file with whatever handler Windows has registered for .html.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception fail)
        {
            // Failures to read, write or launch appear only in the status bar; they are not sent
            // to `_report`.
            SetStatus("Could not open the browser: " + fail.Message, true);
        }
    }

    private async Task PrintAsync()
    {
        if (_busy)
        {
            // A second request while printing is dropped silently.
            return;
        }

        // Page jobs whose preview failed go to the browser; this path sets neither `_busy` nor
        // `_done`.
        if (_webFailed && _job.RawPrint == null)
        {
            OpenInBrowser();
            return;
        }

        _busy = true;
        _print.IsEnabled = false;

        // Read once, so the status label, the print target and the report all name the same
        // printer.
        string? printer = ChosenPrinter;
        string label = printer ?? "the Windows default printer";
        SetStatus("Printing to " + label + "...", false);

        string? error;
        try
        {
            if (_job.RawPrint != null)
            {
                // With no printer chosen, the Windows default is used; if that is blank as well,
                // nothing is printed.
                var target = printer ?? InstalledPrinters.Default();
                if (string.IsNullOrWhiteSpace(target))
                {
                    error = "Choose a printer - Windows has no default printer.";
                }
                else
                {
                    error = null;
                    int copies = (int)(_copies.Value ?? 1);
                    // Copies are sent one at a time and the loop stops at the first error; for
                    // example, with 3 copies and a failure on the second, one copy is printed and
                    // the error is reported.
                    for (int i = 0; i < copies && error == null; i++)
                    {
                        error = await _job.RawPrint(target);
                    }
                }
            }
            else if (!_web.IsReady || !await _web.WhenLoadedAsync())
            {
                error = "The page is not ready to print yet - wait a moment and press Print again.";
            }
            else
            {
                double? width, height;
                // An explicit page size in the job overrides the profile; for text printers the
                // profile gives null width and height.
                if (_job.Page is { } page)
                {
                    width = page.Item1;
                    height = page.Item2;
                }
                else
                {
                    (width, height) = PaperInches(_job.Profile);
                }
                // The third item of `Page` is the margin in inches; without it, the margin comes
                // from the profile's layout.
                double margin = _job.Page?.Item3 ?? MarginInches(_job.Profile);
                error = await _web.PrintAsync(printer, (int)(_copies.Value ?? 1), width, height, margin);
            }
        }
        catch (Exception e)
        {
            // Exceptions from either print path become an ordinary error message.
            error = e.Message;
        }
        finally
        {
            _busy = false;
            // The button is re-enabled even when printing threw.
            _print.IsEnabled = true;
        }

        // Set before the outcome is handled, so the 30-second timer no longer raises the window.
        _done = true;
        if (error == null)
        {
            _report?.Invoke(_job.Title + " sent to " + label + ".", false);
            if (_printNow)
            {
                Close();
            }
            else
            {
                SetStatus("Sent to " + label + ". Print again, or close (Esc).", false);
            }
        }
        else
        {
            // The status bar shows the failure; in print-now mode the window is also brought into
            // view below so it can be seen.
            SetStatus("Not printed: " + error + " Fix it and press Print again (the bill is saved).", true);
            _report?.Invoke(_job.Title + " was not printed: " + error, true);
            if (_printNow)
            {
                // the window was held back off screen; bring it where it can be seen
                BringForward();
            }
        }
    }

    private void BringForward()
    {
        if (Owner is Window owner)
        {
            // Centres over the owner. The DIP difference is halved and scaled to pixels, for
            // example (1200 − 1000) / 2 × 1.5 = 150 px, and it is clamped to 0 when the owner is
            // smaller.
            Position = new PixelPoint(
                owner.Position.X + Math.Max(0, (int)((owner.Bounds.Width - Width) / 2 * owner.RenderScaling)),
                owner.Position.Y + Math.Max(0, (int)((owner.Bounds.Height - Height) / 2 * owner.RenderScaling)));
        }
        else
        {
            // Without an owner, the window goes to a fixed spot near the top-left of the screen.
            Position = new PixelPoint(80, 60);
        }

        // Reverses the off-screen settings applied in `Open`.
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Show the window. A print-now preview stays off screen until the printer errors, so a
    /// normal print is invisible.
    /// </summary>
    public void Open(Window? owner)
    {
        // Applied before `Show`, so a print-now window never appears on screen or takes focus.
        if (_printNow)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(-20000, -20000);
            ShowInTaskbar = false;
            ShowActivated = false;
        }

        if (owner != null)
        {
            Show(owner);
        }
        else
        {
            Show();
        }

        if (_printNow)
        {
            // a print that never reports back is still shown to the operator
            DispatcherTimer.RunOnce(() =>
            {
                // `IsVisible` is false once a successful print has closed the window, so a closed
                // window is never raised.
                if (IsVisible && !_done)
                {
                    SetStatus("The page is taking too long to print. Check the printer and press Print again (the bill is saved).", true);
                    BringForward();
                }
            }, TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>The paper size in inches for a profile (none for a text printer).</summary>
    public static (double? Width, double? Height) PaperInches(PrintProfile p)
    {
        if (p.IsTextPrinter)
        {
            // Null width and height are passed through to the web view's print call.
            return (null, null);
        }

        // Any layout other than A5 or Letter falls back to A4.
        return p.Layout switch
        {
            PrintLayout.A5Sheet => (5.83, 8.27),
            PrintLayout.Letter => (8.5, 11),
            _ => (8.27, 11.69) // A4
        };
    }

    /// <summary>
    /// 7 mm for A5 and 10 mm for every other layout, converted to inches; for example, 10 / 25.4 ≈
    /// 0.394.
    /// </summary>
    public static double MarginInches(PrintProfile p) => p.Layout == PrintLayout.A5Sheet ? 7.0 / 25.4 : 10.0 / 25.4;
}
