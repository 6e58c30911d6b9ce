/*
 * Turns a physical-count spreadsheet into a counted total per catalog item. ImportSheet finds its
 * columns by header aliases and builds normalized lookups over the items. It then matches each
 * data row by code, then barcode, then a name that only one item has. Lines that match nothing, or
 * have bad quantities, are collected rather than guessed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElraTro.Desktop.Core.Masters;

namespace ElraTro.Desktop.Core.Inventory;

/// <summary>The book / physical / difference trio and its spreadsheet.</summary>
public static class PhysicalCount
{
    /// <summary>
    /// Each header here is one of the aliases ImportSheet looks for, so a sheet written with these
    /// columns reads back.
    /// </summary>
    public static readonly string[] SheetHeaders =
        { "Item Code", "Item Name", "Group", "Unit", "Book Stock", "Counted Qty" };

    /// <summary>Counted minus book.</summary>
    public static decimal Difference(decimal book, decimal counted) => counted - book;

    /// <summary>Matches the count sheet to items (code, else barcode, else a UNIQUE name — many lines per item sum up) and totals the counted quantities.</summary>
    public static CountImport ImportSheet(IReadOnlyList<string[]> sheet, IEnumerable<CountItem> items)
    {
        // Row 0 is the header, so at least one more row is needed.
        if (sheet.Count < 2) throw new InvalidDataException("The count sheet has no data rows.");
        string[] h = sheet[0];
        int iCode = SheetIo.Column(h, "Item Code", "Code", "SKU", "Part No", "Product SKU / Part No");
        int iName = SheetIo.Column(h, "Item Name", "Item", "Name", "Product");
        int iBarcode = SheetIo.Column(h, "Barcode", "EAN");
        int iQty = SheetIo.Column(h, "Counted Qty", "Counted", "Physical Qty", "Physical Stock", "Actual Qty", "Qty", "Quantity");
        if (iQty < 0) throw new InvalidDataException("The first row needs a \"Counted Qty\" column.");
        if (iName < 0 && iCode < 0 && iBarcode < 0) throw new InvalidDataException("The first row needs an \"Item Name\", \"Item Code\" or \"Barcode\" column.");

        List<CountItem> catalog = items.ToList();
        // When two items share a normalized code or barcode, the first one wins. Blank keys are
        // dropped, so an empty cell can never match.
        Dictionary<string, CountItem> byCode = catalog.Where(i => Key(i.Code).Length > 0).GroupBy(i => Key(i.Code)).ToDictionary(g => g.Key, g => g.First());
        Dictionary<string, CountItem> byBarcode = catalog.Where(i => Key(i.Barcode).Length > 0).GroupBy(i => Key(i.Barcode)).ToDictionary(g => g.Key, g => g.First());
        // Names keep every item under each key, so the loop below can tell when a name is
        // ambiguous.
        Dictionary<string, List<CountItem>> byName = catalog.GroupBy(i => Key(i.Name)).Where(g => g.Key.Length > 0).ToDictionary(g => g.Key, g => g.ToList());

        var counted = new Dictionary<Guid, decimal>();
        var unmatched = new List<string>();
        var problems = new List<string>();
        int rowsRead = 0;
        for (int r = 1; r < sheet.Count; r++)
        {
            string[] row = sheet[r];
            string code = SheetIo.Cell(row, iCode), name = SheetIo.Cell(row, iName), barcode = SheetIo.Cell(row, iBarcode), q = SheetIo.Cell(row, iQty);
            // Lines with no identifier or no quantity are skipped silently and are not counted in
            // RowsRead.
            if (code.Length == 0 && name.Length == 0 && barcode.Length == 0) continue;
            if (q.Length == 0) continue;
            rowsRead++;

            CountItem? item = (code.Length > 0 && byCode.TryGetValue(Key(code), out CountItem? ic)) ? ic
                : (barcode.Length > 0 && byBarcode.TryGetValue(Key(barcode), out CountItem? ib)) ? ib
                : null;
            // A name is tried only when code and barcode found nothing. A shared name is reported
            // as a problem, and r + 1 is the sheet's own row number because the header is row 1.
            if (item is null && name.Length > 0 && byName.TryGetValue(Key(name), out List<CountItem>? hits))
            {
                if (hits.Count == 1) item = hits[0];
                else { problems.Add($"Row {r + 1}: \"{name}\" matches {hits.Count} items - add the item code."); continue; }
            }
            if (item is null) { unmatched.Add(name.Length > 0 ? name : code.Length > 0 ? code : barcode); continue; }
            // An unreadable quantity becomes -1, so it is rejected by the same check as a negative
            // value.
            decimal v = SheetIo.Number(q) ?? -1m;
            if (v < 0) { problems.Add($"Row {r + 1}: counted quantity \"{q}\" is not a number of 0 or more."); continue; }
            // Several lines for one item add up, so 4 and 6 give 10.
            counted[item.Id] = counted.GetValueOrDefault(item.Id) + v;
        }
        return new CountImport(counted, rowsRead, unmatched, problems);
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "AB-12 x" and "ab12X" both become "ab12x";
    /// null gives an empty key.
    /// </summary>
    internal static string Key(string? s) => new((s ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}

public sealed record CountItem(Guid Id, string Name, string Code, string Barcode);

/// <summary>What a count sheet gave us: the totalled counted quantity per matched item, plus the lines that matched nothing — reported, never guessed at.</summary>
public sealed record CountImport(IReadOnlyDictionary<Guid, decimal> Counted, int RowsRead, IReadOnlyList<string> Unmatched, IReadOnlyList<string> Problems);
