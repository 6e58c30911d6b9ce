using System.Text.Json;
using Avalonia.Controls.ApplicationLifetimes;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Printing;
using BranoRel.Application.Features.Printing.Portable;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// The saved print layouts, kept as .erpprint files in a real folder so a company's set can be
/// copied to another installation or backed up. Exporting writes the company's profiles into
/// that folder; importing reads a chosen file, asks what to do with each profile and sends the
/// decisions to the server. The company is identified inside the file, never by its file name.
/// </summary>
public static class PrintProfileLibrary
{
    public const string Documents = "documents";
    public const string Barcodes = "barcodes";
    public const string Reports = "reports";

    private const string FileExtension = "erpprint";

    private static string Base(Guid companyId, string scope) =>
        $"api/v1/companies/{companyId}/print-profile-files/{scope}";

    /// <summary>The folder that holds the saved profile files.</summary>
    public static string Root => PrintProfileFolder.DefaultRoot();

    /// <summary>Saves the company's profiles under <see cref="Root"/>, replacing that company's own files. Returns the message to show.</summary>
    public static async Task<string> SaveAllAsync(IElraTroClient client, Guid companyId, string scope)
    {
        // Guid.Empty means no company is open; the request would otherwise carry an empty company
        // id.
        if (companyId == Guid.Empty) return "Open a company first.";

        // builtIns=true also exports the ready-made profiles, which the folder keeps in its own
        // place.
        var payload = await ErpApi.GetBytesAsync(client.HttpClient, Base(companyId, scope) + "/export?builtIns=true");
        var json = System.Text.Encoding.UTF8.GetString(payload);
        var files = await Task.Run(() => PrintProfileFolder.Save(Root, json));
        return $"Saved {files.Count} profile file(s) in {Root} - copy any of them to another PC and Import it there.";
    }

    /// <summary>
    /// Quietly refreshes the company's files under <see cref="Root"/>. Best effort - a failure
    /// here must not turn a saved profile into an error.
    /// </summary>
    public static async Task RefreshQuietlyAsync(IElraTroClient client, Guid companyId, string scope)
    {
        // Any exception is swallowed, including a failed request or a write error, so callers
        // never fail here.
        try { await SaveAllAsync(client, companyId, scope); }
        catch (Exception) { /* the profile itself was saved */ }
    }

    /// <summary>Opens an .erpprint file: shows the overwrite/rename/skip decisions, then imports the file's profiles.</summary>
    public static async Task<string?> ImportAsync(IElraTroClient client, Guid companyId, string scope, string path)
    {
        if (companyId == Guid.Empty) return "Open a company first.";
        var file = new FileInfo(path);
        if (!file.Exists) return "The file was not found.";
        // Read a file of about 40 MB at most, because the whole file is loaded into memory and
        // posted to the server.
        if (file.Length > 40_000_000L)
            return "The file is too large to be a print profile file.";

        var json = await File.ReadAllTextAsync(path);
        if (!PrintProfileFolder.IsProfileFile(json))
            return $"\"{file.Name}\" is not an ElraTro print profile file (.{FileExtension}).";

        var preview = await ErpApi.PostAsync<List<PrintProfileImportPreviewItemDto>>(
            client.HttpClient, Base(companyId, scope) + "/import-preview", new { json });

        // Null means the user cancelled the dialog; null is returned so no message is shown.
        var decisions = await ImportProfilesWindow.AskAsync(file.Name, preview);
        if (decisions is null) return null;

        // Every profile about to be replaced keeps its current config as a previous version first,
        // so a replace (on purpose or by mistake) loses nothing.
        if (decisions.Any(d => d.Action == "replace"))
            await KeepPreviousVersionsAsync(client, companyId, scope,
                preview.Where(p => decisions.Any(d => d.Index == p.Index && d.Action == "replace")).ToList());

        var result = await ErpApi.PostAsync<PrintProfileImportResultDto>(client.HttpClient, Base(companyId, scope) + "/import", new { json, decisions });
        var report = new System.Text.StringBuilder();
        if (result.Updated > 0)
            report.Append($"Updated {result.Updated}: {string.Join(", ", (result.UpdatedNames ?? new()).Take(8))}. ");
        if (result.Imported > 0)
            report.Append($"Added {result.Imported}: {string.Join(", ", result.Names.Take(8))}{(result.Names.Count > 8 ? " ..." : "" )} - " +
                          "choose one in Printer Configuration (or make it a default) to print with it. ");
        if (result.Updated == 0 && result.Imported == 0)
            report.Append("Nothing was imported. ");
        if (result.Skipped.Count > 0)
            report.Append("Not imported: " + string.Join(" ", result.Skipped.Take(4)));
        // Not awaited, so the message comes back without waiting for the folder to be rewritten;
        // errors are swallowed inside.
        RefreshQuietlyAsync(client, companyId, scope);          // keep the saved folder in step
        return report.ToString().Trim();
    }

