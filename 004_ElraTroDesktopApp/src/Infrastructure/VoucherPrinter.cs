using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Looks a voucher up, builds its print document and hands it to the preview window or the printer.
/// Views call this instead of talking to the API and the raw printer directly, so every printing
/// surface behaves alike.
/// </summary>
public sealed class VoucherPrinter
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IRawPrinter _raw;
    private readonly PrintPreviewService _preview;
    private readonly Dictionary<Guid, BranoRel.Application.Features.Ledgers.Dtos.LedgerDto?> _bankLedgers = new();

    private static readonly Dictionary<(Guid, string), (DateTime Cached, BranoRel.Application.Features.Designer.Layouts.PrintLayoutSummaryDto? Layout)> DesignedDefaults = new();
    private static readonly object DesignedLock = new();

    public VoucherPrinter(IElraTroClient client, ISettingsStore settings, IRawPrinter raw,
        PrintPreviewService preview, ShareService? share = null)
    {
        _client = client;
        // The profile store is static, so the latest printer's client is the one every profile
        // lookup uses.
        CompanyPrintProfiles.Client = client;
        _settings = settings;
        _raw = raw;
        _preview = preview;
    }

    /// <summary>
    /// With no active company the empty Guid is used, and the server requests are made for it as
    /// they stand.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    /// <summary>The saved profile for a document; POS sales print through the POS document so the two can differ.</summary>
    public PrintProfile ProfileFor(BranoRel.Domain.Enums.VoucherCategory category, bool isPos = false)
        => CompanyPrintProfiles.Resolve(_settings, PrintProfiles.DocumentFor(category.ToString(), isPos));

    private async Task PrepareCompanyProfilesAsync(Guid companyId)
    {
        await CompanyPrintProfiles.RefreshAsync(companyId);
        foreach (var profile in CompanyPrintProfiles.Current(companyId))
        {
            // Each bank ledger is fetched once per printer instance; later prints reuse the
            // earlier result, including a failed one.
            var bankLedger = CompanyPrintTemplates.Overrides(profile).BankLedgerId;
            if (bankLedger == null || _bankLedgers.ContainsKey(bankLedger.Value)) continue;
            try
            {
                _bankLedgers[bankLedger.Value] = await ErpApi.GetAsync<BranoRel.Application.Features.Ledgers.Dtos.LedgerDto>(
                    _client.HttpClient, $"api/v1/companies/{companyId}/ledgers/{bankLedger.Value}");
            }
            catch
            {
                // A failed lookup is stored as null, so it is not retried and the company's own
                // bank details stay on the bill.
                _bankLedgers[bankLedger.Value] = null;
            }
        }
    }

    /// <summary>Company details for printing, with the document's saved overrides - name, address, UPI, logo and bank ledger.</summary>
    public PrintCompany CompanyFor(BranoRel.Application.Features.Companies.Dtos.CompanyDto c, string document)
    {
        var company = CompanyOf(c);
        var profile = CompanyPrintProfiles.For(_settings, document);
        if (profile == null) return company;

        var documentValues = CompanyPrintTemplates.Overrides(profile);
        if (documentValues.Name != null) company = company with { Name = documentValues.Name };
        if (documentValues.Address != null)
            company = company with
            {
                AddressLines = documentValues.Address.Replace("\r", "").Split('\n',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            };
        if (documentValues.UpiId != null) company = company with { UpiId = documentValues.UpiId };
        if (documentValues.UpiPayeeName != null) company = company with { UpiPayeeName = documentValues.UpiPayeeName };

        var logo = CompanyPrintTemplates.LogoFile(documentValues.LogoDataUrl,
            Path.Combine(Path.GetTempPath(), "ElraTro", "print-logos"));
        if (logo != null) company = company with { LogoPath = logo };

        // The bank details are swapped in only when the chosen ledger loaded and has an account
        // number.
        if (documentValues.BankLedgerId is { } bankLedger &&
            _bankLedgers.TryGetValue(bankLedger, out var selected) && selected != null &&
            !string.IsNullOrWhiteSpace(selected.BankAccountNumber))
        {
            company = company with
            {
                BankName = selected.BankName,
                BankAccount = selected.BankAccountNumber,
                BankIfsc = selected.BankIfsc,
                BankBranch = selected.BankBranch
            };
            // The bank ledger's name becomes the UPI payee only when neither the document nor the
            // company names one.
            if (documentValues.UpiPayeeName == null && string.IsNullOrWhiteSpace(company.UpiPayeeName))
                company = company with { UpiPayeeName = selected.Name };
        }

        return company;
    }

    /// <summary>
    /// Prints one voucher.
    /// The company's default designed layout for the voucher's category is used first, rendered on the server.
    /// When there is none, when it does not fit the printer's paper, or when a profile override is given, the
    /// standard template below is used.
    /// </summary>
    /// <returns>A short message saying what happened.</returns>
    public async Task<string> PrintAsync(Guid voucherId, bool preview, bool isPos = false, PrintProfile? profileOverride = null)
    {
        var companyId = CompanyId;
        await PrepareCompanyProfilesAsync(companyId);
        var voucher = await _client.Vouchers.GetByIdAsync(companyId, voucherId);
        if (profileOverride == null)
        {
            // A designed layout is tried only when no profile override is given; an override
            // always goes to the standard template.
            var designedNote = await DesignedAsync(companyId, new[] { voucher }, preview, isPos);
            if (designedNote != null) return designedNote;
        }
        var company = await _client.Companies.GetByIdAsync(companyId);

        var profile = profileOverride ?? ProfileFor(voucher.VoucherCategory, isPos);
        BranoRel.Application.Features.Vouchers.Dtos.VoucherTypeDto? type = null;
        try
        {
            var types = await _client.VoucherTypes.GetAllAsync(companyId);
            type = types.FirstOrDefault(t => t.Id == voucher.VoucherTypeId);
        }
        catch
        {
        }

        // The party's running balance after this bill, for the "Prev bal / Current bal" block. It works from
        // the party ledger's statement, so it is only fetched when the profile will actually print it.
        var balance = profile.ShowPartyBalance ? await PartyBalanceAsync(companyId, voucher) : null;

        var doc = Build(voucher, company, profile, type, null, balance?.TextFor(voucher.VoucherCategory),
            CompanyFor(company, PrintProfiles.DocumentFor(voucher.VoucherCategory.ToString(), isPos)));

        // A preview also offers sending the bill to the party.
        ShareRequest? share = null;
        if (preview)
        {
            try
            {
                share = ShareFor(voucher, company, type, isPos, null, balance) with { FindPhone = () => PartyPhoneAsync(companyId, voucher) };
            }
            catch
            {
            }
        }

        return await OutputAsync(doc, profile, preview, share);
    }

    /// <summary>
    /// Opens the Send window straight away for a voucher - no page detour first. A receipt-printer profile is
    /// turned into a normal page layout for the shared file. No print line is shown for the event.
    /// </summary>
    public async Task OpenShareAsync(Guid voucherId, bool isPos = false)
    {
        var companyId = CompanyId;
        await PrepareCompanyProfilesAsync(companyId);
        var voucher = await _client.Vouchers.GetByIdAsync(companyId, voucherId);
        var company = await _client.Companies.GetByIdAsync(companyId);
        BranoRel.Application.Features.Vouchers.Dtos.VoucherTypeDto? type = null;
        try
        {
            var types = await _client.VoucherTypes.GetAllAsync(companyId);
            type = types.FirstOrDefault(t => t.Id == voucher.VoucherTypeId);
        }
        catch
        {
        }

        // A POS category is treated as POS even when the caller did not say so, so the POS profile
        // decides the balance block.
        var pos = isPos || voucher.VoucherCategory == BranoRel.Domain.Enums.VoucherCategory.PosInvoice;
        var balance = ProfileFor(voucher.VoucherCategory, pos).ShowPartyBalance
            ? await PartyBalanceAsync(companyId, voucher)
            : null;
        var share = ShareFor(voucher, company, type, pos, null, balance) with { FindPhone = () => PartyPhoneAsync(companyId, voucher) };
        (ShareService.Current ?? throw new InvalidOperationException("Sending is not available.")).Open(share);
    }

    // ---------------------------------------------------------------------------- bill balance ---

    /// <summary>
    /// The party's balance <b>after</b> this bill and the one right before it, read off the party ledger's
    /// statement for the bill's own date. The statement lines are in posting order, so the lines for
    /// <em>this</em> voucher give the balance now, and the running balance before them gives the balance before.
    /// <c>null</c> when the voucher involves no single party ledger, the voucher has no line in the statement,
    /// or the statement cannot be read: the block then simply is not printed, and the bill still prints.
    /// </summary>
    public async Task<PartyBalanceInfo?> PartyBalanceAsync(Guid companyId, BranoRel.Application.Features.Vouchers.Dtos.VoucherDto v)
    {
        if (PartyOf(v) is not { Id: var partyId }) return null;
        try
        {
            // The statement is asked for the bill's date alone, so the opening balance already
            // holds every posting from earlier days.
            var statement = await _client.Reports.GetLedgerStatementAsync(companyId, partyId, v.VoucherDate, v.VoucherDate);
            // The statement's own convention: Dr minus Cr - from the opening balance, through every posting.
            var running = statement.OpeningBalanceType == BranoRel.Domain.Enums.BalanceType.Debit
                ? statement.OpeningBalance
                : -statement.OpeningBalance;
            decimal? previous = null;
            decimal? current = null;
            foreach (var line in statement.Lines)
            {
                if (line.VoucherId == v.Id)
                {
                    // Only the first of this voucher's lines fixes the balance before; later lines
                    // of the same voucher keep adding to the running total.
                    previous ??= running;
                    running += line.Debit - line.Credit;
                    current = running;
                }
                else if (current != null)
                    break;      // lines after this bill do not matter
                else
                    running += line.Debit - line.Credit;
            }
            // Both values come from this voucher's own lines, so a bill of 1,000 after a balance
            // of 500 gives previous 500, change 1,000 and current 1,500. A voucher with no line in
            // the statement leaves previous null and yields no block.
            return previous == null || current == null ? null : new PartyBalanceInfo(previous.Value, current.Value - previous.Value, current.Value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The ledger the bill is with: the voucher's own party ledger when it has one, otherwise the
    /// ledger the category's rule picks from the voucher lines.
    /// </summary>
    private static (Guid Id, string? Name)? PartyOf(BranoRel.Application.Features.Vouchers.Dtos.VoucherDto v)
    {
        if (v.PartyLedgerId is { } party && party != Guid.Empty) return (party, v.PartyLedgerName);
        // The party rule sees each line as ledger, debit-or-not and amount.
        if (ReceiptParty.Pick(v.VoucherCategory.ToString(), v.Lines.Select(l => (l.LedgerId, l.Side == BranoRel.Domain.Enums.BalanceType.Debit, l.Amount)))
            is not { } chosen)
            return null;
        // The picked ledger comes from these same lines, so First always finds it.
        var line = v.Lines.First(l => l.LedgerId == chosen);
        return (chosen, line.LedgerName);
    }

    /// <summary>The party's phone: the bill's own buyer number first, otherwise the ledger's saved phone.</summary>
    private async Task<string?> PartyPhoneAsync(Guid companyId, BranoRel.Application.Features.Vouchers.Dtos.VoucherDto v)
    {
        if (!string.IsNullOrWhiteSpace(v.BuyerPhoneNumber)) return v.BuyerPhoneNumber;
        if (PartyOf(v) is not { } party || string.IsNullOrWhiteSpace(party.Name)) return null;
        try
        {
            // The ledger search is by name over the first 50 results, then matched by id, so a
            // party ranked lower is not found.
            var page = await _client.Ledgers.GetAllAsync(companyId, 1, 50, party.Name);
            return page.Items.FirstOrDefault(l => l.Id == party.Id)?.PhoneNumber;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The ready-made share for a bill: every template placeholder filled in, phone and file known.</summary>
    public ShareRequest ShareFor(
        BranoRel.Application.Features.Vouchers.Dtos.VoucherDto v,
        BranoRel.Application.Features.Companies.Dtos.CompanyDto c,
        BranoRel.Application.Features.Vouchers.Dtos.VoucherTypeDto? type,
        bool isPos,
        string? phone,
        PartyBalanceInfo? balance = null)
    {
        var source = ProfileFor(v.VoucherCategory, isPos);
        // A shared file is always a page, so a receipt-printer profile is turned into a standard
        // page with one copy.
        var page = !source.IsPagePrinter
            ? source with { Layout = PrintLayout.Page, Design = InvoiceDesign.Standard, Copies = 1 }
            : source with { Copies = 1 };
        // The share uses the plain balance text, while the printed bill uses the category's
        // wording from TextFor.
        var doc = Build(v, c, page, type, null, balance?.Text,
            CompanyFor(c, PrintProfiles.DocumentFor(v.VoucherCategory.ToString(), isPos)));
        var party = doc.Party?.Name ?? v.PartyLedgerName;
        var documentTitle = string.IsNullOrWhiteSpace(page.Title) ? doc.Title : page.Title;
        // The title is lowered first so ToTitleCase changes it: "TAX INVOICE" becomes "Tax
        // Invoice".
        var title = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(documentTitle.ToLowerInvariant());
        var companyName = string.IsNullOrWhiteSpace(c.MailingName) ? c.Name : c.MailingName;
        var amount = ElraTro.Desktop.Core.Sharing.ShareText.Rupees(doc.Total);
        var date = v.VoucherDate.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        var tokens = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["PartyName"] = party ?? "Customer",
            ["VoucherType"] = v.VoucherTypeName,
            ["VoucherNumber"] = v.VoucherNumber,
            ["VoucherDate"] = date,
            ["Amount"] = amount,
            ["CompanyName"] = companyName,
            ["ItemsSummary"] = ElraTro.Desktop.Core.Sharing.ShareText.ItemsSummary(
                doc.Items.Select(i => (i.Name, i.Quantity)), 3),
            ["Narration"] = v.Narration,
            ["CashierName"] = v.CashierName,
            ["DueDate"] = null,
            ["UpiId"] = c.UpiId,
            ["PreviousBalance"] = balance?.PreviousText,
            ["CurrentBalance"] = balance?.NowText,
            ["PartyBalance"] = balance?.NowText,
            ["ConfirmRequest"] = ElraTro.Desktop.Core.Sharing.ShareText.ConfirmText(balance != null)
        };

        // The WhatsApp message.
        var greeting = string.IsNullOrWhiteSpace(party) ? "Dear Customer" : $"Dear {party}";
        var whatsApp = v.VoucherCategory switch
        {
            BranoRel.Domain.Enums.VoucherCategory.Receipt => $"{greeting}, we have received Rs. {amount} on {date} (receipt {v.VoucherNumber}). Thank you! - {companyName}",
            BranoRel.Domain.Enums.VoucherCategory.Payment => $"{greeting}, we have paid Rs. {amount} on {date} (voucher {v.VoucherNumber}). - {companyName}",
            BranoRel.Domain.Enums.VoucherCategory.Purchase or
            BranoRel.Domain.Enums.VoucherCategory.PurchaseOrder => $"{greeting}, please find our {title} {v.VoucherNumber} dated {date} for Rs. {amount}. - {companyName}",
            _ => $"{greeting}, your {title} {v.VoucherNumber} dated {date} for Rs. {amount} from {companyName}." +
                 ((doc.Total > 0 && !string.IsNullOrWhiteSpace(c.UpiId) &&
                   v.VoucherCategory is BranoRel.Domain.Enums.VoucherCategory.Sales or BranoRel.Domain.Enums.VoucherCategory.SalesOrder or BranoRel.Domain.Enums.VoucherCategory.PosInvoice)
                    ? $" Pay by UPI: {c.UpiId!.Trim()}."
                    : string.Empty) +
                 " Thank you for your business!"
        };
        if (balance != null) whatsApp += $" Your balance with us now: Rs. {balance.NowText}.";
        // "Confirm your balance" - only when the profile asks for it and the bill names a party.
        var request = (source.ShowPartyConfirmation && PartyOf(v) != null)
            ? " " + ElraTro.Desktop.Core.Sharing.ShareText.ConfirmText(balance != null)
            : string.Empty;
        whatsApp += request;
        var name = $"{title} {v.VoucherNumber}" + (string.IsNullOrWhiteSpace(party) ? "" : $" {party}");
        var shareDocument = $"{title} {v.VoucherNumber}";
        var share = new ShareRequest(shareDocument,
            ElraTro.Desktop.Core.Sharing.ShareText.CategoryOf(v.VoucherCategory.ToString(), isPos),
            party, phone, tokens, whatsApp)
        {
            VoucherId = v.Id,
            PartyLedgerId = v.PartyLedgerId ?? ReceiptParty.Pick(v.VoucherCategory.ToString(),
                v.Lines.Select(l => (l.LedgerId, l.Side == BranoRel.Domain.Enums.BalanceType.Debit, l.Amount)))
        };
        // The share asks for confirmation exactly when the request text was added to the message.
        share.WantsConfirmation = request.Length > 0;
        share.FileName = name;
        // The HTML file is written only when the share asks for it, not when the share is built.
        share.MakeHtml = () => Task.FromResult(WriteHtml(name, DocumentRenderer.Html(doc, page, false)));
        return share;
    }

    /// <summary>
    /// Prints or previews a batch of vouchers. Designed layouts print per category as one document; text
    /// receipts share one preview window and one printer job, in the order they are given; page bills are
    /// rendered together onto sheets.
    /// </summary>
    public async Task<string> PrintManyAsync(IReadOnlyList<Guid> voucherIds, bool preview, bool isPos = false)
    {
        if (voucherIds.Count == 0) return "Nothing to print.";
        if (voucherIds.Count == 1) return await PrintAsync(voucherIds[0], preview, isPos);

        var companyId = CompanyId;
        await PrepareCompanyProfilesAsync(companyId);
        var company = await _client.Companies.GetByIdAsync(companyId);
        var types = Array.Empty<BranoRel.Application.Features.Vouchers.Dtos.VoucherTypeDto>();
        try { types = (await _client.VoucherTypes.GetAllAsync(companyId)).ToArray(); }
        catch { }

        var bills = new List<(PrintDocument Doc, PrintProfile Profile)>();
        var notes = new List<string>();
        var loaded = new List<BranoRel.Application.Features.Vouchers.Dtos.VoucherDto>();
        foreach (var id in voucherIds)
            loaded.Add(await _client.Vouchers.GetByIdAsync(companyId, id));

        // Designed layouts: each category's vouchers are rendered together as one document; the rest use
        // the built-in templates below.
        var designedIds = new HashSet<Guid>();
        // A category whose designed layout prints is removed from the built-in templates below, so
        // no voucher prints twice.
        foreach (var designedGroup in loaded.GroupBy(v => v.VoucherCategory).Select(g => g.ToList()))
        {
            var designedNote = await DesignedAsync(companyId, designedGroup, preview, isPos);
            if (designedNote == null) continue;
            notes.Add(designedNote);
            foreach (var v in designedGroup) designedIds.Add(v.Id);
        }

        foreach (var v in loaded.Where(x => !designedIds.Contains(x.Id)))
        {
            var profile = ProfileFor(v.VoucherCategory, isPos || v.VoucherCategory == BranoRel.Domain.Enums.VoucherCategory.PosInvoice);
            var balance = profile.ShowPartyBalance ? await PartyBalanceAsync(companyId, v) : null;
            bills.Add((Build(v, company, profile, types.FirstOrDefault(t => t.Id == v.VoucherTypeId), null, balance?.TextFor(v.VoucherCategory),
                CompanyFor(company, PrintProfiles.DocumentFor(v.VoucherCategory.ToString(), isPos || v.VoucherCategory == BranoRel.Domain.Enums.VoucherCategory.PosInvoice))), profile));
        }

        // Text receipts all print with the first receipt's column width in the preview, while each
        // keeps its own profile for the raw bytes.
        var text = bills.Where(b => b.Profile.IsTextPrinter).ToList();
        var pagePrinted = bills.Where(b => !b.Profile.IsTextPrinter).ToList();

        if (text.Count > 0)
        {
            var profile = text[0].Profile;
            var name = $"{text.Count} receipt(s)";
            var job = new PrintJob(name, WriteHtml(name, DocumentRenderer.TextPreviewHtml(name, text, profile.Columns)), profile,
                printer => RawAsync(printer, text.Select(b => (DocumentRenderer.Bytes(b.Doc, b.Profile), $"{b.Doc.Title} {b.Doc.Number}")).ToList()));
            _preview.Show(job, closeAfterPrint: !preview);
            notes.Add(preview ? $"Preview of {text.Count} receipt(s) opened." : $"{text.Count} receipt(s) sent to the printer.");
        }

        if (pagePrinted.Count > 0)
        {
            var html = DocumentRenderer.HtmlMany(pagePrinted, false);
            // One profile per layout keeps the paper settings of every kind of page in the batch.
            var minimumPaper = pagePrinted.GroupBy(b => b.Profile.Layout).Select(g => g.First().Profile).ToList();
            // Each sheet prints with the profile of a bill it holds, otherwise with one of the layout groups' profiles.
            for (var i = 0; i < html.Count; i++)
            {
                var name = html.Count == 1 ? $"{pagePrinted.Count} bills" : $"{pagePrinted.Count} bills ({i + 1} of {html.Count})";
                // A sheet that holds no recognised bill number falls back to the layout groups'
                // profiles in order, and the last one is reused once the sheets outnumber them.
                var paper = HtmlProfile(html[i], pagePrinted) ?? minimumPaper[Math.Min(i, minimumPaper.Count - 1)];
                _preview.Show(new PrintJob(name, WriteHtml(name, html[i]), paper), closeAfterPrint: !preview);
            }
            notes.Add(preview ? $"Preview of {pagePrinted.Count} bill(s) opened." : $"{pagePrinted.Count} bill(s) sent to the printer - each on its own sheet.");
        }

        return string.Join(" ", notes);
    }

    /// <summary>
    /// Empties the designed-layout cache - after the layouts were changed in the Designer, so the next print
    /// uses them (the cache otherwise holds a company's default layout for a minute).
    /// </summary>
    public static void ForgetDesignedDefaults()
    {
        // The cache is static and shared by every printer instance, so clearing it here affects
        // all of them.
        lock (DesignedLock) DesignedDefaults.Clear();
    }

    /// <summary>The company's default designed layout for a category - cached so a batch print costs one lookup.</summary>
    private async Task<BranoRel.Application.Features.Designer.Layouts.PrintLayoutSummaryDto?> DefaultDesignedAsync(Guid companyId, string category)
    {
        lock (DesignedLock)
        {
            // A cached entry is reused for one minute, and a null layout is cached too, so a
            // company without a designed layout is not asked again on every print.
            if (DesignedDefaults.TryGetValue((companyId, category), out var cached) && DateTime.UtcNow - cached.Cached < TimeSpan.FromMinutes(1))
                return cached.Layout;
        }
        // The lookup runs outside the lock; two callers at once may both fetch, and the later
        // write simply wins.
        var layout = await DesignerApis.DefaultLayoutAsync(_client.HttpClient, companyId, category);
        lock (DesignedLock)
            DesignedDefaults[(companyId, category)] = (DateTime.UtcNow, layout);
        return layout;
    }

    /// <summary>
    /// Renders vouchers of one category with the company's default designed layout and prints them as a single
    /// document: previewed in their own window, or sent to the profile's printer when silent.
    /// <c>null</c> when there is no layout worth using - the caller keeps its built-in template.
    /// </summary>
    private async Task<string?> DesignedAsync(Guid companyId, IReadOnlyList<BranoRel.Application.Features.Vouchers.Dtos.VoucherDto> vouchers, bool preview, bool isPos)
    {
        if (vouchers.Count == 0) return null;
        var category = vouchers[0].VoucherCategory.ToString();
        var layout = await DefaultDesignedAsync(companyId, category);
        if (layout == null) return null;
        BranoRel.Application.Features.Designer.Layouts.PrintLayoutRenderDto rendered;
        try
        {
            rendered = await DesignerApis.RenderLayoutAsync(_client.HttpClient, companyId,
                new DesignerApis.RenderBody(layout.Id, null, null, vouchers.Select(v => v.Id).ToList(), null, null));
        }
        catch (Exception ex)
        {
            // A render failure is reported and the standard template takes over, so the bill still
            // prints.
            _preview.Report?.Invoke($"The designed layout \"{layout.Name}\" could not be used ({ErpApi.Friendly(ex)}) - printed with the standard layout.", true);
            return null;
        }
        var name = vouchers.Count == 1 ? $"{vouchers[0].VoucherTypeName} {vouchers[0].VoucherNumber}" : $"{vouchers.Count} vouchers - {rendered.LayoutName}";
        var profile = ProfileFor(vouchers[0].VoucherCategory, isPos || vouchers[0].VoucherCategory == BranoRel.Domain.Enums.VoucherCategory.PosInvoice);
        // A layout whose paper does not fit this printer is not used - the standard template prints instead.
        if (!PrintPaper.Fits(profile, rendered.PaperWidthMm))
            return null;
        var printer = profile.PrinterName;
        // The designed page prints through a plain A4 profile with one copy, keeping only the
        // printer name from the saved profile.
        var quiet = new PrintProfile
        {
            Document = category,
            Layout = PrintLayout.A4,
            PrinterName = printer,
            Copies = 1
        };
        // The page is sized to the layout's paper, in inches; a zero height leaves the length open.
        _preview.Show(new PrintJob(name, WriteHtml(name, rendered.Html), quiet, null,
            ((double)rendered.PaperWidthMm / 25.4,
             rendered.PaperHeightMm > 0 ? (double?)((double)rendered.PaperHeightMm / 25.4) : null,
             0d)), closeAfterPrint: !preview);
        return preview ? $"Preview of {name} opened." : $"{name} sent to {(string.IsNullOrWhiteSpace(printer) ? "the default printer" : printer)}.";
    }

    /// <summary>
    /// A sheet is matched to a bill by finding the HTML-encoded bill number in its markup; the
    /// first bill that matches gives the profile, and a missing match yields null through the
    /// default tuple.
    /// </summary>
    private static PrintProfile? HtmlProfile(string html, IReadOnlyList<(PrintDocument Doc, PrintProfile Profile)> bills) =>
        bills.FirstOrDefault(b => html.Contains(System.Net.WebUtility.HtmlEncode(b.Doc.Number), StringComparison.Ordinal)).Profile;

    /// <summary>Sends each document's raw bytes to the printer; the error message, or <c>null</c> when all went through.</summary>
    private Task<string?> RawAsync(string? printer, IReadOnlyList<(byte[] Bytes, string DocName)> docs) =>
        Task.Run(() =>
        {
            // The raw printer is checked before any document is sent, so an unsupported system
            // sends nothing.
            if (!_raw.IsSupported) return (string?)"Direct printing works on Windows only.";
            try
            {
                // Documents are sent in order, and the first failure stops the rest.
                foreach (var doc in docs)
                    _raw.Print(printer, doc.Bytes, doc.DocName);
                return null;
            }
            catch (Exception ex)
            {
                return (string?)ex.Message;
            }
        });

    /// <summary>
    /// Writes an HTML print page to a temp file and returns its path - the print window loads it in a WebView.
    /// Pages older than two days are cleared on the way.
    /// </summary>
    internal static string WriteHtml(string name, string html)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ElraTro Print");
        Directory.CreateDirectory(dir);
        // Two days is enough time to reprint anything recent - otherwise the folder only ever grows.
        foreach (var stale in Directory.GetFiles(dir, "*.html").Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-2)))
        {
            try { File.Delete(stale); } catch { }
        }
        // Any character not allowed in a file name becomes an underscore.
        var safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // The millisecond time stamp keeps two prints of the same bill from writing the same file.
        var file = Path.Combine(dir, safe + " " + DateTime.Now.ToString("HHmmssfff") + ".html");
        File.WriteAllText(file, html);
        return file;
    }

    /// <summary>
    /// A shop-floor preview of a thermal bill: the actual text inside a paper-width column, shown in the same
    /// window as an A4 preview. There is no print markup involved - the printer gets the ESC/P bytes.
    /// </summary>
    public static string TextPreviewHtml(string title, string text, int columns) =>
        DocumentRenderer.TextPreviewHtml(title, text, columns);

    /// <summary>The text preview of one document at its profile's width.</summary>
    public static string TextPreviewHtml(string title, PrintDocument doc, PrintProfile profile) =>
        DocumentRenderer.TextPreviewHtml(title, new[] { (doc, profile) }, profile.Columns);

    /// <summary>
    /// Prints or previews.
    /// <paramref name="preview"/> true = open the preview window; false = go straight to the printer (a silent
    /// thermal job for a printer-profile, the print window for an A4 bill).
    /// </summary>
    public Task<string> OutputAsync(PrintDocument doc, PrintProfile profile, bool preview, ShareRequest? share = null)
    {
        if (profile.IsTextPrinter)
        {
            // ESC/P is a stream of bytes, not markup - there is no body to show in a web window. A text-mode
            // printer gets a proper preview instead: the actual lines inside a paper-width column, in the same
            // window the A4 preview uses, before anything touches the printer. Silent printing is unchanged.
            var bytes = DocumentRenderer.Bytes(doc, profile);
            var name = doc.Title + " " + doc.Number;
            if (preview)
            {
                var job = new PrintJob(name,
                    WriteHtml(name, TextPreviewHtml(name, doc, profile)), profile,
                    printer => RawAsync(printer, [(bytes, name)]), null, share);
                _preview.Show(job, closeAfterPrint: false);
                // The preview window stays open after printing, so a text receipt can be reprinted
                // from it.
                return Task.FromResult($"Preview of {doc.Number} opened.");
            }
            var printerName = string.IsNullOrWhiteSpace(profile.PrinterName)
                ? InstalledPrinters.Default()
                : profile.PrinterName;
            // Silent text printing needs a printer name, because raw bytes cannot be sent to an
            // unnamed printer.
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException(
                    "No printer is chosen for " + profile.Document + " and Windows has no default printer. " +
                    "Set one in Settings › Printer Configuration.");

            // Confirm AFTER the send, and say so when it did not happen - a silent "sent" hid a real failure
            // when the spooler rejected the job.
            _ = Task.Run(async () =>
            {
                var error = await RawAsync(printerName, [(bytes, name)]);
                _preview.Report?.Invoke(error is null
                    ? $"{doc.Number} sent to {printerName}."
                    : $"{doc.Number} was not printed on {printerName}: {error} Press F8 / Reprint after fixing the printer.",
                    error is not null);
            });
            return Task.FromResult($"{doc.Number} sent to {printerName}.");
        }

        // An A4/standard profile prints through the web page - a real page, to the chosen or the default printer.
        var title = doc.Title + " " + doc.Number;
        var job2 = new PrintJob(title,
            WriteHtml(title, DocumentRenderer.Html(doc, profile, false)), profile, null, null, preview ? share : null);
        _preview.Show(job2, closeAfterPrint: !preview);
        return Task.FromResult(preview
            ? "Preview of " + doc.Number + " opened."
            : doc.Number + " sent to " + (string.IsNullOrWhiteSpace(profile.PrinterName) ? "the default printer" : profile.PrinterName) + ".");
    }

    /// <summary>Maps a company response onto the printable shape the document model uses.</summary>
    public static PrintCompany CompanyOf(BranoRel.Application.Features.Companies.Dtos.CompanyDto c)
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(c.Address))
            lines.AddRange(c.Address.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // State and PIN go on a last address line only when present, joined by a space.
        var tail = string.Join(" ", new[] { c.State, c.PinCode }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (tail.Length > 0) lines.Add(tail);

        return new PrintCompany(
            string.IsNullOrWhiteSpace(c.MailingName) ? c.Name : c.MailingName,
            lines,
            c.Gstin,
            c.PhoneNumber,
            c.Email,
            c.State,
            c.BankName,
            c.BankAccountNumber,
            c.BankIfsc,
            c.BankBranch,
            c.UpiId,
            c.LogoPath,
            c.Pan,
            c.Cin,
            StateCode(c.Gstin, c.State),
            c.UpiPayeeName);
    }

    /// <summary>Maps a loaded voucher, company and template to a printable document.</summary>
    public static PrintDocument Build(
        BranoRel.Application.Features.Vouchers.Dtos.VoucherDto v,
        BranoRel.Application.Features.Companies.Dtos.CompanyDto c,
        PrintProfile p,
        BranoRel.Application.Features.Vouchers.Dtos.VoucherTypeDto? type = null,
        string? eWayBillNo = null,
        string? partyBalance = null,
        PrintCompany? printCompany = null)
    {
        var company = printCompany ?? CompanyOf(c);
        PrintParty? party = null;

        // The bill-to party: the buyer's name, otherwise the party ledger's. The buyer's GSTIN is what makes
        // the "Bill to" GSTIN line appear and what decides the buyer's state code.
        string? partyName = v.BuyerName ?? v.PartyLedgerName;
        if (!string.IsNullOrWhiteSpace(partyName))
        {
            party = new PrintParty(
                partyName,
                string.Join("\n", new[] { v.BuyerAddress, v.BuyerPincode }.Where(x => !string.IsNullOrWhiteSpace(x))),
                v.BuyerState,
                v.BuyerGstin,
                v.BuyerPhoneNumber);
        }

        // A separate "Ship to" block when goods go to a different place. Only printed when it really differs
        // from the buyer's address.
        var shipTo = !v.ShipToSameAsBuyer && !string.IsNullOrWhiteSpace(v.ConsigneeName)
            ? new PrintParty(
                v.ConsigneeName!,
                string.Join("\n", new[] { v.ConsigneeAddress, v.ConsigneePincode }.Where(x => !string.IsNullOrWhiteSpace(x))),
                v.ConsigneeState,
                v.ConsigneeGstin,
                v.ConsigneePhoneNumber)
            : null;

        var items = v.ItemLines.Select(i => new PrintItemLine(
            i.StockItemName, i.HsnCode, i.Quantity, i.UnitSymbol, i.Rate, i.GstRatePercent, i.Amount, i.Narration)).ToList();

        // A line counts as tax when it has a tax head or its ledger name contains one of the tax
        // words.
        var taxLines = v.Lines.Where(l => l.TaxHead != null || TaxWords.Any(t => l.LedgerName.Contains(t, StringComparison.OrdinalIgnoreCase))).ToList();

        IReadOnlyList<(string Label, decimal Amount)> taxRows = taxLines
            .GroupBy(l => l.LedgerName)
            .Select(g => (g.Key, g.Sum(l => l.Amount)))
            .ToList();

        // POS receipts group by the ledger's tax head (GST / VAT / CGST / ...).
        if (p.Document == "POS" || v.VoucherCategory == BranoRel.Domain.Enums.VoucherCategory.PosInvoice)
            taxRows = PosTaxLines.Group(taxLines.Select(l => (Label: l.TaxHead ?? l.LedgerName, l.Amount)));

        // Round-off is signed by side: for Sales and Debit Note a credit round-off adds to the
        // total and a debit one subtracts; for other categories the signs flip. For example, a
        // 0.40 debit round-off on a Sales bill gives -0.40.
        var roundOff = v.Lines.Where(l => l.LedgerName.Contains("Round", StringComparison.OrdinalIgnoreCase))
            .Sum(l => (l.Side == BranoRel.Domain.Enums.BalanceType.Credit) != (v.VoucherCategory is BranoRel.Domain.Enums.VoucherCategory.Sales or BranoRel.Domain.Enums.VoucherCategory.DebitNote)
                ? -l.Amount : l.Amount);
        var itemSum = items.Sum(i => i.Amount);

        decimal total;
        // A voucher with no item lines is an account voucher, and its total is the larger side of
        // the entry.
        if (items.Count > 0)
        {
            var partyLine = v.PartyLedgerId is { } pid ? v.Lines.FirstOrDefault(l => l.LedgerId == pid) : null;
            // When the party's own ledger line exists its amount is the bill total as posted. The
            // item, tax and round-off sum is used only when no party line is found.
            total = partyLine?.Amount ?? itemSum + taxRows.Sum(t => t.Amount) + roundOff;
        }
        else
        {
            // Account vouchers (Payment / Receipt / Contra / Journal)
            total = Math.Max(v.DebitTotal, v.CreditTotal);
        }

        IReadOnlyList<PrintLedgerLine> ledgers = v.Lines
            .Select(l => new PrintLedgerLine(
                l.LedgerName,
                l.Side == BranoRel.Domain.Enums.BalanceType.Debit ? l.Amount : 0,
                l.Side == BranoRel.Domain.Enums.BalanceType.Credit ? l.Amount : 0,
                l.Narration))
            .ToList();

        var title = v.VoucherCategory switch
        {
            BranoRel.Domain.Enums.VoucherCategory.Sales => c.IsGstEnabled ? "TAX INVOICE" : "INVOICE",
            BranoRel.Domain.Enums.VoucherCategory.Purchase => "PURCHASE INVOICE",
            BranoRel.Domain.Enums.VoucherCategory.SalesOrder => "SALES ORDER",
            BranoRel.Domain.Enums.VoucherCategory.PurchaseOrder => "PURCHASE ORDER",
            BranoRel.Domain.Enums.VoucherCategory.Quotation => "QUOTATION",
            BranoRel.Domain.Enums.VoucherCategory.ReceiptNote => "RECEIPT NOTE",
            BranoRel.Domain.Enums.VoucherCategory.DeliveryNote => "DELIVERY CHALLAN",
            BranoRel.Domain.Enums.VoucherCategory.CreditNote => "CREDIT NOTE",
            BranoRel.Domain.Enums.VoucherCategory.DebitNote => "DEBIT NOTE",
            BranoRel.Domain.Enums.VoucherCategory.Receipt => "RECEIPT",
            BranoRel.Domain.Enums.VoucherCategory.Payment => "PAYMENT VOUCHER",
            BranoRel.Domain.Enums.VoucherCategory.Contra => "CONTRA VOUCHER",
            _ => v.VoucherTypeName.ToUpperInvariant()
        };

        // The voucher type's own print title overrides the category-derived one.
        // An empty title keeps the category default.
        if (!string.IsNullOrWhiteSpace(type?.PrintTitle)) title = type.PrintTitle!;

        var invoice = new PrintInvoiceDetails
        {
            NumberLabel = PrintInvoiceDetails.NumberLabelFor(v.VoucherCategory.ToString()),
            IrnAckNo = v.IrnAckNo,
            IrnAckDate = v.IrnAckDate,
            IrnQr = v.IrnQrCode,
            EWayBillNo = eWayBillNo,
            DispatchedThrough = FirstText(v.TransporterName, v.CourierName, v.TransportMode),
            // "LR/RR No" - depending on mode this is the lorry receipt, the rail receipt or the
            // transporter's reference. The date belongs to it, so it is folded in.
            LrRrNo = string.IsNullOrEmpty(v.TransportDocNo)
                ? null
                : v.TransportDocNo + (v.TransportDocDate is { } d ? " dt. " + d.ToString("dd-MMM-yy", System.Globalization.CultureInfo.InvariantCulture) : string.Empty),
            VehicleNo = FirstText(v.VehicleNumber, v.DeliveryVehicleNumber),
            Destination = FirstText(v.ShipToSameAsBuyer ? null : v.ConsigneeState, v.BuyerState) is { } dest
                && !dest.Equals(c.State, StringComparison.OrdinalIgnoreCase) ? dest : null,
            BuyerStateCode = StateCode(v.BuyerGstin, v.BuyerState),
            ShipToStateCode = v.ShipToSameAsBuyer ? null : StateCode(v.ConsigneeGstin, v.ConsigneeState)
        };

        // A POS bill lists its debited legs (round-off aside) as payments, labelled by their narration.
        PrintPosDetails? pos = null;
        if (p.Document == "POS" || v.VoucherCategory == BranoRel.Domain.Enums.VoucherCategory.PosInvoice)
        {
            // Every debited line except round-off counts as a payment.
            var payments = v.Lines
                .Where(l => l.Side == BranoRel.Domain.Enums.BalanceType.Debit &&
                            !l.LedgerName.Contains("Round", StringComparison.OrdinalIgnoreCase))
                .Select(l => (Label: PosPaymentLabel(l.Narration, l.LedgerName), l.Amount))
                .ToList();
            pos = new PrintPosDetails(v.CashierName, null, null, payments, 0, 0, 0);
        }

        // Account vouchers get the books layout: named rows with their amounts, By/To - instead of a raw
        // debit-credit journal listing.
        AccountingVoucherModel? accounting = null;
        if (AccountingVoucherLayout.IsAccounting(v.VoucherCategory.ToString(), items.Count))
        {
            var lines = v.Lines.Select(l => new VoucherPrintLine(l.LedgerName,
                l.Side == BranoRel.Domain.Enums.BalanceType.Debit, l.Amount, l.Narration,
                l.BillAllocations?.Select(b => new VoucherPrintBill(b.RefType.ToString(), b.BillReference, b.Amount, b.DueDate)).ToList())).ToList();
            accounting = AccountingVoucherLayout.Build(v.VoucherCategory.ToString(), v.VoucherTypeName, lines,
                v.DebitTotal, v.CreditTotal, v.Narration, v.ReferenceNumber, p.ShowBillWise, type?.PrintTitle)
                with { CollectedBy = v.CollectedBy, EnteredBy = v.CreatedByName, EnteredAtUtc = v.CreatedAtUtc };
            title = accounting.Title;
            // The accounting layout's total replaces the item-based one, so the amount in words
            // matches the By/To tally.
            total = accounting.Total;                 // what the tally and "In words" declare
            // A single counter account outside a Journal becomes the party, so a receipt with no
            // party ledger still names who paid.
            if (party == null && accounting.Kind != AccountingVoucherKind.Journal && accounting.Accounts.Count == 1)
                party = new PrintParty(accounting.Accounts[0].Name, null, null, null, null);
        }

        return new PrintDocument(
            title,
            company,
            v.VoucherNumber,
            v.VoucherDate,
            party,
            items,
            ledgers,
            taxRows,
            itemSum,
            roundOff,
            total,
            DocumentRenderer.AmountInWords(total),
            v.Narration,
            v.ReferenceNumber,
            partyBalance,
            shipTo,
            v.Irn,
            type?.Declaration,
            type?.Jurisdiction,
            invoice,
            pos,
            accounting);
    }

    /// <summary>POS payment-line label: the cashier's own description when typed, otherwise a
    /// short label for the credit narration, otherwise the ledger name.</summary>
    internal static string PosPaymentLabel(string? narration, string ledgerName)
    {
        var n = narration?.Trim();
        if (string.IsNullOrWhiteSpace(n)) return ledgerName;
        if (n.StartsWith("On credit", StringComparison.OrdinalIgnoreCase)) return "Credit - " + ledgerName;
        // A typed description longer than 40 characters is cut to 40.
        return n.Length > 40 ? n[..40] : n;
    }

    private static readonly string[] TaxWords = ["CGST", "SGST", "UTGST", "IGST", "CESS", "TCS"];

    private static string? FirstText(params string?[] values) =>
        values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim();

    /// <summary>The recipient's 2-digit GST state code from their GSTIN (or the state name's code).</summary>
    public static string? StateCode(string? gstin, string? state)
    {
        // A GSTIN starting with two digits gives the code directly; otherwise the state name is
        // looked up.
        if (!string.IsNullOrWhiteSpace(gstin) && gstin.Trim().Length >= 2 && char.IsDigit(gstin.Trim()[0]) && char.IsDigit(gstin.Trim()[1]))
            return gstin.Trim()[..2];
        return BranoRel.Shared.Constants.GstStateCodes.TryGetCode(state);
    }
}
