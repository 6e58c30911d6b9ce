namespace ElraTro.Desktop.Core.Masters;

/// <summary>A customer as far as the bulk-assign import knows it - name plus the identifiers a row can be
/// matched by (name, aliases, GSTIN, mobile).</summary>
public sealed record AssignCustomer(Guid Id, string Name, IReadOnlyList<string> Aliases, string Gstin, string Phone);

public sealed record AssignSalesman(Guid Id, string Name, string Code);

/// <summary>
/// One row of the import, with how it was read broken down so nobody has to take a "0 rows" on faith -
/// which cells the customer and salesman were read from, what we made of them, and why a row didn't work.
/// </summary>
/// <param name="SheetRow">1-based, counting the header - so an error points at the row you'd scroll to.</param>
/// <param name="ClearSalesman">A blank salesman cell, or one of the words none / nil / na, clears the
/// customer's salesman.</param>
public sealed record AssignmentLine(
    int SheetRow, string CustomerText, string SalesmanText,
    Guid? CustomerId, string? CustomerName, Guid? SalesmanId, string? SalesmanName,
    bool ClearSalesman, string? Problem)
{
    public bool IsOk => Problem is null;

    public string Status => Problem ?? (ClearSalesman ? "Will clear salesman" : "Ready");
}

/// <summary>
/// Bulk assign salesman to customers, done as data: a spreadsheet with a customer column and a salesman
/// column, matched against the ledgers and salesman list already loaded. Every row is checked before
/// anything is written.
/// </summary>
public static class SalesmanAssignmentImport
{
    /// <summary>What makes a customer cell look like a customer and not a salesman - "Party", "Ledger Name"
    /// and "Name" all count, because people rename their headers and that shouldn't be what
    /// stops the import.</summary>
    public static readonly string[] CustomerColumn =
        { "Customer", "Customer Name", "Party", "Party Name", "Ledger", "Ledger Name", "Name" };

    public static readonly string[] SalesmanColumn =
        { "Salesman", "Salesman Name", "Salesman Code", "Executive", "Sales Executive", "Assigned Salesman" };

    /// <summary>The header the downloadable template is written with - customer and salesman, plus the
    /// identifiers a deployment that files by code rather than names can use instead.</summary>
    public static readonly string[] TemplateHeaders = { "Customer", "Salesman", "GSTIN", "Mobile" };

    /// <summary>
    /// Keeps letters and digits, lower-cased, so "ACME Traders", "acme-traders" and "Acme
    /// Traders." all become the key "acmetraders".
    /// </summary>
    internal static string K(string? s) =>
        new(((s ?? string.Empty).Where(char.IsLetterOrDigit)).Select(char.ToLowerInvariant).ToArray());

    /// <summary>The words a spreadsheet actually contains for "no" - "none", "nil" and "n/a".</summary>
    private static string? ClearedWord(string? s)
    {
        var w = K(s);
        // The blank form is compared after K, so "N/A", "n.a." and "NIL" all count.
        return w is "none" or "nil" or "na" ? w : null;
    }