    /// <summary>
    /// The profiles in the Root folder that this company does not have yet.
    /// </summary>
    public static IReadOnlyList<PrintProfileFolder.FolderEntry> FolderDesigns(
        string type, string? kind, IEnumerable<string> companyNames)
    {
        try
        {
            // Any failure to read the folder gives an empty list, which the picker reports as
            // "nothing to add".
            return PrintProfileFolder.NotIn(PrintProfileFolder.Entries(Root, type, kind), companyNames);
        }
        catch (Exception) { return Array.Empty<PrintProfileFolder.FolderEntry>(); }
    }

    /// <summary>
    /// Adds one folder profile to this company through the same import path the import file uses,
    /// so the new row is identical to one saved from inside ElraTro.
    /// </summary>
    public static async Task<(string? Name, string Message)> AddFromFolderAsync(
        IElraTroClient client, Guid companyId, string scope, PrintProfileFolder.FolderEntry entry)
    {
        if (companyId == Guid.Empty) return (null, "Open a company first.");
        if (!File.Exists(entry.Path))
            return (null, $"The file {entry.RelativePath(Root)} is no longer in the profiles folder.");

        var json = await File.ReadAllTextAsync(entry.Path);
        string single;
        // The entry's index may no longer match the file if it was edited after listing, so a
        // failure means the profile is gone.
        try { single = PrintProfileFolder.SingleProfile(json, entry.Index); }
        catch (Exception)
        {
            return (null, $"\"{entry.Name}\" is no longer in {entry.RelativePath(Root)}.");
        }

        var result = await ErpApi.PostAsync<PrintProfileImportResultDto>(client.HttpClient,
            Base(companyId, scope) + "/import", new { json = single, decisions = new[] { new PrintProfileImportDecision(0, "copy") } });
        if (result.Imported == 0 || result.Names.Count == 0)
            return (null, $"\"{entry.Name}\" could not be added: " +
                (result.Skipped.Count > 0 ? string.Join(" ", result.Skipped.Take(3)) : "nothing was imported."));

        RefreshQuietlyAsync(client, companyId, scope);
        var added = result.Names[0];
        return (added, $"\"{added}\" was added to this company from {entry.RelativePath(Root)} and opened.");
    }

    /// <summary>The "Pick from folder" dialog for one kind of profile, or a message when there is nothing to pick.</summary>
    public static async Task<(string? Name, string Message)> PickFromFolderAsync(
        IElraTroClient client, Guid companyId, string scope, string type, IReadOnlyCollection<string> companyNames, string what)
    {
        if (companyId == Guid.Empty) return (null, "Open a company first.");
        // The folder is read on a worker thread to keep the UI responsive.
        var entries = await Task.Run(() => FolderDesigns(type, null, companyNames));
        if (entries.Count == 0)
            return (null, $"Every {what} in {Root} is already in this company. "
                + $"Copy a .{FileExtension} file from another installation into that folder (or use Import) to add more.");

        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // A null message tells the caller to show nothing, both here and when the picker is
        // dismissed.
        if (owner is null) return (null, null);

        PrintProfileFolder.FolderEntry? picked = null;
        var choices = entries.Select(e => new StartChoice(e.Name,
            e.RelativePath(Root) + (string.IsNullOrWhiteSpace(e.Description) ? string.Empty : " · " + e.Description),
            $"In the profiles folder - not added yet ({entries.Count})", () => picked = e)).ToList();
        var start = await StartPickerWindow.AskAsync(owner,
            "Add a " + what + " from the profiles folder",
            $"The {what}s in {Root} that this company does not have yet. The one you pick is added as a new {what} - nothing that exists changes.",
            Array.Empty<StartChoice>(), $"{what.ToUpperInvariant()}S IN THE FOLDER ({choices.Count})", choices, "Search by name or file");
        // Pick runs the chosen option's callback, which sets picked; when the dialog is cancelled,
        // start is null and picked stays null.
        start?.Pick();
        if (picked is null) return (null, null);

        var (added, message) = await AddFromFolderAsync(client, companyId, scope, picked);
        return (added, added is null ? message : $"\"{added}\" was added to this company from {picked.RelativePath(Root)}.");
    }

