using System.Diagnostics;
using System.Net.Http.Json;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Notifications.Commands;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Sends and shares documents: WhatsApp and SMS through the server, invoice
/// links, PDFs and the shared folder.
/// </summary>
public sealed class ShareService
{
    /// <summary>
    /// Holds the latest instance built, because the constructor also sets Current.
    /// </summary>
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    public ShareService(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        // Each new ShareService replaces the previous one as Current, so the last one constructed
        // wins.
        Current = this;
    }

    public static ShareService? Current { get; private set; }

    private Guid CompanyId
    {
        get
        {
            Guid? id = _settings.Get<Guid?>("ActiveCompanyId");
            return id ?? Guid.Empty;
        }
    }

    private string Base => $"api/v1/companies/{CompanyId}";

    /// <summary>The company the Share window is working in.</summary>
    public string CompanyName =>
        _settings.Get<string>("ActiveCompanyName") ?? string.Empty;

    /// <summary>
    /// The sharer for vouchers, set by the screen that shares them. Null when
    /// no such screen is open.
    /// </summary>
    public Func<Guid, bool, Task>? VoucherSharer { get; set; }

    /// <summary>
    /// Shares a voucher through <see cref="VoucherSharer"/>; does nothing when
    /// none is set.
    /// </summary>
    public Task ShareVoucherAsync(Guid voucherId, bool isPos = false)
        => VoucherSharer?.Invoke(voucherId, isPos) ?? Task.CompletedTask;

    /// <summary>Opens the Share window.</summary>
    public void Open(ShareRequest request, Avalonia.Controls.Window? owner = null)
    {
        // Captured because ShowWindow may run later on the UI thread, after Open has returned.
        var capturedOwner = owner;
        var capturedShareSvc = this;
        var capturedRequest = request;
        void ShowWindow()
        {
            // No explicit owner given → the main window owns it, when there is one.
            if (capturedOwner is null)
                capturedOwner = Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime c
                    ? c.MainWindow : null;
            Views.ShareWindow sw = new(capturedShareSvc, capturedRequest);
            if (capturedOwner is not null)
                sw.Show(capturedOwner);
            else
                sw.Show();
        }

        // Avalonia windows must be created on the UI thread. Called from another thread, the
        // window is queued and Open returns before it appears.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            ShowWindow();
        else
            Avalonia.Threading.Dispatcher.UIThread.Post(ShowWindow);
    }

    // ----- API channel status -----------------------------------------