    /// <summary>The customers keyed by name, alias, GSTIN and the last ten digits of the phone.</summary>
    internal static Dictionary<string, List<AssignCustomer>> CustomerIndex(IEnumerable<AssignCustomer> customers)
    {
        // Several ledgers routinely share a name, so a name maps to a LIST and an
        // ambiguous row says so instead of quietly assigning the wrong party.
        var byKey = new Dictionary<string, List<AssignCustomer>>();
        void Add(string? key, AssignCustomer c)
        {
            var k = K(key);
            if (k.Length == 0) return;
            if (!byKey.TryGetValue(k, out var l)) byKey[k] = l = new();
            // Contains stops a customer whose alias equals its own name from counting twice, which
            // would make it look ambiguous with itself.
            if (!l.Contains(c)) l.Add(c);
        }
        foreach (var c in customers)
        {
            Add(c.Name, c);
            foreach (var a in c.Aliases) Add(a, c);
            Add(c.Gstin, c);
            var digits = new string((c.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
            // Only the last ten digits are keyed, so a number stored with a country code such as
            // 919876543210 is found under 9876543210. Numbers shorter than ten digits are never
            // keyed.
            if (digits.Length >= 10) Add(digits[^10..], c);
        }
        return byKey;
    }

    /// <summary>Checks every row against <paramref name="customers"/> and <paramref name="salesmen"/>
    /// without writing anything.</summary>
    public static List<AssignmentLine> Match(
        IReadOnlyList<string[]> sheet, IEnumerable<AssignCustomer> customers, IEnumerable<AssignSalesman> salesmen)
    {
        if (sheet.Count == 0) throw new InvalidDataException("The sheet is empty.");
        var header = sheet[0];
        var ci = SheetIo.Column(header, CustomerColumn);
        var si = SheetIo.Column(header, SalesmanColumn);
        if (ci < 0 || si < 0)
            throw new InvalidDataException(
                "The first row must have a \"Customer\" column and a \"Salesman\" column (download the template to see the layout).");

        var byKey = CustomerIndex(customers);

        var salesmanList = salesmen.ToList();
        var lines = new List<AssignmentLine>();
        var seen = new Dictionary<Guid, int>();

        for (var r = 1; r < sheet.Count; r++)
        {
            var row = sheet[r];
            var customerText = SheetIo.Cell(row, ci);
            var salesmanText = SheetIo.Cell(row, si);
            // Wholly empty rows are skipped without a line, but r still advances, so SheetRow
            // stays true to the sheet.
            if (customerText.Length == 0 && salesmanText.Length == 0) continue;   // a wholly empty row

            string? problem = null;
            AssignCustomer? customer = null;

            if (customerText.Length == 0) problem = "Customer is blank";
            else
            {
                var key = K(customerText);
                var digits = new string(customerText.Where(char.IsDigit).ToArray());
                // The phone fallback applies only when the cell is nothing but digits, so a name
                // or GSTIN that happens to contain ten digits is not read as a mobile. A cell like
                // "+91 98765 43210" still qualifies, because K and the digit filter both drop the
                // plus sign and spaces.
                if (!byKey.TryGetValue(key, out var found) && digits.Length >= 10 && digits.Length == key.Length)
                    byKey.TryGetValue(digits[^10..], out found);
                if (found is null || found.Count == 0) problem = "Customer not found";
                else if (found.Count > 1) problem =
                    $"Customer name matches {found.Count} ledgers - use the GSTIN or exact name";
                else customer = found[0];
            }

            AssignSalesman? salesman = null;
            // A blank salesman cell clears rather than fails, so the only way to leave a
            // customer's salesman unchanged is to omit that row.
            bool clear = salesmanText.Length == 0 || ClearedWord(salesmanText) is not null;
            if (!clear)
            {
                var key = K(salesmanText);
                var byName = salesmanList.Where(s => K(s.Name) == key).ToList();
                var byCode = salesmanList.Where(s => K(s.Code) == key).ToList();
                // A name match wins outright, and codes are consulted only when no name matches. A
                // salesman whose code equals another's name can therefore never be picked by that
                // code.
                var match = byName.Count > 0 ? byName : byCode;
                // ??= keeps the customer's problem when both sides fail, so each row reports only
                // the first fault found.
                if (match.Count == 0) { problem ??= "Salesman not found"; }
                else if (match.Count > 1) { problem ??= "Salesman name matches more than one - use the code"; }
                else salesman = match[0];
            }

            // Duplicates are counted only among rows that are otherwise good. A bad row never
            // claims a customer, so a later good row for the same customer still goes through.
            if (problem is null && customer is not null)
            {
                if (seen.TryGetValue(customer.Id, out var first))
                    problem = $"Same customer already on row {first}";
                else seen[customer.Id] = r + 1;
            }

            lines.Add(new AssignmentLine(r + 1, customerText, salesmanText,
                customer?.Id, customer?.Name, salesman?.Id, salesman?.Name, clear && problem is null, problem));
        }
        return lines;
    }
}