    // ─── Versions ───

    /// <summary>
    /// Keeps the given profiles (by type, kind and name) as they are now in the profiles folder's
    /// version history, before an import replaces them. Best effort.
    /// </summary>
    private static async Task KeepPreviousVersionsAsync(
        IElraTroClient client, Guid companyId, string scope, IReadOnlyList<PrintProfileImportPreviewItemDto> items)
    {
        try
        {
            // includeCompanyDetails=true asks for the profiles as currently stored, so their
            // Config can be kept before being replaced.
            var payload = await ErpApi.GetBytesAsync(client.HttpClient, Base(companyId, scope) + "/export?includeCompanyDetails=true");
            var current = JsonSerializer.Deserialize<PrintProfileFile>(
                System.Text.Encoding.UTF8.GetString(payload), PrintProfileFiles.Json);
            foreach (var item in items)
            {
                // Type is matched exactly, but kind and name ignore case, as in the import
                // preview.
                var chosen = current?.Profiles.FirstOrDefault(p => p.Type == item.Type
                    && string.Equals(p.Kind, item.Kind, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Name, item.Name, StringComparison.OrdinalIgnoreCase));
                if (chosen is not null)
                    KeepPreviousVersion(chosen.Type, chosen.Kind, chosen.Name, chosen.Config);
            }
        }
        catch (Exception) { /* a copy that could not be kept does not block saving */ }
    }

    /// <summary>Keeps one version quietly. Best effort.</summary>
    public static void KeepPreviousVersion(string type, string kind, string name, string config)
    {
        // Local time is used for the version's timestamp.
        try { PrintProfileFolder.SavePreviousVersion(Root, type, kind, name, config, DateTime.Now); }
        catch (Exception) { /* a copy that could not be kept does not block saving */ }
    }

    /// <summary>Opens the profiles folder, or a sub-folder of it, in the system's file manager. Returns the message to show.</summary>
    public static string OpenFolder(string? subFolder = null)
    {
        // A blank subFolder means the root folder itself.
        var folder = string.IsNullOrWhiteSpace(subFolder) ? Root : Path.Combine(Root, subFolder);
        try
        {
            // Creating the folder first gives the shell something to open on a fresh installation.
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,          // the shell opens the folder itself (Explorer on Windows)
                UseShellExecute = true
            });
            return "Opened " + folder;
        }
        catch (Exception ex)
        {
            return $"The folder {folder} could not be opened: " + ex.Message;
        }
    }

    /// <summary>
    /// The "Open folder" piece of every printer form: re-writes the company's profiles so the
    /// folder shows the set just saved, then opens the folder.
    /// </summary>
    public static async Task<string> OpenFolderAsync(IElraTroClient client, Guid companyId, string scope, string? subFolder)
    {
        // Stays null when the refresh works or no company is open, so nothing is appended to the
        // message.
        string? refreshed = null;
        if (companyId != Guid.Empty)
        {
            try { await SaveAllAsync(client, companyId, scope); }
            catch (Exception ex) { refreshed = " (the files could not be refreshed: " + ErpApi.Friendly(ex) + ")"; }
        }

        var opened = OpenFolder(subFolder);
        // The message prefix is the only signal that OpenFolder succeeded; on failure, the error
        // text is returned without the hint.
        return opened.StartsWith("Opened ", StringComparison.Ordinal)
            ? opened + " - the ready-made ones are in Built-in (comes with ElraTro), older versions in Previous versions."
              + refreshed
            : opened;
    }
}
