using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElraTro.Desktop.Core.Printing;

// A directory of saved *print profiles* — one .erpprint file per profile.
//
// Every file holds exactly ONE item, named after it, sorted into a folder by its type, and still says
// where the original export came from (Source).
//
// Deliberately has no dialogs and no per-save app state: this is library code, and the caller decides
// where the root is.
public static class PrintProfileFolder
{
    public const string Extension = ".erpprint";
    public const string Format = "ElraTro.PrintProfiles";

    public const string BuiltInFolder = "Built-in (comes with ElraTro)";
    public const string InvoiceFolder = "Invoice and receipt profiles";
    public const string LayoutFolder = "Designed layouts";
    public const string LabelLayoutFolder = "Barcode label designs";
    public const string LabelProfileFolder = "Barcode label profiles";
    public const string BarcodePrinterFolder = "Barcode printer profiles";
    public const string ReportFolder = "Report designs";
    public const string PreviousVersionsFolder = "Previous versions";

    public const int KeepVersions = 10;
    public const long MaxFileBytes = 40000000L;

    // Where the desktop app stores print profiles and designs unless told otherwise.
    public static string DefaultRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElraTro", "Print Profiles");

    // The top-level folder a profile belongs in. Built-ins get their own folder.
    public static string FolderFor(string? type, string? kind, bool builtIn)
    {
        // A null or unknown type falls into "Other".
        var sub = type?.ToLowerInvariant() switch
        {
            "invoice-profile" => InvoiceFolder,
            "layout" => string.Equals(kind, "BarcodeLabel", StringComparison.OrdinalIgnoreCase) ? LabelLayoutFolder : LayoutFolder,
            "barcode-label-profile" => LabelProfileFolder,
            "barcode-printer-profile" => BarcodePrinterFolder,
            "report" => ReportFolder,
            _ => "Other",
        };
        // Built-ins nest the same type folders under their own top-level folder.
        return builtIn ? Path.Combine(BuiltInFolder, sub) : sub;
    }

