
namespace ElraTro.Desktop.Core.Masters;

/// <summary>One component line of a bill of materials — a BOM with N raw materials is N rows,
/// repeating the output so the sheet stays flat.</summary>
public sealed record BomSheetRow(
    string FinishedGoodName, string BomName,
    decimal OutputQuantity,
    string ComponentItemName, decimal ComponentQuantity,
    string? Notes);

/// <summary>The BOM sheet: one row per raw-material line. Parsing is pure and returns names only,
/// no ledger references. Each row names its BOM; an omitted BomName is the standard one.</summary>
public static class BomSheet
{
    public const string DefaultBomName = "Standard BOM";

    public static readonly string[] Headers =
    [
        "FinishedGoodName", "BomName", "OutputQuantity",
        "ComponentItemName", "ComponentQuantity", "Notes",
    ];

    public static List<BomSheetRow> Parse(IReadOnlyList<string[]> sheet, out string? error)
    {
        error = null;
        var rows = new List<BomSheetRow>();
        // The first row is always read as the header, so one row alone holds no data.
        if (sheet.Count < 2) { error = "The sheet has no data rows."; return rows; }

        var header = sheet[0];
        // Headers may use any listed alias; a missing optional column reads as empty cells.
        int fin = SheetIo.Column(header, "FinishedGoodName", "Finished Good", "Finished Item");
        int bom = SheetIo.Column(header, "BomName", "BOM", "Formula");
        int out0 = SheetIo.Column(header, "OutputQuantity", "Output Qty");
        int comp = SheetIo.Column(header, "ComponentItemName", "Component", "Raw Material");
        int qty = SheetIo.Column(header, "ComponentQuantity", "Component Qty", "Qty");
        int notes = SheetIo.Column(header, "Notes", "Remarks");
        // Only the finished good and component columns are required; the rest fall back to
        // defaults.
        if (fin < 0 || comp < 0)
        {
            error = "The sheet needs the FinishedGoodName and ComponentItemName columns. Download the template to see the layout.";
            return rows;
        }

        foreach (var row in sheet.Skip(1))
        {
            var finished = SheetIo.Cell(row, fin);
            var component = SheetIo.Cell(row, comp);
            // Rows missing either name are skipped silently, which lets blank spacer rows through.
            if (finished.Length == 0 || component.Length == 0) continue;
            var bomName = SheetIo.Cell(row, bom);
            var note = SheetIo.Cell(row, notes);
            rows.Add(new BomSheetRow(finished,
                bomName.Length == 0 ? DefaultBomName : bomName,
                Qty(SheetIo.Cell(row, out0)),
                component,
                Qty(SheetIo.Cell(row, qty)),
                note.Length == 0 ? null : note));
        }
        // An error is set even though rows is returned, so callers check error as well as the
        // list.
        if (rows.Count == 0) error = "No usable rows found. Each row needs a FinishedGoodName and a ComponentItemName.";
        return rows;
    }

    // A blank, unreadable or non-positive quantity is 1.
    private static decimal Qty(string s) => SheetIo.Number(s) is { } d && d > 0 ? d : 1m;
}
