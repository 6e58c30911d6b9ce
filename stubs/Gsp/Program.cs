// Stand-in for the GST suvidha provider (and the e-invoice, e-way bill and GST portals behind it)
// that BranoRel.Infrastructure's SandboxGspClient calls, on the routes and fields it sends and reads:
//   POST /authenticate (x-api-key, x-api-secret) -> data.access_token, a token (JWT) of its own valid 24 hours
//   POST /gst/compliance/e-invoice/tax-payer/authenticate?force=false,
//        /gst/compliance/e-way-bill/tax-payer/authenticate  { username, password, gstin }
//        -> data { access_token, expiry (unix ms, 6 hours) }: a portal session for that GSTIN
//   POST /gst/compliance/e-invoice/tax-payer/invoice  the invoice JSON -> data { Status: 1, Data { Irn,
//        AckNo, AckDt, SignedInvoice, SignedQRCode } }; the IRN is the SHA-256 of seller GSTIN, financial
//        year, document type and number, so an invoice filed twice is refused: data { Status: 0,
//        ErrorDetails: [{ ErrorCode: "2150", ErrorMessage: "Duplicate IRN" }] }
//   GET  .../invoice/{irn}; POST .../invoice/{irn}/cancel { Irn, CnlRsn, CnlRem } within 24 hours of its
//        acknowledgement; POST .../invoice/{irn}/e-way-bill { Irn, Distance, TransMode, .. }
//        -> data.Data { EwbNo, EwbDt, EwbValidTill } (one day per 200 km); other refusals
//        data { Status: 0, ErrorDetails: [{ ErrorMessage }] }
//   POST /gst/compliance/e-way-bill/consignor/bill (the e-way bill JSON) and .../bill/{ewbNo}/cancel
//        -> data { status: "1", data { ewayBillNo, ewayBillDate, validUpto } } or data { status: "0" }
//   POST /gst/compliance/tax-payer/otp { username, gstin }: makes a six-digit code and prints it on the
//        console (where the GST portal would text it); POST .../otp/verify?otp= checks it
//        -> data { status_cd: "1", access_token, session_expiry (unix ms, 6 hours) }
// Signed invoice and QR are JWTs signed (HS256) with a key the stand-in makes when it starts. All it
// keeps is in memory.
// Start: dotnet run --project stubs/Gsp -- --urls http://127.0.0.1:5095
// and point the server at it with the setting Gsp:BaseUrl=http://127.0.0.1:5095 (both environments).
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var signingKey = RandomNumberGenerator.GetBytes(32);
// token -> (kind, GSTIN or API key, expiry)
var tokens = new ConcurrentDictionary<string, (string Kind, string Owner, DateTimeOffset Expiry)>();
var irns = new ConcurrentDictionary<string, Irn>();
var ewbs = new ConcurrentDictionary<string, Ewb>();
var otps = new ConcurrentDictionary<string, (string Code, DateTimeOffset Expiry)>();
var gstinPattern = new Regex("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$");
var ist = TimeSpan.FromHours(5.5);
DateTime Now() => DateTimeOffset.UtcNow.ToOffset(ist).DateTime;

string NewToken(string kind, string owner, TimeSpan life)
{
    var expiry = DateTimeOffset.UtcNow + life;
    var token = Sign(new JsonObject { ["kind"] = kind, ["sub"] = owner, ["exp"] = expiry.ToUnixTimeSeconds(), ["jti"] = B64(RandomNumberGenerator.GetBytes(12)) });
    tokens[token] = (kind, owner, expiry);
    return token;
}
string? Holder(HttpRequest request, string kind) =>
    tokens.TryGetValue(request.Headers.Authorization.ToString(), out var t) && t.Kind == kind && t.Expiry > DateTimeOffset.UtcNow ? t.Owner : null;
