using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Barcodes;

/// <summary>
/// Issues barcodes while a list of items is being saved without handing the same number
/// out twice. The numbers a company already has are loaded first — every barcode issued
/// before, plus every value still typed in an item's barcode field — and each new number
/// is checked against that set as well as recorded in it.
///
/// A branch company holds no counter, so StartAsync refuses to start there. The
/// IssuedBarcode rows and new counters are added to the context directly; the caller saves them.
/// </summary>
public sealed class BarcodeBatch
{
    /// <summary>
    /// Each loop attempt consumes one counter value, so this bounds how many taken numbers a single
    /// call will skip before giving up.
    /// </summary>
    private const int MaxAttempts = 100000;

    private readonly IApplicationDbContext _db;
    private readonly Guid _companyId;
    private readonly HashSet<string> _taken;
    private readonly Dictionary<string, BarcodeSequence> _sequences;

    public BarcodeGenerationSetting Setting { get; }

    private BarcodeBatch(IApplicationDbContext db, Guid companyId, BarcodeGenerationSetting setting,
                         HashSet<string> taken, Dictionary<string, BarcodeSequence> sequences)
    {
        _db         = db;
        _companyId  = companyId;
        Setting     = setting;
        _taken      = taken;
        _sequences  = sequences;
    }

    /// <summary>
    /// Reads the settings, the barcodes already in use and the company's counters before
    /// new barcodes are issued, and refuses to start in a branch company.
    /// </summary>
    public static async Task<BarcodeBatch> StartAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct,
                                                      BarcodeGenerationSetting? setting = null)
    {
        if (await BarcodeIssuer.IsBranchAsync(db, companyId, ct))
        {
            throw new ConflictException(
                "This company is a branch: barcodes are generated at HQ, so one barcode is never given to two items in " +
                "different branches. Create the item at HQ and send it here (it arrives with its barcode), or type the barcode.");
        }

        // The caller may pass the setting it already read.
        setting ??= await BarcodeIssuer.GetSettingOrDefaultAsync(db, companyId, ct);

        // Case is ignored so a code typed in lower case still blocks the same code in upper case;
        // values are trimmed before they are added or looked up.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var issued = await db.IssuedBarcodes.AsNoTracking()
                             .Where(b => b.CompanyId == companyId).Select(b => b.Code).ToListAsync(ct);
        // Trimming here matches Reserve and IsTaken, so " 123" and "123" count as the same number.
        foreach (var code in issued) taken.Add(code.Trim());

        // A deactivated item still owns its barcode, so the query filters are ignored here.
        var typed = await db.StockItems.IgnoreQueryFilters().AsNoTracking()
                            .Where(s => s.CompanyId == companyId && s.Barcode != null && s.Barcode != "")
                            .Select(s => s.Barcode!).ToListAsync(ct);

        foreach (var code in typed) taken.Add(code.Trim());

        // A scope should have one counter, but if duplicates exist only the first is used, so
        // ToDictionary cannot throw on a repeated key.
        var sequences = (await db.BarcodeSequences.Where(s => s.CompanyId == companyId).ToListAsync(ct))
                        .GroupBy(s => s.ScopeKey, StringComparer.Ordinal)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        return new BarcodeBatch(db, companyId, setting, taken, sequences);
    }

    /// <summary>
    /// Records a barcode the caller has already decided to keep — one typed in the Item
    /// barcode field — so a generated barcode cannot be given to another item next to it.
    /// </summary>
    public void Reserve(string? code)
    {
        if (!string.IsNullOrWhiteSpace(code)) _taken.Add(code.Trim());
    }

    /// <summary>Whether a barcode number is already in use in this company.</summary>
    public bool IsTaken(string code) => _taken.Contains(code.Trim());

    /// <summary>
    /// The next free barcode number for an item, following the company's settings:
    /// a code from one counter per scope, skipping numbers that are already taken.
    /// </summary>
    public string Next(StockItemGroup? group, StockCategory? category, Guid stockItemId)
    {
        string scopeKey;
        Func<long, string> build;
        string exhausted;

        // Strategy and Symbology are compared as exact, case-sensitive strings; any strategy other
        // than "Combination" and "GroupWise" falls through to one company-wide "SEQ:ALL" counter.
        if (Setting.Strategy == "Combination")
        {
            var groupCode    = MasterCode(group?.Code, group?.Name, "Item group", "Item Groups", Setting.GroupCodeWidth, group == null);
            var categoryCode = MasterCode(category?.Code, category?.Name, "Stock category", "Stock Categories", Setting.CategoryCodeWidth, category == null);

            // The settings report how many digits are left for the item number once the prefix and
            // both codes take their share; below one, no EAN-13 number can be built.
            if (Setting.Symbology == "EAN-13" && Setting.EanCombinationDigits < 1)
            {
                throw new ConflictException(
                    "The EAN prefix, group code and category code use all 12 digits. Shorten one of them in the Barcode Generation Setting.");
            }

            // The counter is per group+category pair. "NONE" stands in for a missing group or category.
            scopeKey = $"SEQ:GC:{group?.Id.ToString("N") ?? "NONE"}:{category?.Id.ToString("N") ?? "NONE"}";
            build    = n => BarcodeFormat.BuildCombination(Setting, groupCode, categoryCode, n);
            exhausted = $"All item numbers for group {groupCode.ToString().PadLeft(Setting.GroupCodeWidth, '0')} / " +
                        $"category {categoryCode.ToString().PadLeft(Setting.CategoryCodeWidth, '0')} are used up. " +
                        "Increase the item code width in the Barcode Generation Setting.";
        }
        else
        {
            var groupWise = Setting.Strategy == "GroupWise";
            scopeKey = groupWise ? $"SEQ:G:{group?.Id.ToString("N") ?? "NONE"}" : "SEQ:ALL";

            // Only EAN-13 group-wise numbers carry a group code; other symbologies get 0 here and
            // receive the group name instead.
            var groupCode = groupWise && Setting.Symbology == "EAN-13" && group != null
                ? GroupCode(group.Id)
                : 0;

            build    = n => BarcodeFormat.Build(Setting, groupCode, group?.Name, n);
            exhausted = "All barcode numbers allowed by the current Barcode Generation Setting are used up. " +
                        "Use a shorter EAN prefix or another strategy.";
        }

        var sequence = Sequence(scopeKey);

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // A null from the builder means the counter has passed what the format can hold, so
            // taken numbers are never retried once the range ends.
            var code = build(sequence.Next()) ?? throw new ConflictException(exhausted);

            // Add() returns false when the number is already taken.
            if (!_taken.Add(code)) continue;

            // Each issued number is recorded against the item in the same unit of work, so the
            // next StartAsync sees it even if the item's barcode field is later cleared.
            var issued = new IssuedBarcode(_companyId, code, scopeKey, DateTimeOffset.UtcNow);
            issued.AssignTo(stockItemId);
            _db.IssuedBarcodes.Add(issued);
            return code;
        }

        throw new ConflictException("Could not find a free barcode number. Please try again.");
    }

    /// <summary>
    /// The number a group's or category's own master-data code stands for in the
    /// combination strategy — "001" is 1. A missing master gives 0; a master with no
    /// number code, or one too long for its width, gets a message saying what to change.
    /// </summary>
    private static int MasterCode(string? code, string? name, string kind, string screen, int width, bool none)
    {
        if (none) return 0;

        var number = BarcodeFormat.MasterCodeNumber(code);

        if (number is not int value)
        {
            throw new ConflictException(
                $"{kind} '{name}' has no number code. Open {screen}, give it a code (e.g. 001) and try again.");
        }

        if (value.ToString(System.Globalization.CultureInfo.InvariantCulture).Length > width)
        {
            throw new ConflictException(
                $"{kind} '{name}' has code {code}, which does not fit the code width of {width} digit(s) in the Barcode Generation Setting.");
        }

        return value;
    }

    /// <summary>
    /// A new counter is tracked in the context and cached, so later calls in this batch keep
    /// counting from it instead of creating a second row for the scope.
    /// </summary>
    private BarcodeSequence Sequence(string scope, long start = 0)
    {
        if (_sequences.TryGetValue(scope, out var existing))
        {
            return existing;
        }

        var created = new BarcodeSequence(_companyId, scope, start);
        _db.BarcodeSequences.Add(created);
        _sequences[scope] = created;
        return created;
    }

    /// <summary>
    /// The number placed after the EAN prefix in group-wise mode. Each distinct group
    /// gets its own number, in the order the groups were first seen, so the same group
    /// always maps to the same number; more than 99 groups is refused.
    /// </summary>
    private int GroupCode(Guid groupId)
    {
        // The group's assigned number is kept as a counter row whose start value is that number,
        // which persists the mapping across batches.
        var key = $"GROUPCODE:{groupId:N}";
        if (_sequences.TryGetValue(key, out var assigned))
        {
            return (int)assigned.LastValue;
        }

        // "GROUPCODE:LAST" only hands out group numbers: the first group gets 1, the second 2, and
        // so on.
        var assign = Sequence("GROUPCODE:LAST");
        var next = assign.Next();
        // The counter has already advanced when this throws; the caller must not save after the
        // exception or the number is lost.
        if (next > 99)
        {
            throw new ConflictException(
                "Group-wise barcodes support up to 99 item groups. Switch the Barcode Generation Setting to Sequential.");
        }

        Sequence(key, next);
        return (int)next;
    }
}
