// Stand-in for the four SMS gateways that BranoRel.Infrastructure's CompanyOtpSender talks to. It
// serves each one's send route, checks that provider's own credential form, keeps each message it
// accepts (printed on the console with its provider, recipient and text or code) and answers in that
// provider's shape:
//   Fast2SMS  POST /dev/bulkV2, header authorization: <key>, JSON { route, message, flash, numbers }
//             -> { return: true, request_id, message: [..] } or { return: false, status_code, message }
//   Textlocal POST /send/, form apikey, numbers (91 + 10 digits), sender, message
//             -> { return: true, status: "success", messages: [{ id, recipient }] } or { return: false, status: "failure", errors }
//   MSG91     POST /api/v5/otp?template_id=&mobile=&otp=, header authkey: <key>
//             -> { type: "success", request_id } or { type: "error", message }
//   Twilio    POST /2010-04-01/Accounts/{AccountSid}/Messages.json, Basic AccountSid:AuthToken, form To, From, Body
//             -> 201 { sid, status: "queued", to, from, body } or 4xx { message, status }
// With --key <key> only that key is taken (Twilio: that AuthToken, with the Account SID of the
// address); without it any key without spaces is.
// Start: dotnet run --project stubs/Sms -- --urls http://127.0.0.1:5096 [--key <key>]
// and point the server at it with the setting Sms:BaseUrl=http://127.0.0.1:5096.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var key = app.Configuration["key"];
var sent = new ConcurrentQueue<(string Provider, string Id, string To, string Text)>();

bool KeyOk(string? given) =>
    !string.IsNullOrWhiteSpace(given) && !given.Any(char.IsWhiteSpace) && (key is not { Length: > 0 } || given == key);
bool Mobile(string digits) => digits.Length == 10 && digits.All(char.IsAsciiDigit) && digits[0] is >= '6' and <= '9';
string Keep(string provider, string to, string text)
{
    var id = RandomNumberGenerator.GetHexString(20, lowercase: true);
    sent.Enqueue((provider, id, to, text));
    Console.WriteLine($"{provider} {id} to {to}: {text}");
    return id;
}

app.MapPost("/dev/bulkV2", async (HttpRequest request) =>
{
    if (!KeyOk(request.Headers.Authorization))
        return Results.Json(new { @return = false, message = "Invalid Authentication, Check Authorization Key" }, statusCode: 401);
    var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
    var message = body.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
    var numbers = (body.TryGetProperty("numbers", out var n) ? n.GetString() ?? "" : "").Split(',', StringSplitOptions.TrimEntries);
    if (message.Length == 0) return Results.Json(new { @return = false, message = "Message text is required" }, statusCode: 400);
    if (numbers.Any(x => !Mobile(x))) return Results.Json(new { @return = false, message = "Invalid Numbers" }, statusCode: 400);
    var id = string.Join(",", numbers.Select(x => Keep("fast2sms", x, message)));
    return Results.Json(new { @return = true, request_id = id, message = new[] { "SMS sent successfully." } });
});

app.MapPost("/send/", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var failure = (string message) => Results.Json(new { @return = false, errors = new[] { new { message } }, status = "failure" });
    if (!KeyOk(form["apikey"])) return failure("Invalid login details");
    var numbers = form["numbers"].ToString().Split(',', StringSplitOptions.TrimEntries);
    if (numbers.Any(x => !x.StartsWith("91") || !Mobile(x[2..]))) return failure("No valid recipients");
    if (form["message"].ToString().Length == 0) return failure("No message content");
    var sender = form["sender"].ToString();
    if (sender.Length == 0) return failure("No sender name");
    var ids = numbers.Select(x => new { id = Keep("textlocal", x, $"[{sender}] {form["message"]}"), recipient = x }).ToArray();
    return Results.Json(new { @return = true, messages = ids, status = "success" });
});

app.MapPost("/api/v5/otp", (HttpRequest request, string? template_id, string? mobile, string? otp) =>
{
    var error = (string message) => Results.Json(new { message, type = "error" });
    if (!KeyOk(request.Headers["authkey"])) return error("Authentication failure");
    if (string.IsNullOrWhiteSpace(template_id)) return error("Template ID is missing");
    if (mobile is null || !mobile.StartsWith("91") || !Mobile(mobile[2..])) return error("Mobile no. not found or invalid");
    if (otp is null || otp.Length is < 4 or > 9 || !otp.All(char.IsAsciiDigit)) return error("Invalid OTP");
    return Results.Json(new { request_id = Keep("msg91", mobile, $"template {template_id}, code {otp}"), type = "success" });
});

app.MapPost("/2010-04-01/Accounts/{accountSid}/Messages.json", async (string accountSid, HttpRequest request) =>
{
    var error = (int status, string message) => Results.Json(new { message, status }, statusCode: status);
    var auth = request.Headers.Authorization.ToString();
    var pair = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2) : [];
    if (pair.Length != 2 || pair[0] != accountSid || !KeyOk(pair[1]))
        return error(401, "Authenticate");
    var form = await request.ReadFormAsync();
    string to = form["To"].ToString(), from = form["From"].ToString(), text = form["Body"].ToString();
    if (!to.StartsWith("+91") || !Mobile(to[3..])) return error(400, $"The 'To' number {to} is not a valid phone number.");
    if (!from.StartsWith('+') || from.Length < 8) return error(400, $"The 'From' number {from} is not a valid phone number.");
    if (text.Length == 0) return error(400, "Message body is required.");
    return Results.Json(new { sid = "SM" + Keep("twilio", to, text), to, from, body = text, status = "queued" }, statusCode: 201);
});

app.Run();
