using System.Globalization;

namespace ElraTro.Desktop.Core.Masters;

/// <summary>An item of the price list as the matrix import knows it: matched by code (SKU) or name.</summary>
public sealed record SlabItem(Guid StockItemId, string Sku, string Name);

/// <summary>
/// What a matrix sheet gave: its slab columns, the rates per matched item, and how the rows were
/// read (matched / not found / notes).
/// </summary>
public sealed record SlabMatrixImport(
    IReadOnlyList<string> Slabs,
    IReadOnlyDictionary<Guid, List<(string Slab, decimal Rate)>> Rates,
    int RowsRead,
    int Matched,
    IReadOnlyList<string> Unmatched,
    IReadOnlyList<string> Notes);

/// <summary>
/// The price-slab sheets: the matrix (one row per item, one column per slab) and the customer
/// slab assignments, both written by the export and read back by the import.
/// </summary>
public static class PriceSlabSheets
{
    /// <summary>The matrix's leading columns; every column after them is a slab.</summary>
    public static readonly IReadOnlyList<string> MatrixFixedHeaders =
        new[] { "SKU", "Item Name", "Group", "Unit", "Base Rate", "Current Stock" };

    public static readonly IReadOnlyList<string> AssignHeaders =
        new[] { "Customer", "Group", "GSTIN", "Price List", "Assigned Slab", "From (dd-MM-yyyy)", "To (dd-MM-yyyy)" };

    /// <summary>A slab's column header is its name.</summary>
    public static string SlabHeader(string slab) => slab;

    private static readonly string[] SkuColumn = { "SKU", "Item Code", "Code", "Part No" };
    private static readonly string[] NameColumn = { "Item Name", "Item", "Name", "Stock Item" };