    /// <summary>What is configured at the ElraTro server.</summary>
    public async Task<BranoRel.Application.Features.Notifications.Queries.MessagingChannelsDto?> ChannelsAsync()
    {
        try
        {
            // Any failure, including no connection, becomes null, so the caller cannot tell an
            // unreachable server from a bad reply.
            return await ErpApi.GetAsync<BranoRel.Application.Features.Notifications.Queries.MessagingChannelsDto>(
                _client.HttpClient, $"{Base}/notifications/channels");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The approved WhatsApp templates at the ElraTro server.</summary>
    public async Task<IReadOnlyList<BranoRel.Application.Features.Notifications.Dtos.MessageTemplateDto>> TemplatesAsync()
    {
        try
        {
            // A failed call and a server with no templates both give an empty list.
            return await ErpApi.GetAsync<List<BranoRel.Application.Features.Notifications.Dtos.MessageTemplateDto>>(
                _client.HttpClient, $"{Base}/message-templates");
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Sends a plain WhatsApp text through ElraTro's own WhatsApp API.
    /// Returns null when it reached the server, otherwise why not.
    /// </summary>
    public async Task<string?> SendWhatsAppApiAsync(ShareRequest r, string phone, string message)
    {
        try
        {
            var result = await ErpApi.PostAsync<SendWhatsAppMessageResultDto>(_client.HttpClient,
                $"{Base}/notifications/send-whatsapp",
                new
                {
                    recipientPhone = phone,
                    message,
                    voucherId = r.VoucherId?.ToString(),
                    partyLedgerId = r.PartyLedgerId?.ToString(),
                });
            // Null means success. When the server refuses without a reason, a fixed message stands
            // in so the caller always has text to show.
            return result.Success ? null
                : result.ErrorMessage ?? "WhatsApp did not accept the message.";
        }
        catch (Exception ex)
        {
            return ErpApi.Friendly(ex);
        }
    }

    /// <summary>
    /// Sends the invoice itself — the PDF, attached, with your message as the
    /// caption. The customer gets one message that is already complete.
    /// </summary>
    public async Task<string?> SendWhatsAppDocumentAsync(ShareRequest r, string phone, string pdfFile, string? caption)
    {
        try
        {
            // The whole PDF is read into memory, and base64 makes it about a third bigger. A 3 MB
            // file becomes a 4 MB string in the request body.
            var b64 = Convert.ToBase64String(await File.ReadAllBytesAsync(pdfFile));
            var result = await ErpApi.PostAsync<SendWhatsAppMessageResultDto>(_client.HttpClient,
                $"{Base}/notifications/send-whatsapp-document",
                new
                {
                    recipientPhone = phone,
                    fileName = Path.GetFileName(pdfFile),
                    contentBase64 = b64,
                    caption,
                    voucherId = r.VoucherId?.ToString(),
                    partyLedgerId = r.PartyLedgerId?.ToString(),
                });
            return result.Success ? null
                : result.ErrorMessage ?? "WhatsApp did not accept the PDF.";
        }
        catch (Exception ex)
        {
            return ErpApi.Friendly(ex);
        }
    }

    // ----- Short invoice link ----------------------------------------------

    /// <summary>Whether the company's links plan is switched on.</summary>
    public sealed record InvoiceLinkInfo(bool Available, bool Enabled, int Days, string? Reason);

    /// <summary>A created link — the web address is what goes to the customer.</summary>
    public sealed record InvoiceLinkCreated(string Url, DateTimeOffset ExpiresAt);

    /// <summary>
    /// What the links plan is and whether this company's switch is on. Null
    /// when the server could not be reached.
    /// </summary>
    public async Task<InvoiceLinkInfo?> InvoiceLinkStatusAsync()
    {
        try
        {
            return await ErpApi.GetAsync<InvoiceLinkInfo>(
                _client.HttpClient, $"{Base}/invoice-links/status");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uploads the just-made invoice PDF and returns the short web link for it.
    /// On failure returns null plus the reason, so the caller can say so rather
    /// than silently shipping a message without its link.
    /// </summary>
    public async Task<(string? Url, string? Error)> CreateInvoiceLinkAsync(Guid voucherId, string pdfFile)
    {
        try
        {
            var b64 = Convert.ToBase64String(await File.ReadAllBytesAsync(pdfFile));
            var made = await ErpApi.PostAsync<InvoiceLinkCreated>(
                _client.HttpClient, $"{Base}/invoice-links",
                new { voucherId, fileName = Path.GetFileName(pdfFile), contentBase64 = b64 });
            // A blank Url counts as failure, so a caller that checks Error never appends an empty
            // link.
            return string.IsNullOrWhiteSpace(made.Url) ? (null, "The server did not return a link.") : (made.Url, null);
        }
        catch (Exception ex)
        {
            return (null, ErpApi.Friendly(ex));
        }
    }

    /// <summary>Appends the link to the end of a message.</summary>
    public static string WithInvoiceLink(string message, string url, int days)
        => $"{message.TrimEnd()}\n\n🧾 View / download your invoice (PDF, valid {days} days):\n{url}";

    /// <summary>
    /// Write the message in ElraTro's own window, instead of handing it to
    /// WhatsApp Desktop. Defaults to on when the desktop app is not installed.
    /// </summary>
    public bool UseInAppWhatsAppWeb
    {
        // While nothing is saved, the default is worked out again on each read, so installing
        // WhatsApp Desktop flips it. Once set, the saved value wins.
        get => _settings.Get<bool?>("WhatsApp.UseInAppWeb") ?? !HasWhatsAppApp();
        set => _settings.Set("WhatsApp.UseInAppWeb", value);
    }

    /// <summary>Sends a plain SMS through the ElraTro server.</summary>
    public async Task<string?> SendSmsAsync(ShareRequest r, string phone, string message)
    {
        try
        {
            var result = await ErpApi.PostAsync<SendSmsMessageResultDto>(_client.HttpClient,
                $"{Base}/notifications/send-sms",
                new
                {
                    recipientPhone = phone,
                    message,
                    voucherId = r.VoucherId?.ToString(),
                    partyLedgerId = r.PartyLedgerId?.ToString(),
                });
            return result.Success ? null
                : result.ErrorMessage ?? "The SMS was not sent.";
        }
        catch (Exception ex)
        {
            return ErpApi.Friendly(ex);
        }
    }

    // ============================================================
    // The shared folder, and a PDF of it
    // ============================================================

    /// <summary>Where every "save to shared folder" and export lands.</summary>
    public static string SharedFolder
    {
        get
        {
            // Documents, not AppData: the point is something the user can find and
            // hand to anyone. The month in the name keeps it from turning into one
            // folder thousands of files deep.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "ElraTro Shared", DateTime.Today.ToString("yyyy-MM"));
            // Runs on every read. It does nothing if the folder exists. The month comes from local
            // time, so files made either side of midnight at month end go to different folders.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Makes a PDF of a document by printing the HTML the app already produces
    /// through Microsoft Edge in headless mode.
    ///
    /// The profile is our OWN folder. Pointing Edge at the user's real profile while
    /// they are using Edge would refuse to start — a profile is single-instance.
    /// </summary>
    public static async Task<(string? File, string? Error)> MakePdfAsync(string htmlFile, string fileName, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
            return (null, "Making a PDF needs Windows.");

        string? edge = FindEdge();
        if (edge is null)
            return (null, "Microsoft Edge was not found on this PC, so the PDF could not be made. Use Print preview › Print dialog › Save as PDF.");

        // Edge overwrites an existing file at the --print-to-pdf path, so a free name is picked
        // first.
        string pdf = UniquePath(Path.Combine(SharedFolder,
            ElraTro.Desktop.Core.Sharing.ShareText.SafeFileName(fileName) + ".pdf"));

        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElraTro", "PdfMaker");
        Directory.CreateDirectory(profile);

        // Redirecting output requires UseShellExecute to be false.
        var start = new ProcessStartInfo(edge) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true };
        // No browser chrome on the PDF, and let the styling run before it is printed.
        foreach (string a in new[] { "--headless=new", "--disable-gpu", "--no-first-run",
            "--no-default-browser-check", "--disable-extensions", "--disable-sync",
            "--run-all-compositor-stages-before-draw", "--virtual-time-budget=6000",
            "--no-pdf-header-footer", "--print-to-pdf-no-header",
            "--user-data-dir=" + profile, "--print-to-pdf=" + pdf, new Uri(htmlFile).AbsoluteUri })
        {
            // ArgumentList quotes each entry on its own, so paths with spaces stay one argument.
            // htmlFile must be an absolute path: new Uri throws on a relative one, and that
            // happens outside the try below, so the exception reaches the caller.
            start.ArgumentList.Add(a);
        }

        try
        {
            using Process? p = Process.Start(start);
            if (p is null)
                return (null, "Microsoft Edge could not be started to make the PDF.");
            // A reader that is never drained can wedge a child process.
            p.StandardOutput.ReadToEndAsync(ct);
            p.StandardError.ReadToEndAsync(ct);

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Linked to ct, so either the caller cancelling or 60 seconds passing ends the wait.
            // Both are reported as taking too long.
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            try { await p.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                // The whole tree is killed so Edge's helper processes go too. The kill can throw
                // if Edge has just exited, which is ignored.
                try { p.Kill(entireProcessTree: true); } catch { }
                return (null, "Making the PDF took too long.");
            }
        }
        catch (Exception ex)
        {
            return (null, "The PDF could not be made: " + ex.Message);
        }

        // Edge's exit code is not looked at. Success means a file exists and is not empty.
        if (!File.Exists(pdf) || new FileInfo(pdf).Length == 0)
            return (null, "Microsoft Edge did not make the PDF. Use Print preview › Print dialog › Save as PDF.");

        return (pdf, null);
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path))
            return path;
        string dir = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        // Numbering starts at 2: "Invoice.pdf", then "Invoice (2).pdf", then "Invoice (3).pdf".
        // The result always ends in .pdf.
        for (int i = 2; ; i++)
        {
            string candidate = Path.Combine(dir, $"{name} ({i}).pdf");
            if (!File.Exists(candidate))
                return candidate;
        }
    }

    private static string? FindEdge()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        // msedge first, then chrome as a long shot — it takes the same switches.
        foreach (string exe in new[] { "msedge.exe", "chrome.exe" })
        {
            // The per-user install is checked before the machine-wide one.
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                try
                {
                    using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                    // App Paths values can be quoted, so quotes are trimmed before the file is
                    // checked.
                    if (key?.GetValue(null) is string path && File.Exists(path.Trim('"')))
                        return path.Trim('"');
                }
                catch { }
            }
        }

        // Edge may sit in either "Program Files" folder, so look in both.
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
        {
            // GetFolderPath returns an empty string when the folder does not exist on this system.
            if (string.IsNullOrEmpty(root))
                continue;
            string edge = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
            if (File.Exists(edge))
                return edge;
        }
        return null;
    }

    // ============================================================
    // WhatsApp opening
    // ============================================================

    /// <summary>
    /// Whether WhatsApp Desktop is installed, i.e. whether a standard URI can reach
    /// it. Checked in the registry.
    /// </summary>
    public static bool HasWhatsAppApp()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            // Only checks that the whatsapp: URI scheme is registered, not that the app actually
            // launches.
            using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("whatsapp");
            return key is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a WhatsApp chat with the text already in it — in the WhatsApp app
    /// when there is one, otherwise in the browser at web.whatsapp.com.
    /// </summary>
    /// <returns>Null when a chat was opened, otherwise what went wrong.</returns>
    public static string? OpenWhatsApp(string? number, string message)
    {
        bool hasApp = HasWhatsAppApp();
        try
        {
            // With UseShellExecute, the OS hands the link to whatever handler is registered for
            // it.
            Process.Start(new ProcessStartInfo(hasApp
                ? ElraTro.Desktop.Core.Sharing.ShareText.WhatsAppLink(number, message, hasApp)
                : WebLink(number, message)) { UseShellExecute = true });
            return null;
        }
        catch when (hasApp)
        {
            // Registered but unable to launch — the browser still gets the customer there.
            try
            {
                Process.Start(new ProcessStartInfo(WebLink(number, message)) { UseShellExecute = true });
                return null;
            }
            catch (Exception ex)
            {
                return "WhatsApp could not be opened: " + ex.Message;
            }
        }
        catch (Exception ex)
        {
            return "WhatsApp could not be opened: " + ex.Message;
        }
    }

    /// <summary>The browser form of the same chat.</summary>
    public static string WebLink(string? number, string message)
    {
        // The message is escaped and the number is not, so the number must already be in a
        // URL-safe form. For example, "5 & 6" is sent as "5%20%26%206". A null or empty number
        // leaves out phone= entirely.
        return string.IsNullOrEmpty(number)
            ? "https://web.whatsapp.com/send?text=" + Uri.EscapeDataString(message ?? string.Empty)
            : "https://web.whatsapp.com/send?phone=" + number + "&text=" + Uri.EscapeDataString(message ?? string.Empty);
    }

    /// <summary>
    /// Puts the FILE on the clipboard, so Ctrl+V in a WhatsApp chat attaches it.
    /// </summary>
    public static async Task<bool> CopyFileToClipboardAsync(Avalonia.Controls.Window window, string file)
    {
        try
        {
            var clipboard = window.Clipboard;
            if (clipboard is null)
                return false;
            // new Uri needs an absolute path. Every failure, including a thrown exception, returns
            // false.
            var storage = await window.StorageProvider.TryGetFileFromPathAsync(new Uri(file));
            if (storage is null)
                return false;
            var data = new Avalonia.Input.DataObject();
            // The clipboard holds a reference to the file, not its bytes, so the file must still
            // exist when the user pastes.
            data.Set(Avalonia.Input.DataFormats.Files, new Avalonia.Platform.Storage.IStorageItem[] { storage });
            await clipboard.SetDataObjectAsync(data);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Opens the shared folder with the file selected.</summary>
    public static void Reveal(string file)
    {
        try
        {
            // The quotes keep a path with spaces as one /select target. Outside Windows, only the
            // folder opens. Errors are ignored.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"") { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(Path.GetDirectoryName(file)!) { UseShellExecute = true });
        }
        catch { }
    }
}
