using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraTro.Desktop.Core.Printing;

using static PrintProfileChoice;

/// <summary>
/// One option for the "Print with" dropdowns — plain data, no UI type.
/// Kind is "standard" (no company profile), "profile" (a company profile)
/// or "layout" (a designed layout); Id is the profile's or layout's id.
/// </summary>
public sealed record PrintProfileChoice(string Kind, Guid? Id, string Label)
{
    public const string Standard = "standard";
    public const string Profile = "profile";
    public const string Layout = "layout";

    public override string ToString() => Label;
}

/// <summary>
/// Builds the "Print with" options for each printed document and works out which
/// company profile or designed layout prints it.
/// </summary>
public static class PrintProfileChoices
{
    /// <summary>
    /// The order sets the order of rows DocumentsOf returns.
    /// </summary>
    public static readonly IReadOnlyList<string> Documents = new[]
    {
        "Sales", "POS", "Purchase", "Sales Order", "Quotation",
        "Delivery Note", "Credit Note", "Debit Note", "Receipt", "Payment", "Journal / Other",
    };

    /// <summary>The DefaultFor/FlagsFor category a document's preview or print uses.</summary>
    public static string CategoryFor(string document) => document switch
    {
        "Sales" => "Sales",
        "POS" => "PosInvoice",
        "Purchase" => "Purchase",
        "Sales Order" => "SalesOrder",
        "Quotation" => "Quotation",
        "Delivery Note" => "DeliveryNote",
        "Credit Note" => "CreditNote",
        "Debit Note" => "DebitNote",
        "Receipt" => "Receipt",
        "Payment" => "Payment",
        _ => "Journal",
    };

    /// <summary>
    /// The options for a document's "Print with" box — Standard, the company's
    /// templates, the team's active designed layouts — and what the box should
    /// START on: the active designed layout for this document, else the document's
    /// own profile, else Standard.
    /// </summary>
    public static (IReadOnlyList<PrintProfileChoice> Options, PrintProfileChoice Selected) For(
        string document,
        IReadOnlyList<CompanyPrintTemplate> templates,
        IReadOnlyList<DesignedLayoutInfo> layouts)
    {
        var covered = CompanyPrintTemplates.Covers(document);
        var shared = CompanyPrintTemplates.SharedFor(templates, document);

        var options = new List<PrintProfileChoice>
        {
            new(Standard, null, shared is (_, var owner)
                ? $"Same as {owner} (profile: {shared.Value.Template.Name})"
                : covered ? "Standard print (no company profile)" : "Standard print (this PC's settings)"),
        };
        if (covered)
        {
            options.AddRange(templates.OrderBy(t => t.Name)
                .Select(t => new PrintProfileChoice(Profile, t.Id, "Profile: " + t.Name)));
        }
        options.AddRange(layouts.Where(l => l.IsActive).OrderBy(l => l.Name)
            .Select(l => new PrintProfileChoice(Layout, l.Id, "Designed layout: " + l.Name)));

        var category = CategoryFor(document);
        var designed = layouts.FirstOrDefault(l => l.IsActive
            && l.DefaultFor.Contains(category, StringComparer.OrdinalIgnoreCase));
        PrintProfileChoice selected;
        // An active layout naming this category wins over any profile, so it is checked before the
        // profile lookup; the first match in list order is taken if several claim it.
        if (designed is not null)
        {
            // First cannot throw here: the same active layout was added to options above with Kind
            // Layout and its Id.
            selected = options.First(c => c.Kind == Layout && c.Id == designed.Id);
        }
        else
        {
            // PickForDocument is only asked for covered documents; for others the box starts on
            // Standard even when a shared profile prints them.
            var own = covered ? CompanyPrintTemplates.PickForDocument(templates, document) : null;
            selected = own is not null
                ? options.First(c => c.Kind == Profile && c.Id == own.Id)
                : options[0]; // Standard
        }
        return (options, selected);
    }

    /// <summary>DefaultFor flags for a profile under a category/kind — the profile's own
    /// defaults, this category toggled.</summary>
    public static PrintDefaultFlags Flags(CompanyPrintTemplate t, string kind, bool on)
        => PrintDefaultFlags.Of(t).With(kind, on);

