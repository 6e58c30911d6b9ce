using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Turns the company's saved print templates into the <see cref="PrintProfile"/> the print pipeline works
/// with.
///
/// <para>The editable fields of a template's <c>ConfigJson</c> are resolved into the renderer's
/// <see cref="PrintProfile"/>. When the company has saved nothing for a transaction, the profile is
/// returned unchanged.</para>
/// </summary>
public static class CompanyPrintTemplates
{
    // The defaults the Print Format Builder uses.
    private const string DefaultTerms = "1. Goods once sold will not be taken back without original invoice.\n2. Interest @ 18% p.a. will be charged on overdue payments.\n3. All disputes subject to local jurisdiction.";
    private const string DefaultFooter = "This is a Computer Generated Invoice";
    private const string DefaultTagline = "*** RETAIL TAX INVOICE ***";

    /// <summary>The Document values a company template can apply to. Any other document returns
    /// <see langword="false"/>, so the template never claims it.</summary>
    public static bool Covers(string document) => document switch
    {
        "Sales" or "POS" or "Purchase"
            or "Sales Order" or "Credit Note" or "Quotation"
            or "Delivery Note" or "Debit Note" or "Receipt" or "Payment" or "Journal / Other" => true,
        _ => false,
    };

    /// <summary>Which of the builder's default kinds a document falls under.</summary>
    public static string KindFor(string document) => document switch
    {
        "POS" => "pos",
        "Purchase" or "Debit Note" => "purchase",
        "Receipt" => "receipt",
        "Payment" => "payment",
        "Journal / Other" => "other",
        _ => "sales",
    };

    /// <summary>The documents whose template is saved under their own name rather than under their family's.</summary>
    public static readonly IReadOnlyList<string> OwnDocuments =
        new[] { "Sales Order", "Quotation", "Delivery Note", "Credit Note", "Debit Note" };

    /// <summary>Is this one of the documents saved under its own name rather than under its family's?</summary>
    public static bool HasOwnDocumentDefault(string document) => OwnDocuments.Contains(document);

    /// <summary>
    /// The template bound to exactly this document. For documents without their own default, the
    /// family default for <see cref="KindFor"/> is used.
    /// </summary>
    public static CompanyPrintTemplate? PickForDocument(IEnumerable<CompanyPrintTemplate>? templates, string document)
    {
        // Documents saved under their family's name resolve straight to that family's default
        // flag.
        if (!HasOwnDocumentDefault(document)) return Pick(templates, KindFor(document));
        // Own-name documents match only a template that holds them; the family fallback happens in
        // For.
        return templates?.FirstOrDefault(t => t.Holds(document));
    }

    /// <summary>
    /// The family template a document shares, together with the kind name (<c>"Sales"</c> or
    /// <c>"Purchase"</c>) it is printed as; <see langword="null"/> when there is none.
    /// </summary>
    public static (CompanyPrintTemplate Template, string Kind)? SharedFor(
        IEnumerable<CompanyPrintTemplate>? templates, string document)
    {
        if (!Covers(document)) return null;

        var kind = KindFor(document);

        if (HasOwnDocumentDefault(document))
        {
            var own = Pick(templates, kind);
            return own is null ? null : (own, kind == "purchase" ? "Purchase" : "Sales");
        }

        // Sales and purchase kinds have no family to borrow from, so they share nothing here.
        if (!BorrowsSales(kind)) return null;

        var family = Pick(templates, "sales");
        return family is null ? null : (family, "Sales");
    }

    /// <summary>
    /// The cash-desk kinds (POS, Receipt, Payment, Journal) fall back to the Sales template when the
    /// company has saved nothing for them.
    /// </summary>
    public static bool BorrowsSales(string kind) =>
        kind is "pos" or "receipt" or "payment" or "other";