string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
string Sign(JsonNode payload)
{
    var unsigned = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
    return unsigned + "." + B64(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(unsigned)));
}
string S(JsonNode? node, string path) => path.Split('.').Aggregate(node, (n, p) => n?[p])?.ToString() ?? "";
// Field names as written (the portals' own mixed case), not the web default's camelCase.
var asWritten = new JsonSerializerOptions();
IResult Data(object data) => Results.Json(new { data }, asWritten);
// A refusal carries a code only where the project names one (2150 duplicate, 1005 invalid session).
IResult EInvoiceError(string? code, string message) => Data(new { Status = 0, ErrorDetails = new object[] { code is null ? new { ErrorMessage = message } : new { ErrorCode = code, ErrorMessage = message } } });
IResult EwbError(string message) { Console.WriteLine("e-way bill refused: " + message); return Data(new { status = "0", error = new { message } }); }
IResult GstrError(string message) => Data(new { status_cd = "0", error = new { message } });
object EInvoiceData(Irn i) => new { i.AckNo, AckDt = i.AckDt.ToString("yyyy-MM-dd HH:mm:ss"), Irn = i.Id, i.SignedInvoice, SignedQRCode = i.SignedQrCode };

app.MapPost("/authenticate", (HttpRequest request) =>
{
    string apiKey = request.Headers["x-api-key"].ToString(), secret = request.Headers["x-api-secret"].ToString();
    if (apiKey.Length == 0 || secret.Length == 0)
        return Results.Json(new { message = "Invalid API key or secret" }, statusCode: 401);
    return Data(new { access_token = NewToken("gsp", apiKey, TimeSpan.FromHours(24)) });
});

foreach (var portal in new[] { "e-invoice", "e-way-bill" })
    app.MapPost($"/gst/compliance/{portal}/tax-payer/authenticate", async (HttpRequest request) =>
    {
        if (Holder(request, "gsp") is null) return Results.Json(new { message = "Invalid or expired access token" }, statusCode: 401);
        var body = await JsonNode.ParseAsync(request.Body);
        var gstin = S(body, "gstin");
        var error = portal == "e-invoice" ? EInvoiceError(null, "Invalid username or password, or GSTIN") : EwbError("Invalid username or password, or GSTIN");
        if (S(body, "username").Length == 0 || S(body, "password").Length == 0 || !gstinPattern.IsMatch(gstin)) return error;
        var life = TimeSpan.FromHours(6);
        return Data(new { access_token = NewToken(portal, gstin, life), expiry = (DateTimeOffset.UtcNow + life).ToUnixTimeMilliseconds() });
    });

app.MapPost("/gst/compliance/e-invoice/tax-payer/invoice", async (HttpRequest request) =>
{
    if (Holder(request, "e-invoice") is not { } gstin) return EInvoiceError("1005", "Invalid Token");
    var invoice = (await JsonNode.ParseAsync(request.Body))!;
    string seller = S(invoice, "SellerDtls.Gstin"), buyer = S(invoice, "BuyerDtls.Gstin");
    string type = S(invoice, "DocDtls.Typ"), number = S(invoice, "DocDtls.No");
    if (seller != gstin) return EInvoiceError(null, "The seller GSTIN does not match the GSTIN of the session");
    if (!gstinPattern.IsMatch(buyer)) return EInvoiceError(null, "The buyer GSTIN is not valid");
    if (type.Length == 0 || number.Length == 0) return EInvoiceError(null, "The document type and number are required");
    if (!DateTime.TryParseExact(S(invoice, "DocDtls.Dt"), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date > Now())
        return EInvoiceError(null, "The document date is not valid or is in the future");
    if (invoice["ItemList"] is not JsonArray { Count: > 0 } items) return EInvoiceError(null, "The invoice has no items");

    var year = date.Month >= 4 ? date.Year : date.Year - 1;
    var financialYear = $"{year}-{(year + 1) % 100:D2}";
    var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(seller + financialYear + type + number.ToUpperInvariant())));
    var ackNo = long.Parse(DateTime.UtcNow.ToString("yy") + RandomNumberGenerator.GetString("0123456789", 13));
    var ackDt = Now();
    var qr = new JsonObject
    {
        ["SellerGstin"] = seller, ["BuyerGstin"] = buyer, ["DocNo"] = number, ["DocTyp"] = type, ["DocDt"] = S(invoice, "DocDtls.Dt"),
        ["TotInvVal"] = invoice["ValDtls"]?["TotInvVal"]?.DeepClone(), ["ItemCnt"] = items.Count,
        ["MainHsnCode"] = S(items[0], "HsnCd"), ["Irn"] = id, ["IrnDt"] = ackDt.ToString("yyyy-MM-dd HH:mm:ss"),
    };
    var signed = invoice.DeepClone();
    signed["Irn"] = id; signed["AckNo"] = ackNo; signed["AckDt"] = ackDt.ToString("yyyy-MM-dd HH:mm:ss");
    var filed = new Irn(id, seller, ackNo, ackDt, Sign(new JsonObject { ["data"] = signed }), Sign(new JsonObject { ["data"] = qr.ToJsonString() }));
    if (!irns.TryAdd(id, filed)) return EInvoiceError("2150", "Duplicate IRN");
    Console.WriteLine($"IRN {id} for {seller} {type} {number} ({financialYear}), ack {ackNo}");
    return Data(new { Status = 1, Data = EInvoiceData(filed) });
});

