/*
 * Shows a dialog that sends one document's message on WhatsApp, WhatsApp Business or SMS, copies
 * it, or saves the document's PDF. The constructor builds and wires every control, and on Opened
 * the window counts characters and runs LoadAsync, which fills the number, the template list, the
 * invoice-link option and which channels are ready. Each send or save button goes through
 * RunAsync, which lets one action run at a time and turns any exception into a red status line.
 * The send actions share OutgoingAsync for the final text and PdfAsync for the file; both cache
 * their results (_linkUrl, _pdfFile), so later sends from the same window reuse them.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Core.Sharing;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// "Send X" - one place for sharing a bill, receipt or statement: it lists the message
/// templates for the document (the ones written for this bill type), lets you edit the
/// wording, and sends it - on WhatsApp (the app or Web with the PDF attached), WhatsApp
/// Business, SMS or as a link - or just saves the PDF.
/// </summary>
public sealed class ShareWindow : Window
{
    /// <summary>
    /// Source of templates and channel readiness, and the path for every send and every server-side
    /// invoice link.
    /// </summary>
    private readonly ShareService _service;
    private readonly ShareRequest _request;
    /// <summary>
    /// Each action reads this trimmed; LoadAsync may fill it later from the customer's number on
    /// file.
    /// </summary>
    private readonly TextBox _phone = new()
    {
        Watermark = "Mobile number, e.g. 98765 43210",
        Width = 260,
        HorizontalAlignment = HorizontalAlignment.Left
    };
    /// <summary>
    /// Items are TemplateChoice; index 0 is always the "Standard message" entry, so template i of
    /// the scoped list sits at index i + 1.
    /// </summary>
    private readonly ComboBox _template = new() { MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _message = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 170 };
    private readonly CheckBox _attach = new() { Content = "Attach the PDF", IsChecked = true };
    /// <summary>
    /// Stays hidden until LoadAsync finds the server's invoice link ready; OutgoingAsync checks
    /// both that it is visible and that it is ticked.
    /// </summary>
    private readonly CheckBox _link = new() { Content = "Add the invoice PDF link (opens on the customer's phone)", IsVisible = false };
    private string? _linkUrl;   // the bill link, once kept on the invoice link server
    /// <summary>
    /// The link's validity in days, shown in the checkbox text and passed to WithInvoiceLink; 7 is
    /// used until the server reports a positive value.
    /// </summary>
    private int _linkDays = 7;
    /// <summary>
    /// Mirrors the service's UseInAppWhatsAppWeb setting, which is written back each time the box
    /// is ticked or cleared.
    /// </summary>
    private readonly CheckBox _inApp = new() { Content = "WhatsApp Web inside ElraTro (scan the QR once; the PDF is attached for you)" };
    private readonly Button _linkWeb = new() { Content = "Link WhatsApp Web…" };
    private readonly Button _whatsApp = new() { Content = "WhatsApp" };
    /// <summary>
    /// Shown only when the channel check reports the WhatsApp API ready.
    /// </summary>
    private readonly Button _whatsAppApi = new() { Content = "WhatsApp Business (send now)", IsVisible = false };
    /// <summary>
    /// Starts disabled and is enabled only after a channel check reports SMS ready; it is checked
    /// again after every action.
    /// </summary>
    private readonly Button _sms = new() { Content = "SMS", IsEnabled = false };
    private readonly Button _copy = new() { Content = "Copy message" };
    private readonly Button _pdf = new() { Content = "Save PDF" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _statusBar = new() { Padding = new Thickness(12, 7), CornerRadius = new CornerRadius(6), IsVisible = false };
    private readonly TextBlock _channelNote = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly TextBlock _count = new() { FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Reused only while the file still exists on disk; otherwise PdfAsync makes a new one.
    /// </summary>
    private string? _pdfFile;       // the PDF made for this bill, once made
    /// <summary>
    /// Set by RunAsync so a second click is ignored while an action is still running.
    /// </summary>
    private bool _busy;

    public ShareWindow(ShareService service, ShareRequest request)
    {
        _service = service;
        _request = request;
        Title = "Send " + request.Title;
        Width = 680;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("Paper", "#F4F6F9");
        _phone.Text = request.Phone ?? string.Empty;
        _message.Text = request.DefaultMessage;
        // Without MakeHtml there is no PDF to make, so the Attach box and Save PDF button are
        // hidden and unticked.
        _attach.IsVisible = _pdf.IsVisible = request.MakeHtml is not null;
        _attach.IsChecked = request.MakeHtml is not null;

        _whatsApp.Classes.Add("primary");
        _whatsAppApi.Classes.Add("secondary");
        _sms.Classes.Add("secondary");
        _copy.Classes.Add("ghost");
        _pdf.Classes.Add("ghost");
        var close = new Button { Content = "Close   Esc" };
        close.Classes.Add("ghost");
        ToolTip.SetTip(_whatsApp, "Opens the chat in WhatsApp on this PC (or WhatsApp Web) with the message typed in - press Send there.");
        ToolTip.SetTip(_whatsAppApi, "Sends the message now from your WhatsApp Business number (Settings › SMS and WhatsApp Configuration).");
        ToolTip.SetTip(_sms, "Sends the message now by SMS with your SMS account (Settings › SMS and WhatsApp Configuration).");
        _inApp.IsChecked = service.UseInAppWhatsAppWeb;
        _inApp.IsCheckedChanged += (_, _) => service.UseInAppWhatsAppWeb = _inApp.IsChecked == true;
        _linkWeb.Classes.Add("ghost");
        ToolTip.SetTip(_linkWeb, "Opens ElraTro's WhatsApp Web window - scan its QR code with WhatsApp on your phone (Linked devices) once.");
        _linkWeb.Click += (_, _) => WhatsAppWebWindow.ShowSetup(Owner as Window ?? this);
        // All three go through RunAsync, so only one send runs at a time and its errors show in
        // the status bar.
        _whatsApp.Click += async (_, _) => await RunAsync(WhatsAppAsync);
        _whatsAppApi.Click += async (_, _) => await RunAsync(WhatsAppApiAsync);
        _sms.Click += async (_, _) => await RunAsync(SmsAsync);
        // Copy skips RunAsync, so it works even while a send is running; with no clipboard it does
        // nothing and shows no status.
        _copy.Click += async (_, _) =>
        {
            if (Clipboard is not null)
            {
                await Clipboard.SetTextAsync(_message.Text ?? string.Empty);
                SetStatus("Message copied.", false);
            }
        };
        // Uses the cached PDF when there is one, then shows the file in its folder.
        _pdf.Click += async (_, _) => await RunAsync(async () =>
        {
            var saved = await PdfAsync();
            if (saved is not null) { ShareService.Reveal(saved); SetStatus("PDF saved: " + saved, false); }
        });
        close.Click += (_, _) => Close();
        // Setting SelectedIndex in LoadAsync fires this too, so the chosen template replaces the
        // request's default message, and any text typed so far is lost when the selection changes.
        _template.SelectionChanged += (_, _) =>
        {
            // picking a template from the list fills the message (placeholders resolved)
            if (_template.SelectedItem is TemplateChoice { Text: { } text })
                _message.Text = ShareText.Fill(text, request.Values);
            else if (_template.SelectedItem is TemplateChoice)
                _message.Text = request.DefaultMessage;
        };
        // Wired after the message text is set, so the first count comes from the Opened handler.
        _message.TextChanged += (_, _) => UpdateCount();

        // Dark header with the document title and the party's name, or a prompt when the name is
        // blank.
        var header = new Border
        {
            Background = Brush("BrandNavy", "#0B1B3A"),
            Padding = new Thickness(18, 12),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = "Send " + request.Title, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = string.IsNullOrWhiteSpace(request.PartyName) ? "Choose who to send it to." : "To " + request.PartyName, Foreground = Brush("BrandTeal", "#02BCCE"), FontSize = 12.5 }
                }
            }
        };

        var body = new StackPanel
        {
            Margin = new Thickness(18, 14),
            Spacing = 10,
            Children =
            {
                Field("Mobile / WhatsApp number", _phone),
                Field("Message template (Settings › Message Templates)", _template),
                Field("Message", new StackPanel { Spacing = 2, Children = { _message, _count } }),
                _link,
                _attach,
                new WrapPanel
                {
                    Children =
                    {
                        Spaced(_inApp),
                        Spaced(_linkWeb)
                    }
                },
                _channelNote,
                _statusBar,
                new WrapPanel
                {
                    Children =
                    {
                        Spaced(_whatsApp),
                        Spaced(_whatsAppApi),
                        Spaced(_sms),
                        Spaced(_copy),
                        Spaced(_pdf),
                        Spaced(close)
                    }
                }
            }
        };
        _statusBar.Child = _status;
        // The Dock helper method hides the enum's short name inside this class, so the enum is
        // written in full here.
        Content = new DockPanel { Children = { Dock(header, Avalonia.Controls.Dock.Top), body } };
        // Esc closes the window from anywhere, matching the Close button's label.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
        Opened += async (_, _) =>
        {
            // The initial default message was set before TextChanged was wired, so the count is
            // filled here once.
            UpdateCount();
            await LoadAsync();
            // nothing to fill: put the cursor on the number; otherwise on the primary action
            (string.IsNullOrWhiteSpace(_phone.Text) ? (InputElement)_phone : _whatsApp).Focus();
        };
    }

    /// <summary>
    /// Sets the margin on the control it is given and returns it, so it can be used inside
    /// collection initialisers.
    /// </summary>
    private static Control Spaced(Control c) { c.Margin = new Thickness(0, 4, 8, 0); return c; }

    private static Control Dock(Control c, Dock dock) { DockPanel.SetDock(c, dock); return c; }

    /// <summary>
    /// A small caption above its input, used for the number, template and message rows.
    /// </summary>
    private static Control Field(string label, Control input) => new StackPanel
    {
        Spacing = 4,
        Children =
        {
            new TextBlock { Text = label, FontSize = 12, Foreground = Brush("InkSoft", "#46566E") },
            input
        }
    };

    /// <summary>
    /// Uses the application resource when it exists and is a brush; with no application, a missing
    /// key or a non-brush value, it parses the fallback hex colour into a new brush.
    /// </summary>
    private static IBrush Brush(string key, string fallback) => Application.Current?.TryGetResource(key, null, out var value) == true
        && value is IBrush brush ? brush : new SolidColorBrush(Color.Parse(fallback));

    /// <summary>
    /// One SMS holds up to 160 characters; longer text is split into parts of 153, rounded up: 161
    /// gives (161+152)/153 = 2, 306 gives 2, 307 gives 3.
    /// </summary>
    private void UpdateCount()
    {
        var length = (_message.Text ?? string.Empty).Length;
        _count.Text = length <= 160
            ? $"{length} characters (1 SMS)"
            : $"{length} characters ({(length + 152) / 153} SMS)";
    }

    /// <summary>
    /// Red for errors and green otherwise; once shown, the bar stays visible and each call replaces
    /// its text.
    /// </summary>
    private void SetStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = Brush(error ? "DangerDeep" : "MoneyDeep", error ? "#A3162C" : "#0B6B3A");
        _statusBar.Background = Brush(error ? "DangerSoft" : "MoneySoft", error ? "#FBE9EC" : "#E6F6EC");
        _statusBar.IsVisible = true;
    }

    private async Task LoadAsync()
    {
        // If the number wasn't known when the window opened, ask now - the customer's number on file.
        if (string.IsNullOrWhiteSpace(_phone.Text) && _request.FindPhone is not null)
        {
            try
            {
                // The number is checked again after the await because the user may have typed one
                // meanwhile, and a typed number is never overwritten.
                var found = await _request.FindPhone();
                if (string.IsNullOrWhiteSpace(_phone.Text) && !string.IsNullOrWhiteSpace(found)) _phone.Text = found;
            }
            catch { /* offline - type the number instead */ }
        }

        // Both requests start before either is awaited, so they run at the same time.
        var templatesTask = _service.TemplatesAsync();
        var channelsTask = _service.ChannelsAsync();
        var templates = await templatesTask;
        var channels = await channelsTask;
        // Only templates written for this document type are listed.
        var category = _request.Category;
        // Statements and reminders match on an equal category or on a name that contains the
        // category word; other documents are matched by TemplateFits.
        var scoped = templates.Where(t => category is "statement" or "reminder"
            ? string.Equals(t.VoucherCategory, category, StringComparison.OrdinalIgnoreCase)
                  || t.Name.Contains(category, StringComparison.OrdinalIgnoreCase)
            : ShareText.TemplateFits(t.VoucherCategory, category)).ToList();
        // The first entry has no text, and choosing it restores the request's default message.
        var choices = new List<TemplateChoice> { new("Standard message", null) };
        choices.AddRange(scoped.Select(t => new TemplateChoice(t.Name + (t.IsDefault ? " (default)" : string.Empty), t.TemplateText)));
        _template.ItemsSource = choices;
        // For statements and reminders, the default template among exact category matches wins,
        // then any exact match, then the first scoped one (which may only match by name); other
        // categories defer to ChooseTemplate.
        var chosen = category is "statement" or "reminder"
            ? scoped.Where(t => string.Equals(t.VoucherCategory, category, StringComparison.OrdinalIgnoreCase))
                  .OrderByDescending(t => t.IsDefault).FirstOrDefault()
                  ?? scoped.FirstOrDefault()
            : ShareText.ChooseTemplate(scoped, category, _request.WantsConfirmation,
                t => t.VoucherCategory, t => t.IsDefault, t => t.TemplateText);
        // With no template chosen the standard message stays selected; otherwise the +1 skips past
        // the standard entry.
        _template.SelectedIndex = chosen is null ? 0 : scoped.IndexOf(chosen) + 1;

        // A bill can travel as its PDF, or as a short link to a PDF the server keeps (opens on
        // a phone with no app). The link option shows only when the server has it ready.
        if (_request.VoucherId.HasValue && _request.MakeHtml is not null)
        {
            // Checked only for a saved voucher that can make a PDF, since the link points to that
            // voucher's stored PDF.
            var status = await _service.InvoiceLinkStatusAsync();
            if (status is not null && status.Available && status.Enabled)
            {
                // A reported Days of zero or less falls back to 7.
                _linkDays = status.Days > 0 ? status.Days : 7;
                _link.Content = $"Add the invoice PDF link (opens on the customer's phone; valid {_linkDays} days)";
                _link.IsVisible = true;
                _link.IsChecked = true;
                _attach.IsChecked = false;   // a link and an attached file is too much
                ToolTip.SetTip(_link, "The bill's PDF is kept on the server and the message gets its link - like the e-bill of a branded store. Each link opens only this bill.");
            }
        }

        // Sending from WhatsApp Business and by SMS needs the APIs set up on the server;
        // the note below the message box says plainly when they aren't.
        _whatsAppApi.IsVisible = channels?.WhatsAppApiReady == true;
        // When Business sending is ready it becomes the primary button and the plain WhatsApp
        // button is relabelled as the desktop option.
        if (_whatsAppApi.IsVisible)
        {
            _whatsAppApi.Classes.Remove("secondary");
            _whatsAppApi.Classes.Add("primary");
            _whatsApp.Classes.Remove("primary");
            _whatsApp.Classes.Add("secondary");
            _whatsApp.Content = "WhatsApp on this PC";
        }
        // A null result (no answer from the server) leaves SMS disabled, and the tooltip and note
        // say it could not be checked.
        _sms.IsEnabled = channels?.SmsReady == true;
        ToolTip.SetTip(_sms, channels?.SmsNote ?? "SMS could not be checked - the server did not answer.");
        _channelNote.Text = channels is null
            ? "WhatsApp opens on this PC. (SMS / WhatsApp Business could not be checked.)"
            : (channels.SmsReady ? channels.SmsNote : "SMS: " + channels.SmsNote)
              + (channels.WhatsAppApiReady ? "  ·  WhatsApp Business is set up." : string.Empty);
        _channelNote.Foreground = Brush("InkSoft", "#46566E");
    }

    /// <summary>
    /// Every button except SMS is re-enabled directly; SMS is left to RefreshSmsAsync, which runs
    /// without being awaited and enables it again only if the channel is still ready.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        if (_busy) return;
        _busy = true;
        _whatsApp.IsEnabled = _whatsAppApi.IsEnabled = _sms.IsEnabled = _pdf.IsEnabled = false;
        try { await work(); }
        catch (Exception ex) { SetStatus(ex.Message, true); }
        finally { _busy = false; _whatsApp.IsEnabled = _whatsAppApi.IsEnabled = _pdf.IsEnabled = true; _ = RefreshSmsAsync(); }
    }

    private async Task RefreshSmsAsync()
    {
        var channels = await _service.ChannelsAsync();
        _sms.IsEnabled = channels?.SmsReady == true;
    }

    /// <summary>
    /// Trimmed, so a message of only spaces counts as empty for the "Type the message first"
    /// checks.
    /// </summary>
    private string Message => (_message.Text ?? string.Empty).Trim();

    /// <summary>
    /// The text that leaves the machine: with "add the invoice link" ticked it first keeps
    /// the bill's PDF on the server and appends the short link. Null - with the problem
    /// shown - when the link could not be made.
    /// </summary>
    private async Task<string?> OutgoingAsync()
    {
        // Without a visible, ticked link option and a voucher id, the plain message goes out
        // unchanged.
        if (!_link.IsVisible || _link.IsChecked != true || _request.VoucherId is not { } voucherId)
            return Message;
        // The link is made once per window; later sends reuse _linkUrl without making or uploading
        // the PDF again.
        if (_linkUrl is null)
        {
            var path = await PdfAsync();
            if (path is null) return null;
            SetStatus("Keeping the PDF on the server for the link...", false);
            // Uploads the local PDF for the voucher; a null URL comes with the error text shown
            // below.
            var (url, error) = await _service.CreateInvoiceLinkAsync(voucherId, path);
            if (url is null)
            {
                SetStatus("The invoice link could not be made: " + error, true);
                return null;
            }
            _linkUrl = url;
        }
        // If the message already contains the link (for example a repeated send), it is not
        // appended a second time.
        return Message.Contains(_linkUrl, StringComparison.Ordinal)
            ? Message
            : ShareService.WithInvoiceLink(Message, _linkUrl, _linkDays);
    }

    /// <summary>The PDF for this bill, made once and reused by the actions below.</summary>
    private async Task<string?> PdfAsync()
    {
        if (_pdfFile is not null && File.Exists(_pdfFile)) return _pdfFile;
        if (_request.MakeHtml is null) return null;
        SetStatus("Making the PDF...", false);
        // The HTML is built by the request's own delegate, then turned into a PDF named from the
        // request's FileName.
        var (path, error) = await ShareService.MakePdfAsync(await _request.MakeHtml(), _request.FileName);
        if (error is not null) { SetStatus(error, true); return null; }
        return _pdfFile = path;
    }

    /// <summary>The WhatsApp chat on this PC (or WhatsApp Web) with the text typed in; the
    /// PDF rides in via the copy/paste step when the app is used and the file is attached.</summary>
    private async Task WhatsAppAsync()
    {
        // Unlike the Business and SMS paths, an empty number is allowed here (the user picks the
        // chat), but a typed number that WhatsAppNumber rejects stops the send.
        if (Message.Length == 0) { SetStatus("Type the message first.", true); return; }

        var entered = _phone.Text?.Trim();
        var number = ShareText.WhatsAppNumber(entered);
        if (!string.IsNullOrEmpty(entered) && number is null)
        {
            SetStatus("That is not a mobile number WhatsApp can use - check it (10 digits).", true);
            return;
        }
        // Built before either branch, so a wanted invoice link is made and appended whichever way
        // WhatsApp is opened.
        var outgoing = await OutgoingAsync();
        if (outgoing is null) return;

        // Inside ElraTro: WhatsApp Web in the app's own window - scan the QR once and the
        // chat opens there with the text typed and the PDF attached (no Ctrl+V, no press of
        // WhatsApp's window).
        if (_inApp.IsChecked == true)
        {
            string? attach = null;
            if (_attach.IsVisible && _attach.IsChecked == true)
            {
                attach = await PdfAsync();
                if (attach is null) return;
            }
            SetStatus("WhatsApp Web is opening the chat" + (attach is null ? "" : " and attaching the PDF") + " - press Send there.", false);
            // The window opens from the owner when there is one, and the number may be null.
            await WhatsAppWebWindow.SendAsync(Owner as Window ?? this, number, outgoing, attach);
            return;
        }

        // Desktop path: the PDF cannot be handed to WhatsApp directly, so it goes to the
        // clipboard, or its folder is opened for dragging when the copy fails.
        string? pdfNote = null;
        if (_attach.IsVisible && _attach.IsChecked == true)
        {
            var pdf = await PdfAsync();
            if (pdf is null) return;
            var copied = await ShareService.CopyFileToClipboardAsync(this, pdf);
            pdfNote = copied
                ? " The PDF is copied - press Ctrl+V in the chat to attach it, then Send."
                : " Drag the PDF from the folder that opened into the chat.";
            if (pdfNote.StartsWith(" Drag", StringComparison.Ordinal)) ShareService.Reveal(pdf);
        }
        // Returns a message when WhatsApp could not be opened, or null on success.
        var problem = ShareService.OpenWhatsApp(number, outgoing);
        if (problem is not null)
        {
            SetStatus(problem, true);
            return;
        }
        SetStatus((number is null
            ? "WhatsApp opened - choose the chat; the message is typed in."
            : "WhatsApp opened with the message typed in.") + (pdfNote ?? " Press Send there."), false);
    }

    /// <summary>The server sends it now on WhatsApp Business, with the PDF as the file when
    /// it is attached.</summary>
    private async Task WhatsAppApiAsync()
    {
        // The server sends directly, so a valid number is required here.
        if (Message.Length == 0) { SetStatus("Type the message first.", true); return; }
        var number = ShareText.WhatsAppNumber(_phone.Text);
        if (number is null) { SetStatus("Enter the customer's mobile number.", true); return; }
        var outgoing = await OutgoingAsync();
        if (outgoing is null) return;
        if (_attach.IsVisible && _attach.IsChecked == true)
        {
            var pdf = await PdfAsync();
            if (pdf is null) return;
            SetStatus("Sending the PDF on WhatsApp...", false);
            // A message too long for a caption goes first on its own and the file then has
            // none; a shorter one is the file's caption (no duplicate message).
            string? caption = outgoing;
            // Over 1024 characters the text goes first as its own message and the file follows
            // with no caption; at 900 characters the text rides along as the file's caption in one
            // send.
            if (outgoing.Length > 1024)
            {
                var linkOnly = await _service.SendWhatsAppApiAsync(_request, number, outgoing);
                if (linkOnly is not null) { SetStatus(linkOnly, true); return; }
                caption = null;
            }
            var error = await _service.SendWhatsAppDocumentAsync(_request, number, pdf, caption);
            SetStatus(error ?? "Sent on WhatsApp to " + _phone.Text?.Trim() + " with the PDF.", error is not null);
            return;
        }
        SetStatus("Sending on WhatsApp...", false);
        var problem = await _service.SendWhatsAppApiAsync(_request, number, outgoing);
        SetStatus(problem ?? "Sent on WhatsApp to " + _phone.Text?.Trim() + ".", problem is not null);
    }

    /// <summary>
    /// SMS requires the number to reduce to ten digits through Mobile10; any other form stops here.
    /// </summary>
    private async Task SmsAsync()
    {
        if (Message.Length == 0) { SetStatus("Type the message first.", true); return; }
        var mobile = ShareText.Mobile10(_phone.Text);
        if (mobile is null) { SetStatus("SMS needs a 10-digit Indian mobile number.", true); return; }
        var outgoing = await OutgoingAsync();
        if (outgoing is null) return;
        SetStatus("Sending the SMS...", false);
        var problem = await _service.SendSmsAsync(_request, mobile, outgoing);
        SetStatus(problem ?? "SMS sent to " + mobile + ".", problem is not null);
    }

    /// <summary>
    /// ToString gives the display name, which the ComboBox shows for each item.
    /// </summary>
    private sealed record TemplateChoice(string Name, string? Text)
    {
        public override string ToString() => Name;
    }
}
