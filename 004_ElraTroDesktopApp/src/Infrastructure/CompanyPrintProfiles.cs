using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// The prints' single source: the print designs of the active company's template, cached
/// in memory. A designer edit - saved once, from wherever - reaches every PC and every
/// print the next time the app starts or a company opens.
/// </summary>
public static class CompanyPrintProfiles
{
    /// <summary>
    /// Guards the company id, templates and load time together, so a reader never sees one
    /// company's templates with another company's id.
    /// </summary>
    private static readonly object Gate = new();
    private static Guid _companyId;
    private static IReadOnlyList<CompanyPrintTemplate> _templates = Array.Empty<CompanyPrintTemplate>();
    private static DateTime _loadedUtc = DateTime.MinValue;
    private static Task? _refreshing;

    /// <summary>The API client of the open session.</summary>
    public static IElraTroClient? Client { get; set; }

    /// <summary>Raised after a refresh replaces the templates.</summary>
    public static event Action? Changed;

    private static Guid ActiveCompany(ISettingsStore settings)
    {
        return settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    }

    private static string Base(Guid companyId)
    {
        return $"api/v1/companies/{companyId}/invoice-print-templates";
    }

    /// <summary>
    /// The cached templates of a company; a cache older than a minute gets a refresh whose result
    /// the next read picks up.
    /// </summary>
    public static IReadOnlyList<CompanyPrintTemplate> Current(Guid companyId)
    {
        bool stale;
        IReadOnlyList<CompanyPrintTemplate> current;
        lock (Gate)
        {
            // The cache is stale when it belongs to another company or is more than a minute old.
            stale = _companyId != companyId || DateTime.UtcNow - _loadedUtc > TimeSpan.FromMinutes(1);
            // Another company's templates are never returned. Until the load finishes the caller
            // gets an empty list, which means the built-in designs.
            current = _companyId == companyId ? _templates : Array.Empty<CompanyPrintTemplate>();
        }

        if (stale && companyId != Guid.Empty)
        {
            // Fire-and-forget: this call still returns the old list, and only a later read sees
            // the new one. LoadAsync swallows its own failures, so nothing goes unobserved.
            _ = RefreshAsync(companyId);
        }

        return current;
    }

    /// <summary>Loads the company's templates once into the cache; a refresh already running is awaited.</summary>
    public static async Task RefreshAsync(Guid companyId)
    {
        if (Client is null || companyId == Guid.Empty)
        {
            return;
        }

        Task load;
        lock (Gate)
        {
            // Callers share a single in-flight load, even when the running one is for a different
            // company.
            load = _refreshing is { IsCompleted: false } running ? running : _refreshing = LoadAsync(companyId);
        }

        await load;
        bool otherCompany;
        lock (Gate)
        {
            otherCompany = _companyId != companyId;
        }

        // This is why the check is needed: when the joined load was for another company, this
        // company loads again directly, outside the shared slot.
        if (otherCompany)
        {
            await LoadAsync(companyId);
        }
    }

    private static async Task LoadAsync(Guid companyId)
    {
        try
        {
            var templates = await ErpApi.GetAsync<List<CompanyPrintTemplate>>(
                Client!.HttpClient, Base(companyId));
            lock (Gate)
            {
                _companyId = companyId;
                _templates = templates;
                _loadedUtc = DateTime.UtcNow;
            }
            Changed?.Invoke();
        }
        catch
        {
            lock (Gate)
            {
                // A failed load keeps the previous templates of the same company, but switching
                // company clears them so the old company's designs are not shown.
                if (_companyId != companyId)
                {
                    // keeps the built-in designs; retried after a minute
                    _companyId = companyId;
                    _templates = Array.Empty<CompanyPrintTemplate>();
                }
                // The load time is set even on failure, so the retry waits a minute instead of
                // firing on every read.
                _loadedUtc = DateTime.UtcNow;
            }
        }
    }

    /// <summary>The effective profile of a document for the open company: local defaults over its print design.</summary>
    public static PrintProfile Resolve(ISettingsStore settings, string document)
    {
        return CompanyPrintTemplates.Resolve(
            PrintProfiles.Load(settings, document), Current(ActiveCompany(settings)));
    }

    /// <summary>The print design that decides one document, built-in the fallback.</summary>
    public static CompanyPrintTemplate? For(ISettingsStore settings, string document)
    {
        return CompanyPrintTemplates.For(Current(ActiveCompany(settings)), document);
    }

