// Stand-in for the ElraTro licence server. It always refuses: no licence, trial, renewal,
// check-in, support, recovery or Data Secure call ever succeeds, and nothing is signed here.
// Each answer has the JSON shape ElraTro.Licensing reads (LicenseApiClient, RecoveryApi,
// DataSecureClient). Start it with `dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5099`
// and point ElraTro at it with ELRATRO_LICENSE_SERVER=http://127.0.0.1:5099.

const string Refusal = "This is a stand-in licence server; it refuses every request.";

var app = WebApplication.CreateBuilder(args).Build();

// A check-in answer counts only with a non-empty status.
app.MapPost("/api/checkin", () => Results.Json(new { status = "refused", message = Refusal }, statusCode: 403));

// activate, trial, refresh, deactivate, support, recovery and datasecure all take an error.
app.MapFallback(() => Results.Json(new { ok = false, error = Refusal }, statusCode: 403));

app.Run();