    /// <summary>The template the company has chosen as the default for this transaction kind,
    /// or <see langword="null"/> when they have chosen none.</summary>
    public static CompanyPrintTemplate? Pick(IEnumerable<CompanyPrintTemplate>? templates, string kind)
    {
        // A null sequence becomes an empty list, so every kind then gives null.
        var all = templates?.ToList() ?? new List<CompanyPrintTemplate>();
        return kind switch
        {
            "pos" => all.FirstOrDefault(t => t.IsDefaultForPos),
            "purchase" => all.FirstOrDefault(t => t.IsDefaultForPurchase),
            "receipt" => all.FirstOrDefault(t => t.IsDefaultForReceipt),
            "payment" => all.FirstOrDefault(t => t.IsDefaultForPayment),
            "other" => all.FirstOrDefault(t => t.IsDefaultForOther),
            _ => all.FirstOrDefault(t => t.IsDefaultForSales),
        };
    }

    /// <summary>The template the company chose for this transaction, or <see langword="null"/> when that
    /// document has nothing to change — the caller then keeps its own profile.</summary>
    public static CompanyPrintTemplate? For(IEnumerable<CompanyPrintTemplate>? templates, string document)
    {
        if (!Covers(document)) return null;

        // The templates are listed once so the picks below don't enumerate the caller's sequence
        // again.
        var all = templates?.ToList();
        var kind = KindFor(document);

        var picked = PickForDocument(all, document);
        if (picked is not null) return picked;

        // With no exact match, an own-name document falls back to its family default. A cash-desk
        // kind with nothing saved borrows the Sales default, and anything else gets no template.
        return HasOwnDocumentDefault(document) ? Pick(all, kind)
             : BorrowsSales(kind)              ? Pick(all, "sales")
             : null;
    }

    // The template holds a complete picture of its document, and an edit writes all of it, so a value
    // that is present but empty is deliberate; only a missing key falls back to the builder's default.
    private static JsonObject Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JsonObject();
        // Malformed JSON or a non-object root reads as an empty object, so every field takes its
        // default.
        try { return JsonNode.Parse(json) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    /// <summary>A switch. <paramref name="fallback"/> applies only when the template says nothing.</summary>
    private static bool B(JsonObject o, string key, bool fallback) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var x) ? x : fallback;

