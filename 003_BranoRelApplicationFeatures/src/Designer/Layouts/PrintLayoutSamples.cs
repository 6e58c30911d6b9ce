/*
 * Seeds and upgrades a company's bundled print layouts. Missing compares existing kind/name pairs
 * against PrintLayoutTemplates.All(). AddMissingAsync reads the company's layouts and passes the
 * missing ones to AddTo, while AddToNewCompany passes the whole set. AddTo only queues entities on
 * the context, so the caller must save changes. UpgradeUnchangedAsync swaps in the current
 * template JSON only where a layout's id-free fingerprint equals the previous shipped version.
 */
using System.Text.Json.Serialization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Layouts;

public static class PrintLayoutSamples
{
    // The bundled templates a company doesn't have yet, matched on kind+name
    // (case-insensitive, trimmed).
    public static IReadOnlyList<PrintLayoutTemplateDto> Missing(
        IEnumerable<(string Kind, string Name)> existing)
    {
        // Key joins trimmed kind and name with "|", so (" Document", "A5 Money Receipt ") and
        // ("document", "a5 money receipt") both give a key the case-insensitive set treats as
        // equal.
        var have = existing.Select(e => Key(e.Kind, e.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return PrintLayoutTemplates.All()
            .Where(t => !have.Contains(Key(t.Kind, t.Name)))
            .ToList();
    }

    // Seeds missing prints for THIS company — idempotent, existing untouched.
    public static async Task<int> AddMissingAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // IgnoreQueryFilters makes rows that query filters would hide still count as existing, so
        // they are not seeded a second time.
        var existing = await db.PrintLayouts.IgnoreQueryFilters()
            .Where(l => l.CompanyId == companyId)
            .Select(l => new { l.Kind, l.Name })
            .ToListAsync(ct);

        return AddTo(db, companyId,
            Missing(existing.Select(e => (e.Kind, e.Name))));
    }

    // A brand-new company gets the whole default set.
    public static int AddToNewCompany(IApplicationDbContext db, Guid companyId)
        => AddTo(db, companyId, PrintLayoutTemplates.All());

    private static int AddTo(IApplicationDbContext db, Guid companyId,
        IReadOnlyList<PrintLayoutTemplateDto> samples)
    {
        foreach (var t in samples)
            db.PrintLayouts.Add(new PrintLayout(
                companyId, t.Name, t.Kind, t.LayoutJson));

        // The count is of layouts queued on the context, not of rows saved.
        return samples.Count;
    }

    private static string Key(string kind, string name)
        => kind.Trim() + "|" + name.Trim();

    // Auto-updates specific seeded prints still identical to their previous shipped
    // version (fingerprint match) — a customised print stays untouched.
    public static async Task<int> UpgradeUnchangedAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        (string Name, PrintLayoutDefinition Old)[] dirty =
        [
            ("A5 Money Receipt", PrintLayoutTemplates.A5MoneyReceiptV1()),
        ];

        var updated = 0;
        foreach (var (name, old) in dirty)
        {
            var now = PrintLayoutTemplates.All().FirstOrDefault(t =>
                t.Name == name && t.Kind == "Document");
            // If the current bundle no longer has this template, there is nothing to upgrade to.
            if (now == null) continue;
            var oldPrint = Fingerprint(old);

            var printLayouts = await db.PrintLayouts.Where(l =>
                l.CompanyId == companyId && l.Kind == "Document" && l.Name == name)
                .ToListAsync(ct);
            foreach (var l in printLayouts)
                if (IsSame(l.LayoutJson, oldPrint))
                {
                    // The name stays and only the JSON is replaced; the tracked change is
                    // persisted by the caller's save.
                    l.Update(l.Name, now.LayoutJson);
                    updated++;
                }
        }
        return updated;
    }

    // Compare ignoring element ids.
    private static bool IsSame(string json, string fingerprint)
    {
        // JSON that fails to parse with PrintLayoutException counts as customised and is left
        // alone.
        try { return Fingerprint(PrintLayoutDefinition.Parse(json)) == fingerprint; }
        catch (PrintLayoutException) { return false; }
    }

    internal static string Fingerprint(PrintLayoutDefinition def)
    {
        // Ids are blanked on the passed definition itself, in both Elements and HeaderElements, so
        // ids that differ between copies don't break the comparison.
        foreach (var band in def.Bands)
            foreach (var el in band.Elements.Concat(band.HeaderElements))
                el.Id = string.Empty;
        return def.ToJson();
    }
}