    /// <summary>
    /// Saves one profile into a print design of the company - the whole design or one part
    /// only - so every screen reflects it at once; null on success, otherwise the message.
    /// </summary>
    public static async Task<string?> SaveIntoAsync(ISettingsStore settings, Guid templateId,
        PrintProfile profile, ProfileWritePart part)
    {
        if (Client is null)
        {
            return "not connected";
        }

        var companyId = ActiveCompany(settings);
        if (companyId == Guid.Empty)
        {
            return "no company is open";
        }

        try
        {
            await RefreshAsync(companyId);
            // If the refresh failed, the cache may be empty and the target reports as not found.
            var target = Current(companyId).FirstOrDefault(x => x.Id == templateId);
            if (target is null)
            {
                return "the print profile was not found (it may have been deleted on another PC)";
            }

            await ErpApi.PutAsync<CompanyPrintTemplate>(
                Client.HttpClient, $"{Base(companyId)}/{target.Id}",
                new { name = target.Name, configJson = CompanyPrintTemplates.WriteInto(target.ConfigJson, profile, part) });
            lock (Gate)
            {
                // Marks the cache stale, so any read made before the following refresh finishes
                // still asks for a reload.
                _loadedUtc = DateTime.MinValue;
            }
            await RefreshAsync(companyId);
            return null;
        }
        catch (Exception ex)
        {
            return ErpApi.Friendly(ex);
        }
    }

    /// <summary>
    /// Saves one effective profile into the company's print design covering its document -
    /// the document's own design or a shared receipt / voucher design, otherwise a design of
    /// its own.
    /// </summary>
    public static async Task<string?> SaveToCompanyAsync(ISettingsStore settings,
        PrintProfile profile, ProfileWritePart part = ProfileWritePart.Everything)
    {
        if (Client is null)
        {
            return "not connected";
        }

        // A document with no company design has nothing to save, and this counts as success.
        if (!CompanyPrintTemplates.Covers(profile.Document))
        {
            return null;
        }

        var companyId = ActiveCompany(settings);
        if (companyId == Guid.Empty)
        {
            return "no company is open";
        }

        try
        {
            await RefreshAsync(companyId);
            var kind = CompanyPrintTemplates.KindFor(profile.Document);
            var ownDocument = CompanyPrintTemplates.HasOwnDocumentDefault(profile.Document);
            var target = CompanyPrintTemplates.PickForDocument(Current(companyId), profile.Document);
            if (target is not null)
            {
                await ErpApi.PutAsync<CompanyPrintTemplate>(
                    Client.HttpClient, $"{Base(companyId)}/{target.Id}",
                    new { name = target.Name, configJson = CompanyPrintTemplates.WriteInto(target.ConfigJson, profile, part) });
            }
            else
            {
                // a new design takes its layout from the current one for the part it does not own
                var basis = CompanyPrintTemplates.For(Current(companyId), profile.Document)?.ConfigJson;
                var name = ProfileNameFor(profile.Document, kind,
                    Current(companyId).Select(t => t.Name));
                var created = await ErpApi.PostAsync<CompanyPrintTemplate>(
                    Client.HttpClient, Base(companyId),
                    new { name, configJson = CompanyPrintTemplates.WriteInto(basis, profile) });
                // A document with its own default is made the default for that document only; any
                // other becomes the default for its whole kind.
                var flags = ownDocument
                    ? new PrintDefaultFlags(false, false, false, false, false, false, new[] { profile.Document })
                    : PrintDefaultFlags.Only(kind);
                await ErpApi.PostAsync(
                    Client.HttpClient, $"{Base(companyId)}/{created.Id}/set-default", flags.Body);
            }
            lock (Gate)
            {
                _loadedUtc = DateTime.MinValue;
            }
            await RefreshAsync(companyId);
            return null;
        }
        catch (Exception ex)
        {
            return ErpApi.Friendly(ex);
        }
    }

    /// <summary>
    /// The name of a print design a document started making - distinct from the names
    /// already taken, so the design keeps its place in the catalogue.
    /// </summary>
    public static string ProfileNameFor(string document, string kind, IEnumerable<string> taken)
    {
        // For example, "POS" gives "POS Receipt", and an unlisted document "Contra" of kind
        // "payment" gives "Contra Voucher".
        var name = document switch
        {
            "POS" => "POS Receipt",
            "Sales" => "Sales Invoice",
            "Purchase" => "Purchase Invoice",
            "Journal / Other" => "Journal Voucher",
            _ => kind is "receipt" or "payment" ? $"{document} Voucher" : document,
        };

        // Names compare case-insensitively, so "sales invoice" already blocks "Sales Invoice".
        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(name))
        {
            return name;
        }

        // Numbering starts at 2: with "Sales Invoice" and "Sales Invoice 2" taken, the result is
        // "Sales Invoice 3". The taken set is finite, so the loop ends.
        for (var n = 2; ; n++)
        {
            if (!used.Contains($"{name} {n}"))
            {
                return $"{name} {n}";
            }
        }
    }
}