    /// <summary>A string field. Missing means the builder's default; present but empty means the company
    /// has taken the field out and <b>that is what must print</b>.</summary>
    private static string? S(JsonObject o, string key, string? fallback)
    {
        if (!o.ContainsKey(key)) return fallback;
        // A key that holds JSON null, a number or a bool counts as a cleared field and gives null,
        // never the fallback.
        return o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    /// <summary>A number that may have arrived as <c>1</c> or <c>1.0</c> —
    /// <c>JsonValue.TryGetValue&lt;int&gt;</c> takes the former only.</summary>
    private static int I(JsonObject o, string key, int fallback)
    {
        if (o[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<int>(out var i)) return i;
        // A fractional count is truncated toward zero, so 2.9 gives 2 before the clamp.
        if (v.TryGetValue<double>(out var d)) return (int)d;
        return fallback;
    }

    /// <summary>
    /// The company's template applied over the profile, or <paramref name="pc"/> back unchanged when
    /// the company has nothing for it.
    /// </summary>
    public static PrintProfile Resolve(PrintProfile pc, IEnumerable<CompanyPrintTemplate>? templates)
    {
        // One list is shared by For and PickForDocument, so both see the same templates.
        var all = templates?.ToList();
        var template = For(all, pc.Document);
        if (template is null) return pc;

        var exact = Covers(pc.Document) ? PickForDocument(all, pc.Document) : null;
        // The after-save action follows the template only when it is the one picked for this exact
        // document. A POS document printing with the borrowed Sales template keeps its own action,
        // because PickForDocument returns null there.
        return Apply(pc, template, exact is not null && exact.Id == template.Id);
    }

    /// <summary>
    /// Applies the editable fields of <paramref name="template"/> to <paramref name="pc"/>.
    /// <paramref name="afterSaveFromProfile"/> decides whether the template's after-save action is taken
    /// for Sales and POS documents.
    /// </summary>
    public static PrintProfile Apply(PrintProfile pc, CompanyPrintTemplate template,
                                     bool afterSaveFromProfile = true)
    {
        if (template is null) return pc;

        var config = Parse(template.ConfigJson);
        var isPos = pc.Document == "POS";
        // A template with no templateType counts as a tax invoice.
        var posReceipt = S(config, "templateType", "TaxInvoice") == "PosReceipt";

        // The dot-matrix layout does not respond to the template's paper size.
        PrintLayout layout = pc.Layout;
        if (!pc.IsDotMatrix)
        {
            if (isPos || posReceipt)
            {
                // A POS window printing a tax invoice keeps its own layout; a receipt template picks
                // the roll width.
                if (!isPos || posReceipt)
                    layout = S(config, "posPaperWidth", "80mm") == "58mm" ? PrintLayout.Thermal58
                                                                          : PrintLayout.Thermal80;
            }
            else
            {
                // A missing paperSize means A4.
                layout = S(config, "paperSize", "A4") switch
                {
                    "A5" => PrintLayout.A5,
                    "Letter" => PrintLayout.Letter,
                    "80mm" => PrintLayout.Thermal80,
                    "58mm" => PrintLayout.Thermal58,
                    "A4" => PrintLayout.A4,
                    // A value the desktop has no paper size for keeps what the caller asked for.
                    _ => pc.Layout,
                };
            }
        }

        // Only Sales and POS take the template's after-save action; other documents keep their own.
        var afterSave = pc.AfterSave;
        if (pc.Document is "Sales" or "POS" && afterSaveFromProfile)
            afterSave = S(config, "afterSaveAction", "none") switch
            {
                "print" => AfterSaveAction.Print,
                "preview" => AfterSaveAction.Preview,
                _ => AfterSaveAction.Skip,
            };

        var showTerms = B(config, "showTermsAndConditions", true);
        var terms = S(config, "termsText", DefaultTerms);
        // This is the resolved layout, so a POS keeping its caller's thermal layout still prints
        // the tagline.
        var thermalLayout = layout is PrintLayout.Thermal80 or PrintLayout.Thermal58;

        return pc with
        {
            Layout = layout,
            Design = InvoiceDesign.TaxInvoice,
            AfterSave = afterSave,

            Copies = Math.Clamp(I(config, "printNumberOfCopies", 1), 1, 5),

            ShowLogo = B(config, "showLogo", true),
            ShowHsn = B(config, "showHsnColumn", true),
            ShowTaxColumns = B(config, "showHsnTaxTable", true),
            ShowBankDetails = B(config, "showBankDetails", true),
            // UPI and its QR both follow the template's QR switch.
            ShowUpi = B(config, "showUpiQr", true),
            ShowUpiQr = B(config, "showUpiQr", true),

            ShowPartyBalance = B(config, "showPartyBalance", false),
            ShowPartyConfirmation = B(config, "showPartyConfirmation", false),
            PartyConfirmationText = Blank(S(config, "partyConfirmationText", null)),
            ShowBillWise = B(config, "showBillWiseDetails", true),
            ShowCollectedBy = B(config, "showCollectedBy", true),

            ShowEntryDetails = B(config, "showEntryDetails", true),
            ShowItemDescription = B(config, "showItemDescription", true),
            ShowTenderBreakup = B(config, "showTenderBreakup", true),
            ShowTaxBreakup = B(config, "showTaxBreakup", true),
            // An unrecognised value stays on the classic summary.
            TaxSummaryStyle = S(config, "posTaxSummaryStyle", "classic") == "rateTable"
                              ? TaxSummaryStyle.RateTable
                              : TaxSummaryStyle.Classic,

            Terms = showTerms ? Blank(terms) : null,
            Footer = Blank(S(config, "footerText", DefaultFooter)),

            // The tagline is the builder's "Header Text"; it is printed only on a thermal roll.
            HeaderNote = thermalLayout ? Blank(S(config, "taglineText", DefaultTagline))
                       : pc.HeaderNote,
        };
    }

    /// <summary>Empty is how the builder's "Remove" control is recorded, and it must stay empty.</summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// The letterhead, payment and logo overrides a template carries; each is <see langword="null"/>
    /// when the template does not set it.
    /// </summary>
    public static CompanyPrintOverrides Overrides(CompanyPrintTemplate? template)
    {
        // No template means every override is null.
        if (template is null) return new(null, null, null, null, null, null);
        var c = Parse(template.ConfigJson);

        // The first key spelling wins; the second is read only when the first is missing or blank.
        var name = Blank(S(c, "overrideCompanyName", null)) ?? Blank(S(c, "companyNameOverride", null));
        var address = Blank(S(c, "overrideCompanyAddress", null)) ?? Blank(S(c, "companyAddressOverride", null));
        // With the logo switched off, no logo override is returned even when a data URL is saved.
        string? logo = B(c, "showLogo", true) ? Blank(S(c, "logoDataUrl", null)) : null;
        // A missing or unparsable ledger id gives null rather than throwing.
        var bank = Guid.TryParse(S(c, "bankLedgerId", null), out var id) ? id : (Guid?)null;

        return new CompanyPrintOverrides(name, address,
            Blank(S(c, "upiId", null)), Blank(S(c, "upiPayeeName", null)), logo, bank);
    }

    /// <summary>
    /// Writes the profile's settings into the template's <c>ConfigJson</c>, keeping every key it does
    /// not own.
    /// </summary>
    /// <returns>the template's <c>ConfigJson</c></returns>
    public static string WriteInto(string? existingJson, PrintProfile p)
        => WriteInto(existingJson, p, ProfileWritePart.All);

    /// <summary>Writes the selected <paramref name="part"/> of the profile into the template's <c>ConfigJson</c>.</summary>
    public static string WriteInto(string? existingJson, PrintProfile p, ProfileWritePart part)
    {
        var o = Parse(existingJson);

        // Only the thermal rolls make this a POS template.
        var thermal = p.Layout is PrintLayout.Thermal80 or PrintLayout.Thermal58;
        // A dot-matrix profile leaves every paper key as it was, matching Apply, which ignores
        // them for dot matrix.
        if (!p.IsDotMatrix)
        {
            if (thermal)
            {
                // Both keys carry the roll width, so Apply finds it whether it reads posPaperWidth
                // or paperSize.
                o["templateType"] = "PosReceipt";
                o["posPaperWidth"] = p.Layout == PrintLayout.Thermal58 ? "58mm" : "80mm";
                o["paperSize"] = p.Layout == PrintLayout.Thermal58 ? "58mm" : "80mm";
            }
            else
            {
                o["templateType"] = "TaxInvoice";
                o["paperSize"] = p.Layout switch
                {
                    PrintLayout.A5 => "A5",
                    PrintLayout.Letter => "Letter",
                    _ => "A4",
                };
            }
        }

        // Content writes skip the after-save action and the copies; every other part writes them.
        if (part != ProfileWritePart.Content)
        {
            if (p.Document is "Sales" or "POS")
                o["afterSaveAction"] = p.AfterSave switch
                {
                    AfterSaveAction.Print => "print",
                    AfterSaveAction.Preview or AfterSaveAction.Ask => "preview",
                    _ => "none",
                };

            o["printNumberOfCopies"] = Math.Clamp(p.Copies, 1, 5);
        }

        // Printer: only the action and copies above.
        if (part == ProfileWritePart.Printer) return o.ToJsonString();

        // Cleared text is written as the empty string and switches as true/false, rather than leaving
        // the key out.
        o["showLogo"] = p.ShowLogo;
        o["showHsnColumn"] = p.ShowHsn;
        o["showHsnTaxTable"] = p.ShowTaxColumns;
        o["showBankDetails"] = p.ShowBankDetails;
        // Apply reads this one key back into both ShowUpi and ShowUpiQr, so it is true only when
        // both are on.
        o["showUpiQr"] = p.ShowUpi && p.ShowUpiQr;
        o["showPartyBalance"] = p.ShowPartyBalance;

        o["showPartyConfirmation"] = p.ShowPartyConfirmation;
        o["partyConfirmationText"] = p.PartyConfirmationText ?? string.Empty;
        o["showBillWiseDetails"] = p.ShowBillWise;
        o["showCollectedBy"] = p.ShowCollectedBy;
        o["showEntryDetails"] = p.ShowEntryDetails;
        o["showItemDescription"] = p.ShowItemDescription;
        o["showTenderBreakup"] = p.ShowTenderBreakup;
        o["showTaxBreakup"] = p.ShowTaxBreakup;
        o["posTaxSummaryStyle"] = p.TaxSummaryStyle == TaxSummaryStyle.RateTable ? "rateTable" : "classic";

        // Empty terms switch the section off and leave any saved termsText in place. Apply then
        // prints no terms, and switching the section back on in the builder restores the old text.
        o["showTermsAndConditions"] = !string.IsNullOrWhiteSpace(p.Terms);
        if (!string.IsNullOrWhiteSpace(p.Terms)) o["termsText"] = p.Terms.Trim();
        // A cleared footer is stored as "" rather than removed. Apply reads that back as null, not
        // DefaultFooter.
        o["footerText"] = p.Footer?.Trim() ?? string.Empty;

        // The tagline is written only for a thermal template; a tax-invoice template keeps whatever it
        // already had.
        if (thermal && !string.IsNullOrWhiteSpace(p.HeaderNote)) o["taglineText"] = p.HeaderNote.Trim();

        return o.ToJsonString();
    }

    #region Company logo

    /// <summary>
    /// Writes a logo data URL to a file in <paramref name="folder"/>. The file is named for what it
    /// contains, so the same picture is written once.
    ///
    /// <para>Returns <see langword="null"/> for anything this cannot decode or write.</para>
    /// </summary>
    public static string? LogoFile(string? dataUrl, string folder)
    {
        // Only image data URLs are taken; any other scheme gives null before any decoding.
        if (string.IsNullOrWhiteSpace(dataUrl) || !dataUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            return null;

        var header = dataUrl.IndexOf(',');
        if (header < 0 || !dataUrl[..header].Contains(";base64", StringComparison.OrdinalIgnoreCase))
            return null;

        // The first ';' closes the media type, and one always sits before the comma because
        // ";base64" was found there. For "data:image/png;base64,..." the slice from index 5 gives
        // "image/png".
        var ext = dataUrl[5..dataUrl.IndexOf(';')].ToLowerInvariant() switch
        {
            "image/png"     => ".png",
            "image/jpeg"    => ".jpg",
            "image/jpg"     => ".jpg",
            "image/gif"     => ".gif",
            "image/webp"    => ".webp",
            "image/svg+xml" => ".svg",
            _               => null,
        };
        // A media type outside this list writes nothing.
        if (ext is null) return null;

        try
        {
            // Bad base64 throws FormatException, which the handler below turns into null.
            var bytes = Convert.FromBase64String(dataUrl[(header + 1)..]);
            Directory.CreateDirectory(folder);
            // The first 16 hex characters of the SHA-256 hash (64 bits) name the file. The same
            // bytes always give the same name, whatever folder they were cached from.
            var name = Convert.ToHexString(SHA256.HashData(bytes))[..16];
            var path = Path.Combine(folder, $"company-logo-{name}{ext}");
            // A file already saved for these bytes is reused rather than rewritten, so repeat
            // calls with one logo cost only the decode and hash.
            if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
            return path;
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    #endregion
}
