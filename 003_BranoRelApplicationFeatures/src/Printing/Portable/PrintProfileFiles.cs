using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Application.Features.Designer.Reports;
using FluentValidation;

namespace BranoRel.Application.Features.Printing.Portable;

public sealed record PrintProfileFileItem(string Type, string Name, string? Kind, string Config, bool BuiltIn = false, string? Description = null);

public sealed record PrintProfileFile(string Format, int Version, DateTimeOffset ExportedAtUtc, string Source, List<PrintProfileFileItem> Profiles);

public static class PrintProfileFiles
{
    public const string Format = "ElraTro.PrintProfiles";
    public const int Version = 1;
    public const string Extension = ".erpprint";

    public const int MaxProfiles = 300;
    public const int MaxConfigLength = 3_000_000;

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Keys a company-details config carries that point at this company's own data.
    private static readonly string[] CompanyOnlyKeys =
    {
        "logoDataUrl", "upiId", "upiPayeeName", "overrideCompanyName", "overrideCompanyAddress",
        "companyNameOverride", "companyAddressOverride", "bankLedgerId", "companyName", "companyLogo",
    };

    public static PrintProfileFile Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ValidationException("The file is empty.");

        PrintProfileFile? file;
        try { file = JsonSerializer.Deserialize<PrintProfileFile>(text, Json); }
        catch (JsonException) { throw new ValidationException("This is not an ElraTro print profile file (.erpprint)."); }

        // The format name is compared case-sensitively. Any other JSON that happens to deserialise
        // is still refused.
        if (file is null || !string.Equals(file.Format, Format, StringComparison.Ordinal))
            throw new ValidationException("This is not an ElraTro print profile file (.erpprint).");

        // Older versions are accepted. Only a file written in a format newer than this build
        // rejects, because its shape may not be readable.
        if (file.Version > Version)
            throw new ValidationException($"This file was made by a newer ElraTro (format {file.Version}). Update this installation first.");

        if (file.Profiles is null || file.Profiles.Count == 0) throw new ValidationException("The file has no print profiles.");
        // This caps how much one upload can ask to import. A file with 300 profiles passes, and
        // one with 301 is rejected.
        if (file.Profiles.Count > MaxProfiles) throw new ValidationException($"A file can hold at most {MaxProfiles} profiles.");

        return file;
    }

    public static string Write(PrintProfileFile file) => JsonSerializer.Serialize(file, Json);

    /// <summary>
    /// Strips the company's own printed details (logo, UPI, payee, name/address override, bank ledger)
    /// out of a document-profile config — they are this company's, and shouldn't travel. Layouts and
    /// report bodies are returned untouched.
    /// </summary>
    public static string Clean(string type, string config, bool keepCompanyDetails)
    {
        // Layout and report bodies are never stripped, whatever keepCompanyDetails is.
        if (keepCompanyDetails || type is "layout" or "report") return config;

        try
        {
            // A config that parses to an array or a scalar has no company keys, so it is passed
            // through unchanged.
            if (JsonNode.Parse(config) is not JsonObject node) return config;
            foreach (var key in CompanyOnlyKeys) node.Remove(key);
            return node.ToJsonString();
        }
        catch (JsonException)
        {
            // Settings that cannot be parsed are exported exactly as stored, so one bad profile
            // does not fail the whole export.
            return config;
        }
    }

    /// <summary>
    /// The profile as it should land in the receiving company — its bank ledger binding dropped, since
    /// that account is this company's own. Layouts and report bodies are returned untouched.
    /// </summary>
    internal static string ForImport(string type, string config)
    {
        if (type is "layout" or "report") return config;
        // Unlike Clean, this does not fall back to the raw text. Settings that parse to something
        // other than an object raise a validation error, and malformed JSON lets the JsonException
        // escape.
        if (JsonNode.Parse(config) is not JsonObject node) throw new ValidationException("A profile's settings are not valid.");
        node.Remove("bankLedgerId");
        return node.ToJsonString();
    }

    /// <summary>
    /// What a file carries for a profile, merged with the receiving company's own on replace — so a
    /// file of this company's own profiles doesn't strip its logo, UPI and account binding.
    /// </summary>
    internal static string MergeForReplace(string type, string existingConfig, string incomingConfig)
    {
        var incoming = ForImport(type, incomingConfig);
        if (type is "layout" or "report") return incoming;

        try
        {
            // Only a pair of JSON objects can be merged. Either side being a non-object, or
            // unparsable JSON, leaves the incoming settings as they came in.
            if (JsonNode.Parse(incoming) is not JsonObject node || JsonNode.Parse(existingConfig) is not JsonObject current)
                return incoming;

            // A key the file already carries always wins, and the company's own value fills only
            // the gaps. Because ForImport has just removed bankLedgerId from the incoming
            // settings, the receiving company's bank ledger binding is always restored from its
            // existing settings.
            foreach (var key in CompanyOnlyKeys)
                if (!node.ContainsKey(key) && current[key] is { } own)
                    node[key] = own.DeepClone();

            return node.ToJsonString();
        }
        catch (JsonException)
        {
            return incoming;
        }
    }

    /// <summary>The built-in profiles, as file items ready to offer in a picker.</summary>
    public static List<PrintProfileFileItem> BuiltIns(string scope) =>
        BuiltInPrintProfiles.All
            .Select(p => new PrintProfileFileItem("invoice-profile", p.Name, null, Compact(p.Json), BuiltIn: true))
            .Concat(PrintLayoutTemplates.All().Select(t => new PrintProfileFileItem("layout", t.Name, t.Kind, t.LayoutJson, BuiltIn: true, Description: t.Description)))
            .Concat(ReportTemplates.All().Select(t => new PrintProfileFileItem("report", t.Name, null, t.DefinitionJson, BuiltIn: true, Description: t.Description)))
            .Where(i => PrintProfileScopes.Includes(scope, i.Type, i.Kind))
            .ToList();

    /// <summary>
    /// Built-in document profiles are re-serialised without whitespace so they match the compact
    /// form Clean and ForImport produce.
    /// </summary>
    private static string Compact(string json) => JsonNode.Parse(json)!.ToJsonString();

    /// <summary>
    /// A missing or blank scope means documents. Matching is case- and whitespace-insensitive, so "
    /// Reports " gives "reports".
    /// </summary>
    public static string NormaliseScope(string? scope) => scope?.Trim().ToLowerInvariant() switch
    {
        "barcodes" => "barcodes",
        "reports" => "reports",
        "documents" or "" or null => "documents",
        _ => throw new ValidationException("Choose documents, barcodes or reports."),
    };
}