app.MapGet("/gst/compliance/e-invoice/tax-payer/invoice/{irn}", (string irn, HttpRequest request) =>
{
    if (Holder(request, "e-invoice") is not { } gstin) return EInvoiceError("1005", "Invalid Token");
    return irns.TryGetValue(irn, out var i) && i.Gstin == gstin ? Data(new { Status = 1, Data = EInvoiceData(i) }) : EInvoiceError(null, "IRN details are not found");
});

app.MapPost("/gst/compliance/e-invoice/tax-payer/invoice/{irn}/cancel", async (string irn, HttpRequest request) =>
{
    if (Holder(request, "e-invoice") is not { } gstin) return EInvoiceError("1005", "Invalid Token");
    var body = (await JsonNode.ParseAsync(request.Body))!;
    if (!irns.TryGetValue(irn, out var i) || i.Gstin != gstin || S(body, "Irn") != irn) return EInvoiceError(null, "IRN details are not found");
    if (i.Cancelled is not null) return EInvoiceError(null, "The IRN is already cancelled");
    if (S(body, "CnlRsn").Length == 0) return EInvoiceError(null, "The cancel reason is required");
    if (Now() - i.AckDt > TimeSpan.FromHours(24)) return EInvoiceError(null, "The IRN can be cancelled only within 24 hours of its acknowledgement");
    irns[irn] = i with { Cancelled = Now() };
    Console.WriteLine($"IRN {irn} cancelled, reason {S(body, "CnlRsn")}: {S(body, "CnlRem")}");
    return Data(new { Status = 1 });
});

Ewb NewEwb(string gstin, string? irn, int distance, string transport)
{
    var now = Now();
    var ewb = new Ewb(RandomNumberGenerator.GetString("123456789", 1) + RandomNumberGenerator.GetString("0123456789", 11), gstin, irn, now,
        now.Date.AddDays((distance + 199) / 200).AddHours(23).AddMinutes(59), null);
    ewbs[ewb.Number] = ewb;
    Console.WriteLine($"e-way bill {ewb.Number} for {gstin}{(irn is null ? "" : " IRN " + irn)}, {distance} km by {transport}, valid till {ewb.ValidTill:yyyy-MM-dd HH:mm}");
    return ewb;
}

app.MapPost("/gst/compliance/e-invoice/tax-payer/invoice/{irn}/e-way-bill", async (string irn, HttpRequest request) =>
{
    if (Holder(request, "e-invoice") is not { } gstin) return EInvoiceError("1005", "Invalid Token");
    var body = (await JsonNode.ParseAsync(request.Body))!;
    if (!irns.TryGetValue(irn, out var i) || i.Gstin != gstin || S(body, "Irn") != irn) return EInvoiceError(null, "IRN details are not found");
    if (i.Cancelled is not null) return EInvoiceError(null, "An e-way bill cannot be made for a cancelled IRN");
    if (!int.TryParse(S(body, "Distance"), out var distance) || distance < 1) return EInvoiceError(null, "The distance is required");
    var ewb = NewEwb(gstin, irn, distance, $"{S(body, "TransMode")} {S(body, "VehNo")} {S(body, "TransName")}".Trim());
    return Data(new { Status = 1, Data = new { EwbNo = long.Parse(ewb.Number), EwbDt = ewb.Date.ToString("yyyy-MM-dd HH:mm:ss"), EwbValidTill = ewb.ValidTill.ToString("yyyy-MM-dd HH:mm:ss") } });
});

