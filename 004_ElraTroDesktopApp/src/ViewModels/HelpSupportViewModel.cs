/*
 * Drives the help and support screen: listing, opening, creating, replying to and closing support
 * requests, sharing or withdrawing remote-support credentials, asking the assistant, and running a
 * local check-up. Almost every server exchange goes through CallAsync, which routes a
 * SupportRequest with an Action string through the licence service and sets IsBusy and Error for
 * the view. Ticket is the hub of shared state: setting it rebuilds Messages and raises change
 * notifications for every property derived from it, and selecting a row loads that ticket. The
 * list is kept whole in _allTickets and filtered into Tickets by the search text. A background
 * loop started by StartAutoRefresh re-fetches every 20 seconds until StopAutoRefresh or Close
 * cancels it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Support;
using ElraTro.Licensing;

namespace ElraTro.Desktop.App.ViewModels;

// Support for users who are not technical: create a ticket, keep the conversation
// attached to it, and — when they agree — share the ID/password of a remote-support
// helper. The support contact and relay details come from the server's configuration.
public partial class HelpSupportViewModel : ViewModelBase
{
    public event Action? RequestClose;

    public IReadOnlyList<string> CategoryOptions => Categories;
    public IReadOnlyList<string> PriorityOptions => Priorities;

    public static readonly IReadOnlyList<string> Categories = new[]
    {
        "Billing", "Accounts", "Inventory", "GST", "Sync", "Installation", "Licence", "Other"
    };
    public static readonly IReadOnlyList<string> Priorities = new[] { "Normal", "Urgent" };

    /// <summary>
    /// The ID must begin with a letter or digit, followed by 4 to 39 letters, digits, spaces,
    /// underscores, dots or hyphens, so 5 to 40 characters in all; "123 456 789" passes, while "12"
    /// or " abc" fails.
    /// </summary>
    private static readonly Regex RemoteIdPattern = new(@"^[A-Za-z0-9][A-Za-z0-9 _.-]{4,39}$");

    private readonly AppLicenseService _license;
    private readonly IElraTroClient? _client;
    private readonly ISettingsStore? _settings;
    /// <summary>
    /// Starts as an empty config so StartHelper and the relay fields have defaults before the first
    /// LoadAsync applies the server's values.
    /// </summary>
    private SupportConfigDto _config = new();

    public ObservableCollection<SupportTicketRow> Tickets { get; } = new();
    public ObservableCollection<SupportMessageRow> Messages { get; } = new();

    // ── state ──
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _notice;
    [ObservableProperty] private string _contactLine = string.Empty;
    [ObservableProperty] private string _relayHost = string.Empty;
    [ObservableProperty] private string _relayKey = string.Empty;
    [ObservableProperty] private bool _hasRelay;
    [ObservableProperty] private bool _canStartHelper;

    [ObservableProperty] private SupportTicketRow? _selected;
    [ObservableProperty] private SupportTicketDto? _ticket;
    [ObservableProperty] private string _reply = string.Empty;
    [ObservableProperty] private bool _isCreating;

    // remote support
    [ObservableProperty] private string _remoteId = string.Empty;
    [ObservableProperty] private string _remotePassword = string.Empty;

    // new request
    [ObservableProperty] private string _newSubject = string.Empty;
    [ObservableProperty] private string _newCategory = "Billing";
    [ObservableProperty] private string _newPriority = "Normal";
    [ObservableProperty] private string _newText = string.Empty;
    [ObservableProperty] private string _contactName = string.Empty;
    [ObservableProperty] private string _contactPhone = string.Empty;
    [ObservableProperty] private string _contactEmail = string.Empty;
    [ObservableProperty] private string? _newCaseProductSku;
    [ObservableProperty] private string _searchQuery = string.Empty;
    /// <summary>
    /// The full list from the last load; Tickets holds only the rows that pass the current search.
    /// </summary>
    private List<SupportTicketDto> _allTickets = new();

    // the licence the requests go under (it is sent with every call) and the product it is for
    public string LicenseId => _license.Current.License?.LicenseId ?? string.Empty;
    public string ShopName => _license.Current.License?.Customer ?? string.Empty;
    /// <summary>
    /// Holds at most one entry: the licence's EditionCode, or Edition when that is null; it is
    /// empty while no licence is loaded.
    /// </summary>
    public IReadOnlyList<string> ProductSKUs => _license.Current.License is { } l ? new[] { l.EditionCode ?? l.Edition } : Array.Empty<string>();
    /// <summary>the licence request button shows while this PC has no usable licence</summary>
    public bool CanShowLicenseRequestButton => _license.IsLocked;

    /// <summary>
    /// Client and settings may be null; RunCheckupAsync then skips the server, company and sync
    /// checks, and without settings no company is treated as chosen.
    /// </summary>
    public HelpSupportViewModel(AppLicenseService license, IElraTroClient? client = null, ISettingsStore? settings = null)
    {
        _license = license;
        _client = client;
        _settings = settings;
    }

    /// <summary>did the support team offer to take over? (only before they have a code in hand)</summary>
    public bool RemoteRequested => Ticket is { RemoteRequested: true } t && string.IsNullOrEmpty(t.RemoteId) && t.Status != "Closed";
    /// <summary>
    /// Falls back to "The engineer" when the ticket has no agent name, and is empty whenever
    /// RemoteRequested is false.
    /// </summary>
    public string RemoteRequestedText => !RemoteRequested
        ? string.Empty
        : (string.IsNullOrWhiteSpace(Ticket!.AgentName) ? "The engineer" : Ticket!.AgentName)
          + " would like to connect to this computer to help: press \"Start remote-support helper\", then share the ID and one-time password below.";

    // refresh while a ticket screen is open, so an engineer's reply and the moment the
    // helper gets taken over show up without the user reloading; polling is skipped
    // while a load/send is in flight
    private CancellationTokenSource? _poll;
    /// <summary>
    /// A new call cancels any running loop first, and each loop checks only the token source it
    /// captured, so an earlier loop stops even after _poll is replaced.
    /// </summary>
    public void StartAutoRefresh()
    {
        _poll?.Cancel();
        var cts = _poll = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(20), cts.Token); }
                catch (OperationCanceledException) { break; }
                // Skipping while busy or composing keeps a poll from replacing the ticket during a
                // user's own load or send, or while a new request is being written.
                if (IsBusy || IsCreating) continue;
                try
                {
                    // This calls the licence service directly rather than CallAsync, so a poll
                    // never toggles IsBusy or overwrites Error, and failures are dropped silently.
                    var r = await _license.SupportAsync(new SupportRequest { Action = Ticket is null ? "list" : "get", TicketId = Ticket?.Id });
                    if (!r.Ok || cts.IsCancellationRequested) continue;
                    // Ticket is assigned on the UI thread because its change handler rebuilds the
                    // bound Messages collection.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // The ticket is replaced only when the reply is for the same ID and
                        // carries a different UpdatedAtUtc, so an unchanged ticket does not redraw
                        // the conversation.
                        if (r.Ticket is not null && Ticket is not null && r.Ticket.Id == Ticket.Id && r.Ticket.UpdatedAtUtc != Ticket.UpdatedAtUtc)
                            Ticket = r.Ticket; // property-changed handler rebuilds the conversation
                    });
                }
                catch { }
            }
        });
    }
    public void StopAutoRefresh() { _poll?.Cancel(); _poll = null; }

    public async Task<AssistantAnswerDto?> AskAssistantAsync(string question, List<string>? history)
    {
        var reply = await CallAsync(new SupportRequest { Action = "assistant", Text = question, History = history });
        return reply?.Assistant;
    }

    /// <summary>the most-used articles on the server — a cold start is not an empty screen</summary>
    public async Task<List<SupportArticleDto>> PopularArticlesAsync()
    {
        // An assistant request with no question text is used here to fetch the server's article
        // list.
        var reply = await CallAsync(new SupportRequest { Action = "assistant" });
        return reply?.Articles ?? [];
    }

    public async Task<SupportArticleDto?> ArticleAsync(string id)
    {
        var reply = await CallAsync(new SupportRequest { Action = "article", ArticleId = id });
        return reply?.Article;
    }

    public Task AssistantFeedbackAsync(string? questionId, string? articleId, bool helpful)
        => CallAsync(new SupportRequest { Action = "article-feedback", QuestionId = questionId, ArticleId = articleId, Helpful = helpful });

    /// <summary>checks the connection, licence, company, sync history and free disk space</summary>
    public async Task<List<CheckResult>> RunCheckupAsync()
    {
        var online = NetworkInterface.GetIsNetworkAvailable();

        bool? serverOk = null;
        int? status = null;
        double? ms = null, skew = null;
        string? serverError = null;
        if (_client is not null)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var response = await _client.HttpClient.GetAsync("api/v1/system/health");
                ms = watch.Elapsed.TotalMilliseconds;
                status = (int)response.StatusCode;
                // A 403 still counts as reachable, since the server answered; only other
                // non-success codes or an exception mark it as down.
                serverOk = response.IsSuccessStatusCode || status == 403;
                // Positive skew means the server clock is ahead: a server Date 30 seconds later
                // than local UTC gives +30.
                if (response.Headers.Date is { } date) skew = (date.UtcDateTime - DateTime.UtcNow).TotalSeconds;
            }
            catch (Exception ex) { serverOk = false; serverError = ex.GetBaseException().Message; }
        }

        var lic = _license.Current;
        // The setting is read first as a Guid and then as a parsable string; if both fail the ID
        // is Guid.Empty, which marks no company as chosen and skips the company checks below.
        var companyId = _settings?.Get<Guid?>("ActiveCompanyId") ?? (Guid.TryParse(_settings?.Get<string>("ActiveCompanyId"), out var c) ? c : Guid.Empty);
        string? companyName = null;
        List<SyncRun>? runs = null;
        int? openIssues = null;
        // Company name, sync runs and open issues are fetched only once the health call succeeded,
        // and each fetch fails on its own, leaving just its value null.
        if (_client is not null && companyId != Guid.Empty && serverOk == true)
        {
            try { companyName = (await _client.Companies.GetByIdAsync(companyId)).Name; } catch { }
            try
            {
                var logs = await ErpApi.GetAsync<List<BranoRel.Application.Features.TallyImport.Dtos.TallySyncLogDto>>(
                    _client.HttpClient, $"api/v1/companies/{companyId}/tally-sync/logs?limit=10");
                // Log start times are marked as UTC without conversion, so the evaluator compares
                // them as UTC.
                runs = logs?.Select(l => new SyncRun(DateTime.SpecifyKind(l.StartTime, DateTimeKind.Utc), l.Status, l.ErrorMessage)).ToList();
            }
            catch { }
            try
            {
                var doc = await ErpApi.GetAsync<System.Text.Json.JsonElement>(
                    _client.HttpClient, $"api/v1/companies/{companyId}/tally-import/sync-issues?status=Open&take=1");
                // Only an object response with an integer openCount sets the count; any other
                // shape leaves it null.
                if (doc.ValueKind == System.Text.Json.JsonValueKind.Object
                    && doc.TryGetProperty("openCount", out var oc) && oc.TryGetInt32(out var n)) openIssues = n;
            }
            catch { }
        }

        double? freeGb = null;
        try
        {
            // the disk holding the local application data — read locally, nothing uploaded
            var root = System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            // Bytes are divided by 1024 three times, so 53,687,091,200 free bytes gives 50.0 GB.
            if (!string.IsNullOrEmpty(root)) freeGb = new System.IO.DriveInfo(root).AvailableFreeSpace / 1024.0 / 1024 / 1024;
        }
        catch { }

        return SupportCheckup.Evaluate(new CheckupFacts
        {
            Online = online, ServerOk = serverOk, ServerStatus = status, ServerMs = ms, ServerError = serverError,
            ClockSkewSeconds = skew, LicenseUsable = lic.IsUsable, LicenseMessage = lic.Message, LicenseDaysLeft = lic.DaysLeft,
            CompanyChosen = companyId != Guid.Empty, CompanyName = companyName,
            TallyRuns = runs, TallyOpenIssues = openIssues, FreeDiskGb = freeGb
        });
    }

    /// <summary>Help & Support → the assistant writes the case; nothing is sent yet, the user reads it first</summary>
    public void NewRequestWith(string subject, string text)
    {
        // NewRequest must run first, because it clears the subject and text that are set next.
        NewRequest();
        // Subject is cut to its first 150 characters and text to its first 4000, so a
        // 200-character subject keeps characters 1–150.
        NewSubject = subject.Length > 150 ? subject[..150] : subject;
        NewText = text.Length > 4000 ? text[..4000] : text;
    }

    // ── derived ──
    public bool HasTicket => Ticket is not null;
    /// <summary>
    /// True only on the empty state: no ticket open and no new request being written.
    /// </summary>
    public bool NoTicket => Ticket is null && !IsCreating;
    public bool RemoteShared => !string.IsNullOrEmpty(Ticket?.RemoteId);
    public bool RemoteNotShared => Ticket is not null && string.IsNullOrEmpty(Ticket.RemoteId);
    public string RemoteSharedText => !RemoteShared ? string.Empty
        : $"ID {Ticket!.RemoteId} was shared with support. Keep the helper open until the engineer is done, then end the session.";
    public bool TicketOpen => Ticket is not null && Ticket.Status != "Closed";
    public string TicketHeader => Ticket is null ? string.Empty : $"#{Ticket.Number} · {Ticket.Subject}";
    /// <summary>
    /// Urgent priority adds " · Urgent"; the status maps Open to "with support" and Answered to
    /// "reply received", and any other status reads "closed".
    /// </summary>
    public string TicketSub => Ticket is null ? string.Empty
        : $"{Ticket.Category}{(Ticket.Priority == "Urgent" ? " · Urgent" : "")} · opened {Ticket.CreatedAtUtc.ToLocalTime():dd MMM yyyy, hh:mm tt} · "
          + Ticket.Status switch { "Open" => "with support", "Answered" => "reply received", _ => "closed" };

    // ── data ──

    public async Task LoadAsync()
    {
        var data = await CallAsync(new SupportRequest { Action = "list" });
        if (data is null) return;
        ApplyConfig(data.Config);
        // The open ticket's ID is saved before the list is replaced, so the same ticket can be
        // reselected after the reload.
        var keep = Ticket?.Id;
        _allTickets = data.Tickets ?? [];
        ShowTickets();
        // The pick is the previously open ticket, then the first one not Closed, then the first
        // one at all.
        var remembered = Tickets.FirstOrDefault(t => t.Ticket.Id == keep)
                         ?? Tickets.FirstOrDefault(t => t.Ticket.Status != "Closed")
                         ?? Tickets.FirstOrDefault();
        // Assigning Selected triggers OnSelectedChanged, which fetches the full ticket; this is
        // skipped while a new request is being written so the draft is not replaced.
        if (remembered is not null && !IsCreating) Selected = remembered;
    }

    private async Task OpenAsync(string id)
    {
        var data = await CallAsync(new SupportRequest { Action = "get", TicketId = id });
        // IsCreating is cleared before Ticket is set, so NoTicket and the editor state agree once
        // the ticket arrives.
        if (data?.Ticket is not null) { IsCreating = false; Ticket = data.Ticket; }
    }

    [RelayCommand] private Task Refresh() => LoadAsync();

    /// <summary>the list shows the tickets whose number or subject holds the search text</summary>
    private void ShowTickets()
    {
        Tickets.Clear();
        var q = SearchQuery.Trim();
        // An empty query shows everything; otherwise the number must equal the query exactly while
        // the subject only has to contain it, ignoring case, so "12" matches ticket 12 by number
        // but not 120 unless its subject holds "12".
        foreach (var t in _allTickets.Where(t => q.Length == 0 || t.Number.ToString() == q || t.Subject.Contains(q, StringComparison.OrdinalIgnoreCase)))
            Tickets.Add(new SupportTicketRow(t));
    }

    partial void OnSearchQueryChanged(string value) => ShowTickets();

    [RelayCommand]
    private void NewRequest()
    {
        Selected = null;
        Ticket = null;
        NewSubject = NewText = string.Empty;
        NewCategory = "Billing";
        NewPriority = "Normal";
        Error = null;
        IsCreating = true;
    }

    /// <summary>
    /// Leaving the new-request form reloads the list, which also reselects a ticket.
    /// </summary>
    [RelayCommand] private void CancelNew() { IsCreating = false; _ = LoadAsync(); }

    [RelayCommand]
    private async Task SendNew()
    {
        // Both checks use the trimmed text, so a subject of "  ab  " is rejected.
        if (NewSubject.Trim().Length < 3) { Error = "Write a short subject."; return; }
        if (NewText.Trim().Length < 3) { Error = "Describe the problem."; return; }
        var data = await CallAsync(new SupportRequest
        {
            Action = "create",
            Subject = NewSubject.Trim(),
            Category = NewCategory,
            Priority = NewPriority,
            // the request has no fields of its own for the product and the e-mail, so they go with the text
            Text = NewText.Trim()
                + (string.IsNullOrWhiteSpace(NewCaseProductSku) ? "" : "\nProduct: " + NewCaseProductSku)
                + (string.IsNullOrWhiteSpace(ContactEmail) ? "" : "\nE-mail: " + ContactEmail.Trim()),
            ContactName = ContactName.Trim(),
            Phone = ContactPhone.Trim(),
            Source = "ERP desktop"
        });
        // On failure CallAsync has already set Error, so the form stays open with the user's text
        // intact.
        if (data?.Ticket is null) return;
        IsCreating = false;
        Ticket = data.Ticket;
        Notice = $"Request #{data.Ticket.Number} was sent. Support replies here.";
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SendReply()
    {
        // A blank or whitespace-only reply sends nothing and sets no error.
        if (Ticket is null || string.IsNullOrWhiteSpace(Reply)) return;
        var data = await CallAsync(new SupportRequest { Action = "reply", TicketId = Ticket.Id, Text = Reply.Trim(), ContactName = ContactName.Trim() });
        if (data?.Ticket is null) return;
        Reply = string.Empty;
        Ticket = data.Ticket;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ShareRemote()
    {
        if (Ticket is null) return;
        if (!RemoteIdPattern.IsMatch(RemoteId.Trim())) { Error = "Enter the ID exactly as the remote-support helper shows it."; return; }
        if (RemotePassword.Trim().Length < 4) { Error = "Enter the one-time password the helper shows."; return; }
        var data = await CallAsync(new SupportRequest
        {
            Action = "remote",
            TicketId = Ticket.Id,
            RemoteId = RemoteId.Trim(),
            RemotePassword = RemotePassword.Trim(),
            ContactName = ContactName.Trim()
        });
        if (data?.Ticket is null) return;
        // The ID and password are cleared only after the server accepts them, so a failed share
        // keeps what the user typed.
        RemoteId = RemotePassword = string.Empty;
        Ticket = data.Ticket;
    }

    [RelayCommand]
    private async Task EndRemote()
    {
        if (Ticket is null) return;
        // Ending the session uses the same remote action with an empty ID and password; the ticket
        // returned then decides RemoteShared.
        var data = await CallAsync(new SupportRequest { Action = "remote", TicketId = Ticket.Id, RemoteId = "", RemotePassword = "", ContactName = ContactName.Trim() });
        if (data?.Ticket is not null) Ticket = data.Ticket;
    }

    [RelayCommand]
    private async Task CloseTicket()
    {
        if (Ticket is null) return;
        var data = await CallAsync(new SupportRequest { Action = "close", TicketId = Ticket.Id });
        if (data?.Ticket is null) return;
        Ticket = data.Ticket;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task StartHelper()
    {
        // This command keeps its own IsBusy guard instead of using CallAsync, because it launches
        // the local helper rather than calling the support service.
        if (IsBusy) return;
        Error = null;
        IsBusy = true;
        try
        {
            // Progress is created on the UI thread, so its messages are posted back there before
            // they update Notice.
            var progress = new Progress<string>(m => Notice = m);
            var problem = await RemoteSupportHelper.StartAsync(_config.HelperUrl, _config.HelperSha256, progress);
            // A null result means the helper started; any text is shown as the error.
            if (problem is not null) { Error = problem; return; }
            Notice = "The helper is open. Share the ID and one-time password it shows on your request below.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand] private void Close() { StopAutoRefresh(); RequestClose?.Invoke(); }

    private void ApplyConfig(SupportConfigDto? c)
    {
        // A null config resets to defaults; each contact part is included only when it is not
        // blank, and the rest are joined with dots.
        _config = c ?? new SupportConfigDto();
        var parts = new[]
        {
            string.IsNullOrWhiteSpace(_config.Phone) ? null : "Phone " + _config.Phone,
            string.IsNullOrWhiteSpace(_config.WhatsApp) ? null : "WhatsApp " + _config.WhatsApp,
            string.IsNullOrWhiteSpace(_config.Email) ? null : _config.Email,
            string.IsNullOrWhiteSpace(_config.Hours) ? null : _config.Hours
        }.Where(p => p is not null);
        ContactLine = string.Join("   ·   ", parts);
        RelayHost = _config.RelayHost;
        RelayKey = _config.RelayKey;
        // The relay panel and the helper button are driven only by whether the host and helper URL
        // are non-blank.
        HasRelay = !string.IsNullOrWhiteSpace(RelayHost);
        CanStartHelper = !string.IsNullOrWhiteSpace(_config.HelperUrl);
    }

    /// <summary>
    /// Callers only need to check for null: both a reply with Ok false and an exception return null
    /// after putting a message in Error.
    /// </summary>
    private async Task<SupportResponse?> CallAsync(SupportRequest request)
    {
        // Clearing Error first means a message left by an earlier call never sits beside a fresh
        // result.
        Error = null;
        IsBusy = true;
        try
        {
            var data = await _license.SupportAsync(request);
            if (data.Ok) return data;
            Error = data.Error ?? "The support desk could not be reached. Try again in a minute.";
            return null;
        }
        catch (Exception ex)
        {
            Error = "The support desk could not be reached: " + ex.GetBaseException().Message;
            return null;
        }
        finally
        {
            // IsBusy is reset in finally so a thrown call cannot leave the screen, or the refresh
            // loop that checks IsBusy, stuck as busy.
            IsBusy = false;
        }
    }

    /// <summary>
    /// A null selection, as set by NewRequest, loads nothing.
    /// </summary>
    partial void OnSelectedChanged(SupportTicketRow? value) { if (value is not null) _ = OpenAsync(value.Ticket.Id); }

    /// <summary>
    /// The derived properties below have no backing fields of their own, so their notifications
    /// have to be raised here whenever Ticket changes.
    /// </summary>
    partial void OnTicketChanged(SupportTicketDto? value)
    {
        Messages.Clear();
        foreach (var m in value?.Messages ?? []) Messages.Add(new SupportMessageRow(m));
        OnPropertyChanged(nameof(HasTicket));
        OnPropertyChanged(nameof(NoTicket));
        OnPropertyChanged(nameof(RemoteShared));
        OnPropertyChanged(nameof(RemoteNotShared));
        OnPropertyChanged(nameof(RemoteSharedText));
        OnPropertyChanged(nameof(TicketOpen));
        OnPropertyChanged(nameof(TicketHeader));
        OnPropertyChanged(nameof(TicketSub));
        OnPropertyChanged(nameof(RemoteRequested));
        OnPropertyChanged(nameof(RemoteRequestedText));
    }

    /// <summary>
    /// NoTicket also depends on IsCreating, so it is re-raised here.
    /// </summary>
    partial void OnIsCreatingChanged(bool value) => OnPropertyChanged(nameof(NoTicket));
}
