// Stand-in for Tally's XML HTTP server (Tally.ERP 9 / TallyPrime with its XML server on, port 9000).
// Every request is an ENVELOPE posted to "/". The companies named with --company are open; an
// "Import Data" envelope is loaded into the company its SVCURRENTCOMPANY names (masters by name,
// vouchers by REMOTEID) and answered with Tally's RESPONSE counts (CREATED/ALTERED/ERRORS...) for what
// was posted; an "Export" envelope (open companies, current company, masters, vouchers) is answered
// from what it holds. An import counts as EXCEPTIONS the vouchers whose debits and credits do not
// agree (not loaded). Exports honour the request's ACCOUNTTYPE ("All Masters", "All Accounting
// Masters", "All Inventory Masters", or one kind such as "Ledgers", "Groups", "Stock Items", "Units")
// and its SVFROMDATE/SVTODATE period for vouchers; a company collection gives each company's
// LASTVOUCHERDATE. Nothing is kept on disk.
// Start: dotnet run --project stubs/TallyServer -- --urls http://127.0.0.1:9000 --company "My Company"
// and point the caller's Tally URL (Sync Center's Tally tab, the company's Tally settings) at it.
using System.Globalization;
using System.Xml.Linq;

var books = new Dictionary<string, Dictionary<string, XElement>>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i < args.Length - 1; i++)
    if (args[i] == "--company") books[args[i + 1].Trim()] = new(StringComparer.OrdinalIgnoreCase);

var gate = new object();
var app = WebApplication.CreateBuilder(args).Build();
app.MapPost("/", async (HttpRequest request) =>
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    XDocument doc;
    try { doc = XDocument.Parse(text); }
    catch (System.Xml.XmlException) { return Xml(new XElement("RESPONSE", "Unknown Request, cannot be processed")); }
    lock (gate)
    {
        var kind = Value(doc, "TALLYREQUEST") ?? "";
        if (kind.StartsWith("Import", StringComparison.OrdinalIgnoreCase)) return Xml(Import(doc));
        if (kind.StartsWith("Export", StringComparison.OrdinalIgnoreCase)) return Xml(Export(doc));
        return Xml(new XElement("RESPONSE", "Unknown Request, cannot be processed"));
    }
});
app.Run();

// Loads each TALLYMESSAGE object into the company and counts what happened, the way Tally answers.
XElement Import(XDocument doc)
{
    int created = 0, altered = 0, deleted = 0, errors = 0, exceptions = 0;
    var problems = new List<string>();
    var objects = doc.Descendants("TALLYMESSAGE").SelectMany(m => m.Elements()).ToList();
    var name = Value(doc, "SVCURRENTCOMPANY") ?? books.Keys.FirstOrDefault() ?? "";
    if (!books.TryGetValue(name, out var book))
    {
        errors = objects.Count;
        problems.Add($"Could not set 'SVCurrentCompany' to '{name}'.");
    }
    else foreach (var o in objects)
    {
        var type = o.Name.LocalName.ToUpperInvariant();
        var key = type + "|" + Key(o);
        var action = ((string?)o.Attribute("ACTION") ?? "Create Or Alter").Trim().ToUpperInvariant();
        var exists = book.ContainsKey(key);
        var missing = type == "VOUCHER"
            ? o.Descendants("LEDGERNAME").Select(l => l.Value.Trim()).FirstOrDefault(l => !HasLedger(book, l))
            : null;
        string? problem =
            Key(o).Length == 0 ? $"{type}: no name." :
            missing is not null ? $"Ledger '{missing}' does not exist!" :
            action == "CREATE" && exists ? $"{type} '{Key(o)}' already exists!" :
            action is "ALTER" or "DELETE" && !exists ? $"{type} '{Key(o)}' does not exist!" : null;
        if (problem is not null) { errors++; problems.Add(problem); continue; }
        if (action == "DELETE") { book.Remove(key); deleted++; continue; }
        if (type == "VOUCHER" && Difference(o) is var diff && diff != 0)
        {
            exceptions++;
            problems.Add($"Voucher totals do not match! Difference: {diff:0.00}");
            continue;
        }
        if (exists) altered++; else created++;
        book[key] = o;
    }
    return new XElement("RESPONSE",
        problems.Select(p => new XElement("LINEERROR", p)),
        new XElement("CREATED", created), new XElement("ALTERED", altered), new XElement("DELETED", deleted),
        new XElement("COMBINED", 0),
        new XElement("IGNORED", 0), new XElement("ERRORS", errors), new XElement("CANCELLED", 0),
        new XElement("EXCEPTIONS", exceptions));
}

