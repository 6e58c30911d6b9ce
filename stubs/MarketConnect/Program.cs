// Stand-in for the MarketConnect field-sales API that BranoRel.Infrastructure's MarketConnectClient
// talks to (the company's MarketConnect address, MarketApiUrl). Every call must carry the API key it
// was started with, in X-Market-Api-Key or as a Bearer token; anything else gets 401.
//   GET  /api/v1/ping                               -> { status, company } (the connection test)
//   POST /api/v1/sync/{customers | items | pricelists | sales-invoices | dispatch-tracking}
//                                                   a JSON array; each record is kept by its id (or code)
//   POST /api/v1/sync/loyalty-points                { balances, recentTransactions }; the latest is kept
//   GET  /api/v1/sync/sales-orders[?since=]         the orders it holds, booked after since if given,
//                                                   as the client reads them (orderNumber, orderDate,
//                                                   customerName, ..., grandTotal, items[])
//   GET  /api/v1/sync/salesmen-targets              { salesmen, targets } it holds
// The market side's orders are loaded at start from --orders <file> (a JSON array of orders, as
// above); it sets salesmen and targets with PUT /market/salesmen-targets. Nothing is kept on disk.
// Start: dotnet run --project stubs/MarketConnect -- --urls http://127.0.0.1:5094 --api-key <key>
// and give http://127.0.0.1:5094 and that key as the MarketConnect address and API key (MarketConnect screen).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var apiKey = app.Configuration["api-key"] is { Length: > 0 } k ? k
    : throw new InvalidOperationException("Start the MarketConnect stand-in with --api-key <key>.");
var gate = new object();
var pushed = new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
var orders = new List<(JsonObject Order, DateTime BookedUtc)>();
JsonNode targets = new JsonObject { ["salesmen"] = new JsonArray(), ["targets"] = new JsonArray() };
string[] pushKinds = ["customers", "items", "pricelists", "sales-invoices", "loyalty-points", "dispatch-tracking"];

bool Authorized(HttpRequest r) =>
    r.Headers["X-Market-Api-Key"] == apiKey || r.Headers.Authorization == "Bearer " + apiKey;
IResult Refused() => Results.Json(new { error = "Invalid or missing API key." }, statusCode: 401);
static string Str(JsonNode? n, string name) => n?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

// An order is booked only with the fields the ERP needs to record it.
string? Book(JsonNode? node)
{
    if (node is not JsonObject order) return "An order is a JSON object.";
    if (Str(order, "orderNumber").Length == 0) return "orderNumber is required.";
    if (Str(order, "customerName").Length == 0) return "customerName is required.";
    if (!DateOnly.TryParse(Str(order, "orderDate"), CultureInfo.InvariantCulture, out _)) return "orderDate (yyyy-MM-dd) is required.";
    if (order["items"] is not JsonArray { Count: > 0 } items || items.Any(i => Str(i, "itemName").Length == 0 || (i?["quantity"]?.GetValue<decimal>() ?? 0) <= 0))
        return "items need an itemName and a quantity above zero.";
    lock (gate)
    {
        if (orders.Any(o => Str(o.Order, "orderNumber").Equals(Str(order, "orderNumber"), StringComparison.OrdinalIgnoreCase)))
            return $"Order {Str(order, "orderNumber")} is already booked.";
        orders.Add((order, DateTime.UtcNow));
    }
    Console.WriteLine($"order {Str(order, "orderNumber")} booked for {Str(order, "customerName")}");
    return null;
}

if (app.Configuration["orders"] is { Length: > 0 } file)
    foreach (var order in JsonNode.Parse(File.ReadAllText(file))!.AsArray())
        if (Book(order?.DeepClone()) is { } problem) throw new InvalidOperationException($"{file}: {problem}");

app.MapGet("/api/v1/ping", (HttpRequest r) => Authorized(r) ? Results.Json(new { status = "ok", service = "MarketConnect" }) : Refused());

app.MapPost("/api/v1/sync/{kind}", async (string kind, HttpRequest r) =>
{
    if (!Authorized(r)) return Refused();
    if (!pushKinds.Contains(kind, StringComparer.OrdinalIgnoreCase)) return Results.NotFound();
    JsonNode? body;
    try { body = await JsonNode.ParseAsync(r.Body); }
    catch (JsonException) { return Results.BadRequest(new { error = "The body is not JSON." }); }
    lock (gate)
    {
        if (body is JsonArray records)
        {
            // Kept by id (or code), so a record pushed again replaces the one held.
            var held = pushed.TryGetValue(kind, out var h) ? h.AsArray() : new JsonArray();
            foreach (var record in records.ToList())
            {
                var key = Str(record, "id") is { Length: > 0 } id ? id : Str(record, "code");
                var old = key.Length == 0 ? null : held.FirstOrDefault(x => (Str(x, "id") is { Length: > 0 } i ? i : Str(x, "code")) == key);
                if (old is not null) held.Remove(old);
                held.Add(record?.DeepClone());
            }
            pushed[kind] = held;
            Console.WriteLine($"{kind}: {records.Count} received ({string.Join(", ", records.Select(x => Str(x, "name") is { Length: > 0 } n ? n : Str(x, "code")))}), {held.Count} held");
            return Results.Json(new { received = records.Count, held = held.Count });
        }
        if (body is not JsonObject) return Results.BadRequest(new { error = "Expected a JSON array or object." });
        pushed[kind] = body;
        Console.WriteLine($"{kind}: received");
        return Results.Json(new { received = 1 });
    }
});

app.MapGet("/api/v1/sync/sales-orders", (HttpRequest r, string? since) =>
{
    if (!Authorized(r)) return Refused();
    DateTime? from = null;
    // The client writes since unencoded, so a "+hh:mm" offset arrives with a space for its '+'.
    if (!string.IsNullOrWhiteSpace(since))
    {
        if (!DateTimeOffset.TryParse(since.Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var s))
            return Results.BadRequest(new { error = "since is not a date and time." });
        from = s.UtcDateTime;
    }
    lock (gate) return Results.Json(orders.Where(o => from is null || o.BookedUtc > from).Select(o => o.Order).ToList());
});

app.MapGet("/api/v1/sync/salesmen-targets", (HttpRequest r) =>
{
    if (!Authorized(r)) return Refused();
    lock (gate) return Results.Json(targets);
});

app.MapPut("/market/salesmen-targets", async (HttpRequest r) =>
{
    if (!Authorized(r)) return Refused();
    try
    {
        if (await JsonNode.ParseAsync(r.Body) is not JsonObject { } body || body["salesmen"] is not JsonArray || body["targets"] is not JsonArray)
            return Results.BadRequest(new { error = "Expected { salesmen: [...], targets: [...] }." });
        lock (gate) targets = body;
        return Results.Ok(new { salesmen = body["salesmen"]!.AsArray().Count, targets = body["targets"]!.AsArray().Count });
    }
    catch (JsonException) { return Results.BadRequest(new { error = "The body is not JSON." }); }
});

app.Run();
