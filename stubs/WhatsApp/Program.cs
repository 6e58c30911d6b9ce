// Stand-in for the WhatsApp Business Cloud API (Meta's Graph API). It serves the two routes that
// BranoRel.Infrastructure's MetaWhatsAppNotificationSender calls, with the bearer token checked
// against the one it was started with:
//   POST /{version}/{phoneNumberId}/media     multipart (messaging_product, type, file) -> { id }
//   POST /{version}/{phoneNumberId}/messages  { messaging_product, to, type: text | document | template, ... }
//                                             -> { messaging_product, messages: [{ id }] }
// Each message gets a fresh "wamid." id and is kept, and printed on the console, with its sending
// number id, recipient, type and text, document or template. A wrong token, a recipient that is not
// a phone number with its country code, or a document id it never gave out is refused in the Graph
// API's error shape { error: { message, type, code } }, which the sender reads.
// Start: dotnet run --project stubs/WhatsApp -- --urls http://127.0.0.1:5097 --token <access token>
// and point the server at it with the setting WhatsApp:GraphBaseUrl=http://127.0.0.1:5097; the
// company's WhatsApp API key is that token (any Phone Number ID).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var token = app.Configuration["token"] is { Length: > 0 } t ? t
    : throw new InvalidOperationException("Start the WhatsApp stand-in with --token <access token>.");
var media = new ConcurrentDictionary<string, (string PhoneNumberId, string FileName, string MimeType, int Bytes)>();
var messages = new ConcurrentQueue<object>();

IResult Error(int status, int code, string message, string type = "OAuthException") =>
    Results.Json(new { error = new { message, type, code } }, statusCode: status);
bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString() == "Bearer " + token;
JsonElement Obj(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
string Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

app.MapPost("/{version}/{phoneNumberId}/media", async (string phoneNumberId, HttpRequest request) =>
{
    if (!Authorized(request)) return Error(401, 190, "Invalid OAuth access token - Cannot parse access token");
    if (!request.HasFormContentType) return Error(400, 100, "(#100) The request must be multipart/form-data.");
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (form["messaging_product"] != "whatsapp") return Error(400, 100, "(#100) The parameter messaging_product is required.");
    if (file is null || file.Length == 0) return Error(400, 100, "(#100) The parameter file is required.");
    var id = RandomNumberGenerator.GetString("0123456789", 16);
    media[id] = (phoneNumberId, file.FileName, form["type"].ToString(), (int)file.Length);
    Console.WriteLine($"media {id} from {phoneNumberId}: {file.FileName} ({form["type"]}, {file.Length} bytes)");
    return Results.Json(new { id });
});

app.MapPost("/{version}/{phoneNumberId}/messages", async (string phoneNumberId, HttpRequest request) =>
{
    if (!Authorized(request)) return Error(401, 190, "Invalid OAuth access token - Cannot parse access token");
    JsonElement body;
    try { body = (await JsonDocument.ParseAsync(request.Body)).RootElement; }
    catch (JsonException) { return Error(400, 100, "(#100) The request body is not JSON."); }
    if (Str(body, "messaging_product") != "whatsapp") return Error(400, 100, "(#100) The parameter messaging_product is required.");
    var to = Str(body, "to");
    var digits = to.TrimStart('+');
    // A recipient is a phone number with its country code: 10 to 15 digits.
    if (digits.Length is < 10 or > 15 || !digits.All(char.IsAsciiDigit))
        return Error(400, 131026, "(#131026) Message Undeliverable.", "OAuthException");

    var type = Str(body, "type");
    string content;
    switch (type)
    {
        case "text":
            content = Str(Obj(body, "text"), "body");
            if (content.Length == 0) return Error(400, 100, "(#100) The parameter text['body'] is required.");
            break;
        case "document":
            var document = Obj(body, "document");
            var mediaId = Str(document, "id");
            if (!media.TryGetValue(mediaId, out var uploaded) || uploaded.PhoneNumberId != phoneNumberId)
                return Error(400, 131053, "(#131053) Media upload error: the document id was not uploaded for this number.");
            content = $"{Str(document, "filename")} ({uploaded.Bytes} bytes) caption: {Str(document, "caption")}";
            break;
        case "template":
            var template = Obj(body, "template");
            if (Str(template, "name").Length == 0) return Error(400, 132001, "(#132001) Template name does not exist in the translation");
            content = $"template {Str(template, "name")} ({Str(Obj(template, "language"), "code")}): {Obj(template, "components")}";
            break;
        default:
            return Error(400, 100, $"(#100) The parameter type '{type}' is not supported.");
    }

    var id = "wamid." + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
    messages.Enqueue(new { id, phoneNumberId, to, type, content });
    Console.WriteLine($"message {id} from {phoneNumberId} to {to}, {type}: {content}");
    return Results.Json(new { messaging_product = "whatsapp", messages = new[] { new { id } } });
});

app.Run();