// Answers a collection, function or report request from what the open companies hold.
XElement Export(XDocument doc)
{
    var what = string.Join(" ", new[] { Value(doc, "ID"), Value(doc, "REPORTNAME") }
        .Concat(doc.Descendants("COLLECTION").Elements("TYPE").Select(t => t.Value))).ToUpperInvariant();
    var named = Value(doc, "SVCURRENTCOMPANY");
    var company = named ?? books.Keys.FirstOrDefault();
    IEnumerable<XElement> held = company is not null && books.TryGetValue(company, out var b) ? b.Values : [];
    var from = Date(Value(doc, "SVFROMDATE")) ?? DateTime.MinValue;
    var to = Date(Value(doc, "SVTODATE")) ?? DateTime.MaxValue;
    var accountType = (Value(doc, "ACCOUNTTYPE") ?? "Ledgers").ToUpperInvariant().Replace(" ", "");
    object data =
        what.Contains("CURRENTCOMPANY") ? new XElement("RESULT", new XAttribute("TYPE", "String"), company ?? "") :
        what.Contains("COMPAN") ? books.Where(c => named is null || c.Key.Equals(named, StringComparison.OrdinalIgnoreCase)).Select(c =>
            new XElement("COMPANY", new XAttribute("NAME", c.Key), new XElement("NAME", c.Key),
                c.Value.Values.Where(o => o.Name.LocalName == "VOUCHER").Select(o => Date((string?)o.Element("DATE"))).Max() is { } last
                    ? new XElement("LASTVOUCHERDATE", new XAttribute("TYPE", "Date"), last.ToString("yyyyMMdd")) : null)) :
        what.Contains("VOUCHER") || what.Contains("DAY BOOK") || what.Contains("DAYBOOK")
            ? held.Where(o => o.Name.LocalName == "VOUCHER" && Date((string?)o.Element("DATE")) is { } d && d >= from && d <= to) :
        what.Contains("ACCOUNTS") ? held.Where(o => o.Name.LocalName != "VOUCHER" && OfAccountType(o.Name.LocalName.ToUpperInvariant(), accountType)) :
        what.Contains("LEDGER") ? held.Where(o => o.Name.LocalName == "LEDGER") :
        what.Contains("MASTERS") ? held.Where(o => o.Name.LocalName != "VOUCHER") :
        Array.Empty<XElement>();
    return new XElement("ENVELOPE",
        new XElement("HEADER", new XElement("VERSION", 1), new XElement("STATUS", 1)),
        new XElement("BODY", new XElement("DESC"), new XElement("DATA", new XElement("COLLECTION", data))));
}

// "All Masters", the accounting or the inventory ones, or one kind named in the plural ("Stock Items").
static bool OfAccountType(string kind, string accountType) => accountType switch
{
    "ALLMASTERS" => true,
    "ALLACCOUNTINGMASTERS" => kind is "GROUP" or "LEDGER" or "COSTCATEGORY" or "COSTCENTRE" or "CURRENCY" or "VOUCHERTYPE" or "BUDGET",
    "ALLINVENTORYMASTERS" => kind is "STOCKGROUP" or "STOCKCATEGORY" or "STOCKITEM" or "UNIT" or "GODOWN",
    _ => accountType == kind + "S" || accountType == kind + "ES" || (kind.EndsWith('Y') && accountType == kind[..^1] + "IES"),
};

// The difference between a voucher's debits and credits (ledger entries and the accounting
// allocations of its inventory entries); zero when they agree.
static decimal Difference(XElement voucher) => voucher.Descendants()
    .Where(e => e.Name.LocalName is "ALLLEDGERENTRIES.LIST" or "LEDGERENTRIES.LIST" or "ACCOUNTINGALLOCATIONS.LIST")
    .Sum(e => decimal.TryParse((string?)e.Element("AMOUNT"), NumberStyles.Number, CultureInfo.InvariantCulture, out var a) ? a : 0m);

// Tally's dates: 20250401 or 1-Apr-2025.
static DateTime? Date(string? text) =>
    DateTime.TryParseExact(text?.Trim(), ["yyyyMMdd", "d-MMM-yyyy", "dd-MMM-yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

// Tally keeps masters by name and vouchers by the REMOTEID their sender gave them.
static string Key(XElement o) => (o.Name.LocalName.Equals("VOUCHER", StringComparison.OrdinalIgnoreCase)
    ? (string?)o.Element("REMOTEID") ?? (string?)o.Attribute("REMOTEID") ?? (string?)o.Element("GUID")
    : (string?)o.Attribute("NAME") ?? (string?)o.Element("NAME"))?.Trim() ?? "";

// Every Tally company starts with these two ledgers.
static bool HasLedger(Dictionary<string, XElement> book, string name) =>
    name.Equals("Cash", StringComparison.OrdinalIgnoreCase) || name.Equals("Profit & Loss A/c", StringComparison.OrdinalIgnoreCase)
    || book.ContainsKey("LEDGER|" + name);

static string? Value(XDocument doc, string element) =>
    doc.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals(element, StringComparison.OrdinalIgnoreCase))?.Value.Trim();

static IResult Xml(XElement answer) => Results.Content(answer.ToString(), "text/xml; charset=utf-8");