    /// <summary>
    /// Diff a document's "Print with" choice against the current defaults: the layouts
    /// whose DefaultFor gains or loses this document's category, and the profiles whose
    /// default flags change.
    /// </summary>
    public static (IReadOnlyList<(Guid Id, IReadOnlyList<string> DefaultFor)> SetDefaultsFor,
                   IReadOnlyList<(Guid Id, PrintDefaultFlags Flags)> Profiles)
        Plan(string document, PrintProfileChoice choice,
             IReadOnlyList<CompanyPrintTemplate> templates,
             IReadOnlyList<DesignedLayoutInfo> layouts)
    {
        var set = new List<(Guid Id, IReadOnlyList<string> DefaultFor)>();
        var category = CategoryFor(document);
        foreach (var l in layouts)
        {
            var has = l.DefaultFor.Contains(category, StringComparer.OrdinalIgnoreCase);
            var chosen = choice.Kind == Layout && choice.Id == l.Id;
            // Every layout other than the chosen one loses this category, so at most one layout
            // keeps it; the comparison ignores case, as the lookup does.
            if (has && !chosen) set.Add((l.Id, l.DefaultFor.Where(c => !c.Equals(category, StringComparison.OrdinalIgnoreCase)).ToList()));
            // Append is only reached when no casing of the category is present, so no duplicate is
            // added.
            if (!has && chosen) set.Add((l.Id, l.DefaultFor.Append(category).ToList()));
        }

        var profiles = new List<(Guid Id, PrintDefaultFlags Flags)>();
        if (CompanyPrintTemplates.Covers(document))
        {
            var kind = CompanyPrintTemplates.KindFor(document);
            var onlyThis = CompanyPrintTemplates.HasOwnDocumentDefault(document);
            var current = CompanyPrintTemplates.PickForDocument(templates, document);
            if (choice.Kind == Profile)
            {
                var t = choice.Id is { } id ? templates.FirstOrDefault(x => x.Id == id) : null;
                // A profile that already prints this document gets no change, so re-picking the
                // current choice plans nothing.
                if (t is not null && current?.Id != t.Id)
                {
                    // Documents with their own default flag only touch that flag; others toggle
                    // the whole kind, which can also affect documents sharing it.
                    profiles.Add((t.Id, onlyThis ? PrintDefaultFlags.WithDocument(t, document, true) : Flags(t, kind, true)));
                }
            }
            else if (choice.Kind == Standard && current is not null)
            {
                // Standard clears the flag on the profile that prints the document now; with none,
                // nothing changes.
                profiles.Add((current.Id, onlyThis ? PrintDefaultFlags.WithDocument(current, document, false) : Flags(current, kind, false)));
            }
        }
        return (set, profiles);
    }

    /// <summary>
    /// What is printed with <paramref name="document"/> right now — same resolution
    /// chain as printing/previewing: an active designed layout, else the covered
    /// profile (own first), else the shared profile, else Standard (null, null).
    /// </summary>
    public static (string Kind, Guid? Id, string? Label, bool Shared) PrintedWith(
        string document, IReadOnlyList<CompanyPrintTemplate> templates,
        IReadOnlyList<DesignedLayoutInfo> layouts)
    {
        var category = CategoryFor(document);
        var designed = layouts.FirstOrDefault(l => l.IsActive
            && l.DefaultFor.Contains(category, StringComparer.OrdinalIgnoreCase));
        if (designed is not null) return (Layout, designed.Id, designed.Name, false);
        // Covers is checked first because PickForDocument is only consulted for covered documents,
        // matching For.
        if (CompanyPrintTemplates.Covers(document)
            && CompanyPrintTemplates.PickForDocument(templates, document) is { } own)
        {
            return (Profile, own.Id, own.Name, false);
        }
        var shared = CompanyPrintTemplates.SharedFor(templates, document);
        // A shared profile is reported with Shared true so callers can tell it is borrowed from
        // another document.
        return shared is { Template: var t }
            ? (Profile, t.Id, t.Name, true)
            : (Standard, null, null, false);
    }

    /// <summary>
    /// Everything a company profile currently governs: the documents it is printed
    /// with (shared ones flagged) and the designed layouts that print in its place.
    /// </summary>
    public static (IReadOnlyList<(string Document, bool Shared)> Documents,
                   IReadOnlyList<(string Document, string LayoutName)> Layouts)
        DocumentsOf(Guid profileId,
                    IReadOnlyList<CompanyPrintTemplate> templates,
                    IReadOnlyList<DesignedLayoutInfo> layouts)
    {
        var documents = new List<(string, bool)>();
        var layoutRows = new List<(string, string)>();
        foreach (var doc in Documents)
        {
            var (kind, id, label, shared) = PrintedWith(doc, templates, layouts);
            if (kind == Profile && id == profileId) documents.Add((doc, shared));
            // An active designed layout printing a document this profile would otherwise print.
            if (kind == Layout)
            {
                // Resolving again without layouts shows what would print if the layout were
                // removed, so only layouts displacing this profile are listed.
                var (pk, pid, _, _) = PrintedWith(doc, templates, System.Array.Empty<DesignedLayoutInfo>());
                if (pk == Profile && pid == profileId)
                    layoutRows.Add((doc, label!));
            }
        }
        return (documents, layoutRows);
    }
}