app.MapPost("/gst/compliance/e-way-bill/consignor/bill", async (HttpRequest request) =>
{
    if (Holder(request, "e-way-bill") is not { } gstin) return EwbError("invalid or expired session");
    var bill = (await JsonNode.ParseAsync(request.Body))!;
    if (S(bill, "fromGstin") != gstin) return EwbError("the supplier GSTIN does not match the session");
    if (S(bill, "docNo").Length == 0 || bill["itemList"] is not JsonArray { Count: > 0 }) return EwbError("no document number or items");
    if (!int.TryParse(S(bill, "transDistance"), out var distance) || distance < 1) return EwbError("no distance");
    var ewb = NewEwb(gstin, null, distance, $"{S(bill, "transMode")} {S(bill, "vehicleNo")} {S(bill, "transporterName")}".Trim());
    var f = "dd/MM/yyyy hh:mm:ss tt";
    return Data(new { status = "1", data = new { ewayBillNo = long.Parse(ewb.Number), ewayBillDate = ewb.Date.ToString(f, CultureInfo.InvariantCulture), validUpto = ewb.ValidTill.ToString(f, CultureInfo.InvariantCulture) } });
});

app.MapPost("/gst/compliance/e-way-bill/consignor/bill/{ewbNo}/cancel", async (string ewbNo, HttpRequest request) =>
{
    if (Holder(request, "e-way-bill") is not { } gstin) return EwbError("invalid or expired session");
    var body = (await JsonNode.ParseAsync(request.Body))!;
    if (!ewbs.TryGetValue(ewbNo, out var ewb) || ewb.Gstin != gstin || S(body, "ewbNo") != ewbNo) return EwbError($"no e-way bill {ewbNo} of {gstin}");
    if (ewb.Cancelled is not null) return EwbError($"e-way bill {ewbNo} is already cancelled");
    if (Now() - ewb.Date > TimeSpan.FromHours(24)) return EwbError($"e-way bill {ewbNo} is older than 24 hours");
    ewbs[ewbNo] = ewb with { Cancelled = Now() };
    Console.WriteLine($"e-way bill {ewbNo} cancelled, reason {S(body, "cancelRsnCode")}: {S(body, "cancelRmrk")}");
    return Data(new { status = "1" });
});

app.MapPost("/gst/compliance/tax-payer/otp", async (HttpRequest request) =>
{
    if (Holder(request, "gsp") is null) return GstrError("Invalid or expired access token");
    var body = (await JsonNode.ParseAsync(request.Body))!;
    string username = S(body, "username"), gstin = S(body, "gstin");
    if (username.Length == 0 || !gstinPattern.IsMatch(gstin)) return GstrError("Invalid username or GSTIN");
    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    otps[username + "|" + gstin] = (code, DateTimeOffset.UtcNow.AddMinutes(10));
    Console.WriteLine($"GST portal one-time code for {username} ({gstin}): {code}");
    return Data(new { status_cd = "1" });
});

app.MapPost("/gst/compliance/tax-payer/otp/verify", async (string? otp, HttpRequest request) =>
{
    if (Holder(request, "gsp") is null) return GstrError("Invalid or expired access token");
    var body = (await JsonNode.ParseAsync(request.Body))!;
    var key = S(body, "username") + "|" + S(body, "gstin");
    if (!otps.TryGetValue(key, out var sent) || sent.Expiry < DateTimeOffset.UtcNow) return GstrError("The OTP has expired or was not requested");
    if (otp != sent.Code) return GstrError("Invalid OTP");
    otps.TryRemove(key, out _);
    var life = TimeSpan.FromHours(6);
    return Data(new { status_cd = "1", access_token = NewToken("gstr", S(body, "gstin"), life), session_expiry = (DateTimeOffset.UtcNow + life).ToUnixTimeMilliseconds() });
});

app.Run();

record Irn(string Id, string Gstin, long AckNo, DateTime AckDt, string SignedInvoice, string SignedQrCode, DateTime? Cancelled = null);
record Ewb(string Number, string Gstin, string? Irn, DateTime Date, DateTime ValidTill, DateTime? Cancelled);