    // "Layout: Receipt" → "Layout- Receipt.erpprint". A name is a description the person typed and
    // often carries punctuation Windows will not accept; keep it readable.
    public static string FileName(string name)
    {
        var forbidden = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*".ToCharArray()).ToHashSet();
        // Each forbidden or control character becomes '-', then leading and trailing dots and
        // spaces are trimmed. E.g. "Layout: Receipt" becomes "Layout- Receipt".
        var core = new string(name.Select(c => forbidden.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim().Trim('.', ' ');
        while (core.Contains("--")) core = core.Replace("--", "-");
        core = core.Replace(" - -", " -");
        // A name made only of forbidden characters, dots or spaces still gets a usable file name.
        if (core.Length == 0) core = "Profile";
        // Cap the base name at 100 characters, before the extension is added.
        if (core.Length > 100) core = core[..100].TrimEnd();
        // Windows reserves these as device names whatever the extension.
        if (new[] { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3" }.Contains(core.ToUpperInvariant()))
            core = "_" + core;
        return core + Extension;
    }

    // True if `text` has the shape of a `/profiles/export` response — profile files are exactly export
    // JSON on disk.
    public static bool IsProfileFile(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            return JsonNode.Parse(text) is JsonObject o
                && o["format"]?.GetValue<string>() == Format
                && o["profiles"] is JsonArray;
        }
        catch (Exception) { return false; }
    }

    // Reads an export and writes every profile to its own file in `root`. Returns what it wrote.
    // Throws on anything that is not a profile file — the caller reports it.
    public static IReadOnlyList<string> Save(string root, string exportJson)
    {
        var root_ = JsonNode.Parse(exportJson) as JsonObject;
        // A document that is not a JSON object makes root_ null, and the format check then throws.
        // A non-string "format" throws from GetValue, which the caller also reports.
        if (root_?["format"]?.GetValue<string>() != Format || root_["profiles"] is not JsonArray profiles)
            throw new InvalidDataException("The server did not send a print profile file.");
        var written = new List<string>();
        foreach (var node in profiles)
        {
            if (node is not JsonObject p) continue;
            var name = p["name"]?.GetValue<string>();
            // Unnamed profiles are skipped because the file name comes from the name. If two
            // profiles in one export reduce to the same file name in the same folder, the later
            // one overwrites the earlier.
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Only a JSON boolean true counts as built-in. A missing value, null, or the string
            // "true" all save as an ordinary profile.
            var builtIn = p["builtIn"] is JsonValue bv && bv.TryGetValue<bool>(out var b) && b;
            var folder = Path.Combine(root, FolderFor(p["type"]?.GetValue<string>(), p["kind"]?.GetValue<string>(), builtIn));
            Directory.CreateDirectory(folder);
            var wrapper = new JsonObject
            {
                ["format"] = Format,
                ["version"] = root_["version"]?.DeepClone() ?? 1,
                ["exportedAtUtc"] = root_["exportedAtUtc"]?.DeepClone(),
                ["source"] = root_["source"]?.DeepClone(),
                ["profiles"] = new JsonArray(p.DeepClone()),
            };
            var path = Path.Combine(folder, FileName(name));
            // Write to a sibling .tmp file first, then move it over the target. A reader never
            // sees a half-written profile, and a failed write leaves the previous file as it was.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, wrapper.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
            written.Add(path);
        }
        return written;
    }

    // Saves a copy of a profile, stamped with the time, into its own folder so it stays apart from the
    // import folders. Only the newest KeepVersions copies of a name are kept.
    public static string SavePreviousVersion(string root, string type, string? kind, string name, string config, DateTime now)
    {
        var folder = Path.Combine(root, PreviousVersionsFolder);
        Directory.CreateDirectory(folder);
        var profile = new JsonObject { ["type"] = type, ["name"] = name, ["config"] = config };
        if (kind is not null) profile["kind"] = kind;
        var json = new JsonObject
        {
            ["format"] = Format,
            ["version"] = 1,
            ["exportedAtUtc"] = now.ToUniversalTime().ToString("o"),
            ["source"] = "Previous version",
            ["profiles"] = new JsonArray(profile),
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // Strip ".erpprint" so the timestamp goes before the extension, e.g. "Layout- Receipt -
        // yyyy-MM-dd HHmmss.erpprint".
        var core = FileName(name)[..^Extension.Length];
        // Stamps resolve to the second. Two saves of one name within the same second overwrite
        // each other.
        var path = Path.Combine(folder, $"{core} - {now:yyyy-MM-dd HHmmss}{Extension}");
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
        // The file name ends in a yyyy-MM-dd timestamp, so an ordinal comparison sorts by time.
        foreach (var extra in Directory.EnumerateFiles(folder, core + " - ????-??-?? ??????" + Extension)
                                        .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).Skip(KeepVersions))
        {
            // The search pattern matches only this name's timestamped copies. Skip(KeepVersions)
            // leaves the newest 10, and everything older is deleted.
            try { File.Delete(extra); }
            catch (IOException) { }           // open somewhere else; try again next save
            catch (UnauthorizedAccessException) { }
        }
        return path;
    }

    // Every profile file under `root`, most recently written first.
    public static IReadOnlyList<string> Files(string root) =>
        Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*" + Extension, SearchOption.AllDirectories)
                       .OrderByDescending(File.GetLastWriteTimeUtc).ToList()
            : Array.Empty<string>();

    public sealed record FolderEntry(
        string Path, int Index, string Type, string? Kind, string Name, string? Description, DateTime LastWriteUtc)
    {
        /// <summary>
        /// Qualified in full because the record's own Path property hides the System.IO.Path class
        /// here.
        /// </summary>
        public string RelativePath(string root) => System.IO.Path.GetRelativePath(root, Path);
    }

    // Only profiles of the kind the caller wants — a layout shows kind "Document" or "BarcodeLabel"
    // instead of one vague type covering both.
    public static IReadOnlyList<FolderEntry> Entries(string root, string type, string? kind = null)
    {
        var list = new List<FolderEntry>();
        foreach (var file in Files(root))
        {
            var relative = Path.GetRelativePath(root, file);
            // For a file directly in root, topLevel is the file name itself and equals relative,
            // so the folder exclusions never apply to it.
            var topLevel = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            // Built-ins and previous versions are not offered; files directly in the root are.
            if (relative != topLevel && (string.Equals(topLevel, BuiltInFolder, StringComparison.OrdinalIgnoreCase)
                || string.Equals(topLevel, PreviousVersionsFolder, StringComparison.OrdinalIgnoreCase)))
                continue;
            string text;
            DateTime modified;
            try
            {
                var info = new FileInfo(file);
                // Check the length before reading so an oversized file is never loaded into
                // memory.
                if (info.Length > MaxFileBytes) continue;        // too large to be a profile file
                text = File.ReadAllText(file);
                modified = info.LastWriteTimeUtc;
            }
            catch (IOException) { continue; }                    // open in another program — try again next refresh
            catch (UnauthorizedAccessException) { continue; }
            if (!IsProfileFile(text)) continue;
            // IsProfileFile has already parsed this text successfully, so this second parse cannot
            // throw.
            if (JsonNode.Parse(text) is not JsonObject root_ || root_["profiles"] is not JsonArray profiles) continue;
            for (var i = 0; i < profiles.Count; i++)
            {
                if (profiles[i] is not JsonObject p) continue;
                var t = Text(p["type"])?.Trim().ToLowerInvariant();
                var name = Text(p["name"])?.Trim();
                // The file's type is trimmed and lowercased, but `type` is compared as given. The
                // caller must pass it in lowercase, e.g. "layout".
                if (t != type || string.IsNullOrEmpty(name)) continue;
                var k = Text(p["kind"]);
                // A layout with no kind counts as "Document", on both the file side and the caller
                // side. So older files without kind still show under Document.
                if (type == "layout" && !string.Equals(k ?? "Document", kind ?? "Document", StringComparison.OrdinalIgnoreCase))
                    continue;
                list.Add(new FolderEntry(file, i, t, k, name, Text(p["description"]), modified));
            }
        }
        return list;
    }

    /// <summary>
    /// Non-string values such as numbers or objects give null instead of the exception
    /// GetValue&lt;string&gt; would throw.
    /// </summary>
    private static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    // Profiles in `entries` worth offering for import: their name is not on the screen yet. A profile's
    // name is how the screen tells it apart from the others of its kind, so a duplicate name would mean
    // adding the same screen twice.
    public static IReadOnlyList<FolderEntry> NotIn(IEnumerable<FolderEntry> entries, IEnumerable<string> companyNames)
    {
        var have = new HashSet<string>(companyNames.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
        // Screen names are trimmed and compared ignoring case. Among files offering the same name,
        // only the most recently written is kept.
        return entries.Where(e => !have.Contains(e.Name))
                      .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                      .Select(g => g.OrderByDescending(e => e.LastWriteUtc).First())
                      .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                      .ToList();
    }

    // The ONE profile at `index` out of the file's `profiles` array, in a wrapper the server's import
    // accepts. A file can hold several, but a restore puts back one thing the person was looking at, so
    // every other profile in that file has to stay out.
    public static string SingleProfile(string text, int index)
    {
        var root = JsonNode.Parse(text) as JsonObject;
        // The index comes from an earlier listing. The file may have been rewritten since, so it
        // is checked against the current array.
        if (root is not { } || root["profiles"] is not JsonArray profiles || index < 0 || index >= profiles.Count
            || profiles[index] is not JsonObject profile)
            throw new InvalidDataException("The design is no longer in the file.");
        return new JsonObject
        {
            ["format"] = Format,
            ["version"] = root["version"]?.DeepClone() ?? 1,
            ["exportedAtUtc"] = root["exportedAtUtc"]?.DeepClone(),
            ["source"] = root["source"]?.DeepClone(),
            ["profiles"] = new JsonArray(profile.DeepClone()),
        }.ToJsonString();
    }

    // The profiles' names, in the order they are in the file. Empty when `text` is not one.
    public static IReadOnlyList<string> NamesIn(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is not JsonObject root || root["profiles"] is not JsonArray profiles) return Array.Empty<string>();
            // A non-string "name" makes GetValue throw, so the whole result becomes empty rather
            // than partial.
            return profiles.OfType<JsonObject>()
                           .Select(p => p["name"]?.GetValue<string>())
                           .Where(n => !string.IsNullOrWhiteSpace(n))
                           .Select(n => n!).ToList();
        }
        catch (Exception) { return Array.Empty<string>(); }   // `text` is not a profile file
    }
}