    /// <summary>Reads a matrix sheet against the list's items; blank rate cells are left out.</summary>
    public static SlabMatrixImport ImportMatrix(IReadOnlyList<string[]> sheet, IEnumerable<SlabItem> items)
    {
        if (sheet.Count == 0) throw new InvalidDataException("The sheet is empty.");
        var header = sheet[0];
        var si = SheetIo.Column(header, SkuColumn);
        var ni = SheetIo.Column(header, NameColumn);
        if (si < 0 && ni < 0)
            throw new InvalidDataException("The first row must have an \"Item Name\" or \"SKU\" column (export the matrix to see the layout).");

        // Every header that is not one of the fixed columns is a slab.
        var slabCols = new List<(int Col, string Slab)>();
        for (var c = 0; c < header.Length; c++)
        {
            var h = (header[c] ?? string.Empty).Trim();
            if (h.Length == 0 || c == si || c == ni) continue;
            if (MatrixFixedHeaders.Concat(SkuColumn).Concat(NameColumn).Any(f => string.Equals(f, h, StringComparison.OrdinalIgnoreCase))) continue;
            if (slabCols.Any(s => string.Equals(s.Slab, h, StringComparison.OrdinalIgnoreCase))) continue;
            slabCols.Add((c, h));
        }

        var list = items.ToList();
        var bySku = list.Where(i => !string.IsNullOrWhiteSpace(i.Sku))
            .GroupBy(i => i.Sku.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byName = list.Where(i => !string.IsNullOrWhiteSpace(i.Name))
            .GroupBy(i => i.Name.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var rates = new Dictionary<Guid, List<(string Slab, decimal Rate)>>();
        var unmatched = new List<string>();
        var notes = new List<string>();
        int read = 0, matched = 0, badCells = 0;
        for (var r = 1; r < sheet.Count; r++)
        {
            var sku = SheetIo.Cell(sheet[r], si);
            var name = SheetIo.Cell(sheet[r], ni);
            if (sku.Length == 0 && name.Length == 0) continue;
            read++;
            // The code wins over the name, as names repeat and get retyped.
            SlabItem? item = null;
            if (sku.Length > 0) bySku.TryGetValue(sku, out item);
            if (item is null && name.Length > 0) byName.TryGetValue(name, out item);
            if (item is null) { unmatched.Add(name.Length > 0 ? name : sku); continue; }
            matched++;
            if (!rates.TryGetValue(item.StockItemId, out var row)) rates[item.StockItemId] = row = new();
            foreach (var (col, slab) in slabCols)
            {
                var text = SheetIo.Cell(sheet[r], col);
                if (text.Length == 0) continue;
                if (SheetIo.Number(text) is { } rate && rate >= 0) row.Add((slab, Math.Round(rate, 2, MidpointRounding.AwayFromZero)));
                else badCells++;
            }
        }
        if (badCells > 0) notes.Add($"{badCells} rate cell(s) were not a number and were left unchanged.");
        return new SlabMatrixImport(slabCols.Select(s => s.Slab).ToList(), rates, read, matched, unmatched, notes);
    }

    private static readonly string[] SlabColumn = { "Assigned Slab", "Slab", "Price Slab" };
    private static readonly string[] FromColumn = { "From (dd-MM-yyyy)", "From", "From Date" };
    private static readonly string[] ToColumn = { "To (dd-MM-yyyy)", "To", "To Date" };

    /// <summary>
    /// Reads an assignment sheet: each row's customer (by name, alias or GSTIN), slab (one of
    /// <paramref name="slabs"/>) and optional dates, with the reason a row cannot be used.
    /// </summary>
    public static List<SlabAssignmentLine> ImportAssignments(
        IReadOnlyList<string[]> sheet, IReadOnlyList<AssignCustomer> customers, IReadOnlyList<string> slabs, DateTime today)
    {
        if (sheet.Count == 0) throw new InvalidDataException("The sheet is empty.");
        var header = sheet[0];
        var ci = SheetIo.Column(header, SalesmanAssignmentImport.CustomerColumn);
        var si = SheetIo.Column(header, SlabColumn);
        var fi = SheetIo.Column(header, FromColumn);
        var ti = SheetIo.Column(header, ToColumn);
        if (ci < 0 || si < 0)
            throw new InvalidDataException("The first row must have a \"Customer\" column and an \"Assigned Slab\" column (export the assignments to see the layout).");

        var byKey = SalesmanAssignmentImport.CustomerIndex(customers);

        var lines = new List<SlabAssignmentLine>();
        var seen = new Dictionary<Guid, int>();
        for (var r = 1; r < sheet.Count; r++)
        {
            var row = sheet[r];
            var customerText = SheetIo.Cell(row, ci);
            var slabText = SheetIo.Cell(row, si);
            if (customerText.Length == 0 && slabText.Length == 0) continue;

            string? problem = null;
            AssignCustomer? customer = null;
            if (customerText.Length == 0) problem = "Customer is blank";
            else if (!byKey.TryGetValue(SalesmanAssignmentImport.K(customerText), out var found) || found.Count == 0) problem = "Customer not found";
            else if (found.Count > 1) problem = $"Customer name matches {found.Count} ledgers - use the GSTIN or exact name";
            else customer = found[0];

            var slab = slabs.FirstOrDefault(s => string.Equals(s.Trim(), slabText, StringComparison.OrdinalIgnoreCase));
            if (slabText.Length == 0) problem ??= "Assigned Slab is blank";
            else if (slab is null) problem ??= $"Slab \"{slabText}\" is not on this price list";

            DateTime? from = null, to = null;
            var fromText = SheetIo.Cell(row, fi);
            var toText = SheetIo.Cell(row, ti);
            if (fromText.Length > 0 && (from = Date(fromText)) is null) problem ??= $"From date \"{fromText}\" is not a date (dd-MM-yyyy)";
            if (toText.Length > 0 && (to = Date(toText)) is null) problem ??= $"To date \"{toText}\" is not a date (dd-MM-yyyy)";
            if (to is { } t && t < (from ?? today.Date)) problem ??= "The To date is before the From date";

            if (problem is null && customer is not null)
            {
                if (seen.TryGetValue(customer.Id, out var first)) problem = $"Same customer already on row {first}";
                else seen[customer.Id] = r + 1;
            }

            lines.Add(new SlabAssignmentLine(r + 1, customerText, customer?.Id, customer?.Name, slab ?? slabText, from, to, problem));
        }
        return lines;
    }

    /// <summary>dd-MM-yyyy (or another common form), or an Excel day number.</summary>
    private static DateTime? Date(string text)
    {
        string[] forms = { "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MMM-yyyy", "d-MMM-yyyy" };
        if (DateTime.TryParseExact(text, forms, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d.Date;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial is > 20000 and < 80000)
            return DateTime.FromOADate(serial).Date;
        return null;
    }
}
