/*
 * Converts sheet files to and from lists of string arrays, one array per row, with the header as
 * the first array. Read picks CSV or xlsx by extension. For xlsx it opens the zip, follows
 * workbook.xml and its relationships to the first sheet, and resolves shared strings. It also pads
 * rows and cells so each value lands at its spreadsheet row and column index. Write builds the
 * whole worksheet XML in memory, then creates the file and adds the package parts. Column, Cell
 * and Number let callers find header columns and pull trimmed text or decimals from the rows read.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace ElraTro.Desktop.Core.Masters;

/// <summary>
/// Reads and writes the import/export sheets: an Excel workbook (.xlsx, first sheet) or a CSV
/// file, as rows of text cells with the header in the first row.
/// </summary>
public static class SheetIo
{
    /// <summary>
    /// SpreadsheetML element namespace, used both to write the worksheet and workbook parts and to
    /// match elements when reading.
    /// </summary>
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute that links a sheet element in workbook.xml to its
    /// relationship.
    /// </summary>
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of the Relationship elements inside the .rels parts.
    /// </summary>
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>The index of the first header cell that matches one of the names (in the
    /// order given), ignoring case and surrounding spaces; -1 when none does.</summary>
    public static int Column(string[] header, params string[] names)
    {
        // Names are tried in the order given, so an earlier name wins even if a later one sits
        // further left; for header ["Rate","MRP"], Column(header, "MRP", "Rate") returns 1.
        foreach (var name in names)
            for (var i = 0; i < header.Length; i++)
                if (string.Equals((header[i] ?? string.Empty).Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return i;
        // Passing this -1 on to Cell yields "" rather than an exception.
        return -1;
    }

    /// <summary>The trimmed cell, or "" when the column is missing (-1) or the row is short.</summary>
    public static string Cell(string[] row, int column)
        => column >= 0 && column < row.Length ? (row[column] ?? string.Empty).Trim() : string.Empty;

    /// <summary>A number typed or stored in a cell ("1,250.50", "2.5", "1E-3"); null when blank or not a number.</summary>
    public static decimal? Number(string text)
    {
        // Commas are dropped as thousands separators, so "1,250.50" parses as 1250.50; with the
        // invariant culture "2,5" becomes 25, not 2.5.
        var t = (text ?? string.Empty).Trim().Replace(",", string.Empty);
        // AllowExponent lets "1E-3" parse to 0.001; text too large for a decimal fails TryParse
        // and gives null.
        return t.Length > 0 && decimal.TryParse(t, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var d)
            ? d : null;
    }

    /// <summary>A value as the text it is written as: numbers in invariant form, true/false as Yes/No.</summary>
    public static string Text(object? value) => value switch
    {
        null => string.Empty,
        string s => s,
        bool b => b ? "Yes" : "No",
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>All rows of the file: a .csv is read as CSV, anything else as an .xlsx workbook.</summary>
    public static List<string[]> Read(string path)
        => string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase)
            ? ReadCsv(File.ReadAllText(path))
            : ReadXlsx(path);

    /// <summary>Writes a one-sheet workbook: the header row, then one row per entry. Numbers are
    /// written as numbers, everything else as text.</summary>
    public static void Write(string path, string sheetName, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<object?>> rows)
    {
        // The sheet XML is complete before File.Create runs, so an exception while enumerating
        // rows leaves any existing file at the path untouched.
        var sheet = new StringBuilder();
        sheet.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
             .Append("<worksheet xmlns=\"").Append(Main.NamespaceName).Append("\"><sheetData>");
        // The 1-based row number, shared by AppendRow through the closure; the header becomes row
        // 1.
        var r = 0;
        void AppendRow(IReadOnlyList<object?> cells)
        {
            r++;
            sheet.Append("<row r=\"").Append(r).Append("\">");
            for (var c = 0; c < cells.Count; c++)
            {
                var v = cells[c];
                // A null cell is left out entirely; later cells still carry their own references,
                // so they keep their columns.
                if (v is null) continue;
                // The A1-style reference; for c = 27 in row 3 this is "AB3".
                var at = ColumnName(c) + r;
                // Only these numeric types are written as numeric values in invariant form; every
                // other value, including digits held in a string, becomes an escaped inline
                // string.
                if (v is byte or short or int or long or float or double or decimal)
                    sheet.Append("<c r=\"").Append(at).Append("\"><v>").Append(Text(v)).Append("</v></c>");
                else
                    sheet.Append("<c r=\"").Append(at).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                         .Append(SecurityElement.Escape(Text(v))).Append("</t></is></c>");
            }
            sheet.Append("</row>");
        }
        // The header goes through the same AppendRow, so it is written as inline-string cells.
        AppendRow(headers.Cast<object?>().ToList());
        foreach (var row in rows) AppendRow(row);
        sheet.Append("</sheetData></worksheet>");

        // File.Create overwrites an existing file; the archive is disposed before the stream,
        // which writes the zip directory.
        using var file = File.Create(path);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next CreateEntry, which Create mode needs
        // because only one entry may be open at a time.
        void Entry(string name, string xml)
        {
            // No byte-order mark, so the bytes start with the XML declaration that names UTF-8.
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write(xml);
        }
        // Declares the content types of the rels, workbook and sheet parts.
        Entry("[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
            "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        // The package root relationship points at the workbook.
        Entry("_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + PackageRel.NamespaceName + "\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        // The sheet's r:id rId1 matches the relationship written in workbook.xml.rels.
        Entry("xl/workbook.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"" + Main.NamespaceName + "\" xmlns:r=\"" + Rel.NamespaceName + "\">" +
            "<sheets><sheet name=\"" + SecurityElement.Escape(SheetName(sheetName)) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        // The relative target "worksheets/sheet1.xml" is what ReadXlsx resolves under "xl/".
        Entry("xl/_rels/workbook.xml.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + PackageRel.NamespaceName + "\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        Entry("xl/worksheets/sheet1.xml", sheet.ToString());
    }

    /// <summary>Excel allows 31 characters and none of : \ / ? * [ ] in a sheet name.</summary>
    private static string SheetName(string name)
    {
        // Drops the forbidden characters, then trims; "Stock: A/B" becomes "Stock AB".
        var clean = new string((name ?? string.Empty).Where(ch => ":\\/?*[]".IndexOf(ch) < 0).ToArray()).Trim();
        // A null name, or one made only of forbidden characters and spaces, falls back to a
        // default name.
        if (clean.Length == 0) clean = "Sheet1";
        return clean.Length > 31 ? clean[..31] : clean;
    }

    /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
    private static string ColumnName(int index)
    {
        var name = string.Empty;
        // Bijective base 26. For index 27: n = 28 gives 'B' and n = 1; then 'A' and n = 0, giving
        // "AB".
        for (var n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>The zero-based column of a cell reference such as "AB12".</summary>
    private static int ColumnIndex(string reference)
    {
        // Reads only the leading capital letters and stops at the row digits; "AB12" gives 1, then
        // 1*26+2 = 28, and the method returns 27.
        var n = 0;
        foreach (var ch in reference)
        {
            if (ch is < 'A' or > 'Z') break;
            n = n * 26 + (ch - 'A' + 1);
        }
        return n - 1;
    }

    /// <summary>
    /// Each part is parsed whole into an XDocument from the open archive.
    /// </summary>
    private static List<string[]> ReadXlsx(string path)
    {
        // The archive stays open for the whole method, because Load opens entries on demand.
        using var zip = ZipFile.OpenRead(path);
        XDocument Load(string name)
        {
            // A missing required part raises InvalidDataException naming that part.
            var entry = zip.GetEntry(name) ?? throw new InvalidDataException("Not an Excel workbook (" + name + " is missing).");
            using var s = entry.Open();
            return XDocument.Load(s);
        }

        // The first sheet of the workbook, through the workbook's relationships.
        var workbook = Load("xl/workbook.xml");
        // The first sheet element in document order is the first tab of the workbook.
        var firstSheet = workbook.Descendants(Main + "sheet").FirstOrDefault()
                         ?? throw new InvalidDataException("The workbook has no sheet.");
        var relId = (string?)firstSheet.Attribute(Rel + "id");
        // If no relationship matches the id, the conventional sheet1 path is used.
        var target = Load("xl/_rels/workbook.xml.rels").Descendants(PackageRel + "Relationship")
            .Where(x => (string?)x.Attribute("Id") == relId).Select(x => (string?)x.Attribute("Target")).FirstOrDefault()
            ?? "worksheets/sheet1.xml";
        // A target starting with "/" is rooted in the package; any other target is relative to the
        // xl folder.
        var sheetPath = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;

        // The shared-string part is optional. Each entry joins all of its t texts, so rich-text
        // runs read as one string.
        var shared = zip.GetEntry("xl/sharedStrings.xml") is null
            ? new List<string>()
            : Load("xl/sharedStrings.xml").Root!.Elements(Main + "si")
                .Select(si => string.Concat(si.Descendants(Main + "t").Select(t => t.Value))).ToList();

        var rows = new List<string[]>();
        foreach (var row in Load(sheetPath).Descendants(Main + "row"))
        {
            var cells = new List<string>();
            foreach (var c in row.Elements(Main + "c"))
            {
                var reference = (string?)c.Attribute("r");
                // A cell without a reference goes to the next free column.
                var col = reference is null ? cells.Count : ColumnIndex(reference);
                while (cells.Count < col) cells.Add(string.Empty);
                var v = (string?)c.Element(Main + "v");
                // With t="s" the value is an index into the shared strings, and an out-of-range
                // index gives "". Booleans become TRUE/FALSE. Any other cell returns its stored
                // value as-is, so numbers keep their stored invariant form.
                var text = (string?)c.Attribute("t") switch
                {
                    "s" => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i >= 0 && i < shared.Count ? shared[i] : string.Empty,
                    "inlineStr" => string.Concat(c.Descendants(Main + "t").Select(t => t.Value)),
                    "b" => v == "1" ? "TRUE" : "FALSE",
                    _ => v ?? string.Empty,
                };
                // A reference left of cells already filled overwrites that slot; otherwise the
                // text is appended.
                if (col < cells.Count) cells[col] = text; else cells.Add(text);
            }
            // A row Excel numbers past the last one read is preceded by the blank rows it skipped.
            if (int.TryParse((string?)row.Attribute("r"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rn))
                while (rows.Count < rn - 1) rows.Add(Array.Empty<string>());
            // Trailing cells are never padded, so rows can differ in length; Cell treats short
            // rows as blank.
            rows.Add(cells.ToArray());
        }
        return rows;
    }

    /// <summary>RFC 4180 CSV: quoted fields may hold commas, quotes ("") and line breaks.</summary>
    private static List<string[]> ReadCsv(string text)
    {
        // Parser state: finished rows, the current row's fields, the field being built, and
        // whether a quote is open.
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // Inside quotes, commas and line breaks are literal; a doubled quote adds one quote,
            // and a single quote closes quoting.
            if (quoted)
            {
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (ch is '\r' or '\n')
            {
                // CRLF counts as one break, and a lone CR or LF also ends a row; a blank line
                // yields a row holding one empty field.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                rows.Add(row.ToArray()); row.Clear();
            }
            else field.Append(ch);
        }
        // Keeps a last row that has no line break after it; text ending in a break adds no extra
        // empty row.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row.ToArray());
        }
        return rows;
    }
}
