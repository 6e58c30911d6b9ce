/*
 * Hosts WhatsApp Web in one reusable window and drives it. ShowSetup opens the site so the QR code
 * can be scanned. SendAsync navigates to a send URL with the message prefilled and, when a PDF
 * path is given, injects the file into the chat's compose box by script. The static _current holds
 * the live window and is cleared when that window closes. The counter _sendVersion is bumped by
 * each send and each manual re-attach, and a running attach loop stops once its captured version
 * no longer matches.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Controls;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// WhatsApp Web inside the app. One window per process, reused for every send.
/// </summary>
public sealed class WhatsAppWebWindow : Window
{
    /// <summary>
    /// Set by Ensure and cleared by the Closed handler, so later calls either reuse the open window
    /// or build a fresh one.
    /// </summary>
    private static WhatsAppWebWindow? _current;
    private readonly WhatsAppWebHost _host;
    private readonly TextBlock _status;
    private readonly Button _attach;
    /// <summary>
    /// Last PDF path given to SendAsync, kept so the attach button can retry it.
    /// </summary>
    private string? _pdf;
    /// <summary>
    /// Example: send A captures 1, then send B sets 2. A's polling loop sees 1 != 2 and exits
    /// without touching the status text.
    /// </summary>
    private int _sendVersion;

    private WhatsAppWebWindow()
    {
        _host = new WhatsAppWebHost();
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
        _attach = new Button { Content = "📎 Attach the PDF again", IsVisible = false, Padding = new Avalonia.Thickness(10, 4) };

        Title = "WhatsApp Web - ElraTro";
        Width = 1100; Height = 760; MinWidth = 700; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Adds a fallback hint to whatever failure message the host reports.
        _host.Failed += msg => SetStatus(msg + " Use the WhatsApp app or your browser instead.", error: true);
        // Bumping the version first stops any attach loop still polling from SendAsync, so only
        // one loop can paste the file.
        _attach.Click += async (_, _) => { if (_pdf != null) await AttachAsync(_pdf, ++_sendVersion); };

        var bar = new DockPanel { Margin = new Avalonia.Thickness(10, 6) };
        // The status TextBlock is added last and fills the space left beside the right-docked
        // button. The web host likewise fills the area above the bottom-docked bar.
        DockPanel.SetDock(_attach, Dock.Right);
        bar.Children.Add(_attach);
        bar.Children.Add(_status);
        var barBorder = new Border { Background = new SolidColorBrush(Color.Parse("#E7F6EE")), Child = bar };
        DockPanel.SetDock(barBorder, Dock.Bottom);

        var root = new DockPanel();
        root.Children.Add(barBorder);
        root.Children.Add(_host);
        Content = root;

        SetStatus("First time on this PC? Scan the QR code with WhatsApp on your phone (Linked devices) - it stays linked.", error: false);
        // Only clears the static if it still points at this window.
        Closed += (_, _) => { if (ReferenceEquals(_current, this)) _current = null; };
    }

    /// <summary>First-time setup: open WhatsApp Web so the QR code can be scanned.</summary>
    public static void ShowSetup(Window? owner)
    {
        var w = Ensure(owner);
        // The navigation result is ignored here; failures surface through the host's Failed event.
        _ = w._host.Navigate("https://web.whatsapp.com/");
        w.Activate();
    }

    /// <summary>Open a chat, type the message; when a PDF is given, attach it too.</summary>
    public static async Task SendAsync(Window? owner, string? number, string message, string? pdfFile)
    {
        var w = Ensure(owner);
        // Captured before the slow navigation, so a newer send or re-attach can supersede this
        // one.
        int version = ++w._sendVersion;
        w._pdf = pdfFile;
        w._attach.IsVisible = pdfFile != null;

        // The message is percent-escaped so characters such as spaces and "&" stay inside the text
        // parameter; "Hi & bye" becomes "Hi%20%26%20bye". Without a number, only the text is
        // passed.
        string url = string.IsNullOrEmpty(number)
            ? "https://web.whatsapp.com/send?text=" + Uri.EscapeDataString(message)
            : "https://web.whatsapp.com/send?phone=" + number + "&text=" + Uri.EscapeDataString(message);
        Task<bool> navigated = w._host.Navigate(url);
        w.Activate();
        w.SetStatus(string.IsNullOrEmpty(number) ? "Choose the chat - the message is typed in." : "Opening the chat...", error: false);

        // whichever comes first - the page lands, or we give up; the compose box
        // is polled after that
        await Task.WhenAny(navigated, Task.Delay(TimeSpan.FromSeconds(45)));

        // Skips attaching if another send started while this one was waiting on navigation.
        if (pdfFile != null && version == w._sendVersion)
            await w.AttachAsync(pdfFile, version);
    }

    static WhatsAppWebWindow Ensure(Window? owner)
    {
        // An existing window is returned as is, and the owner argument is then ignored.
        if (_current != null) return _current;
        var w = new WhatsAppWebWindow();
        _current = w;
        if (owner != null) w.Show(owner);
        else w.Show();
        return w;
    }

    async Task AttachAsync(string pdfFile, int version)
    {
        if (!File.Exists(pdfFile)) { SetStatus("The PDF is no longer there - make it again.", error: true); return; }
        byte[] bytes = await File.ReadAllBytesAsync(pdfFile);
        // The bytes and the file name enter the script as JSON string literals, so quotes in the
        // name cannot break the JavaScript. The script returns 'wait' until the compose box
        // exists. Otherwise it returns 'ok' after firing a synthetic paste carrying the PDF, or
        // 'error:' with the message.
        string script = "(function(b64,name){try{"
            + "var box=document.querySelector('footer div[contenteditable=\"true\"]');"
            + "if(!box)return 'wait';"
            + "var bin=atob(b64),u=new Uint8Array(bin.length);for(var i=0;i<bin.length;i++)u[i]=bin.charCodeAt(i);"
            + "var f=new File([u],name,{type:'application/pdf'});"
            + "var dt=new DataTransfer();dt.items.add(f);"
            + "box.focus();"
            + "box.dispatchEvent(new ClipboardEvent('paste',{clipboardData:dt,bubbles:true,cancelable:true}));"
            + "return 'ok';}catch(e){return 'error:'+e.message;}})("
            + JsonSerializer.Serialize(Convert.ToBase64String(bytes)) + ","
            + JsonSerializer.Serialize(Path.GetFileName(pdfFile)) + ")";

        // the compose box appears whenever the chat page is ready - poll for it
        for (int i = 0; i < 120 && version == _sendVersion; i++)
        {
            // With 120 passes of 500 ms, polling gives up after about 60 seconds.
            await Task.Delay(500);
            var core = _host.Web;
            if (core == null) continue;
            string r;
            // ExecuteScriptAsync hands back the script's return value JSON-encoded, so it is
            // deserialized to get the plain string.
            try { r = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(script)) ?? ""; }
            catch { continue; }   // page shifted mid-poll - try again
            if (r == "ok") { SetStatus("The PDF is attached - check it and press Send in WhatsApp (then send the message too).", error: false); return; }
            // A script exception ends polling early and falls through to the timeout message.
            if (r.StartsWith("error:", StringComparison.Ordinal)) break;
        }
        // A superseded attempt leaves the status alone so it cannot overwrite the newer request's
        // message.
        if (version == _sendVersion)
            SetStatus("The chat did not open in time (is this PC linked?). Once the chat shows, click \"Attach the PDF again\", or press Ctrl+V.", error: true);
    }

    void SetStatus(string text, bool error)
    {
        _status.Text = text;
        // The error flag only switches the text color between two fixed values.
        _status.Foreground = new SolidColorBrush(Color.Parse(error ? "#A3162C" : "#0B6B3A"));
    }
}
