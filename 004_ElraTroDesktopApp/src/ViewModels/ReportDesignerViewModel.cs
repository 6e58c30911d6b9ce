using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Application.Features.Designer.Reports;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>The report designer: the source, columns, filters, grouping and a
/// date range of a report definition, run on the server.</summary>
public partial class ReportDesignerViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    public ReportDesignerViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;

        var today = DateOnly.FromDateTime(DateTime.Today);
        ToDate = today;
        // The financial year starts on 1 April. A date in January to March belongs to the year
        // that began the previous April, so 15 Feb 2025 gives 1 Apr 2024 and 10 May 2025 gives 1
        // Apr 2025.
        FromDate = new DateOnly(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
    }

    [ObservableProperty] private Guid? _reportId;

    public ObservableCollection<CustomReportSummaryDto> Reports { get; } = [];
    public List<ReportSourceDto> Sources { get; private set; } = [];
    public List<string> Functions { get; private set; } = [];
    public List<ReportTemplateDto> Templates { get; private set; } = [];

    /// <summary>The active company's name - empty when it could not be loaded.</summary>
    public string CompanyName { get; private set; } = string.Empty;

    public BranoRel.Application.Features.Designer.Reports.ReportDefinition Definition { get; private set; } = new();
    public ReportSourceDto? Source =>
        Sources.FirstOrDefault(s => s.Key == Definition.Source);
    public ReportResultDto? Result { get; private set; }
    /// <summary>Whether a report is open in the designer.</summary>
    [ObservableProperty] private bool _isOpen;
    public List<string> Problems => ReportDefinitionEditing.Problems(Definition);

    [ObservableProperty] private string _reportName = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private DateOnly _fromDate;
    [ObservableProperty] private DateOnly _toDate;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    private string _saved = string.Empty;

    /// <summary>Whether the open report has unsaved changes.</summary>
    public bool IsDirty => IsOpen && Snapshot() != _saved;

    /// <summary>
    /// IsDirty is computed, so each input that affects it must raise its change notice explicitly.
    /// </summary>
    partial void OnReportNameChanged(string value) => OnPropertyChanged(nameof(IsDirty));

    partial void OnDescriptionChanged(string value) => OnPropertyChanged(nameof(IsDirty));

    // ---- naming ---------------------------------------------------------------

    /// <summary>Whether this report already exists as a saved report.</summary>
    public bool IsSaved => ReportId != null;

    /// <summary>The name this report carries when saved - one it keeps, however
    /// much the text box is edited before the next save.</summary>
    public string SavedName { get; private set; } = string.Empty;

    /// <summary>Every name this report cannot take: every saved report's, and
    /// its own saved one too.</summary>
    public IReadOnlyList<string> UsedNames
        => Reports.Select(r => r.Name)
            .Concat(IsSaved && SavedName.Length > 0 ? new[] { SavedName } : Array.Empty<string>())
            .ToList();

    /// <summary>Whether a name is free - ignoring case.</summary>
    public bool IsNameFree(string name)
        => !UsedNames.Any(n => string.Equals(n.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The name "save as template" offers - the open report's, with (2) ...
    /// added until it is free.</summary>
    public string SuggestedName()
        => DesignerSaveRules.NextFreeName(string.IsNullOrWhiteSpace(ReportName) ? SavedName.Length > 0 ? SavedName : "My report" : ReportName, UsedNames);

    /// <summary>Opens a sample report - a new report, never a saved one's row.</summary>
    public void OpenSample(ReportTemplateDto t)
        => Load(t.DefinitionJson, DesignerSaveRules.NextFreeName(t.Name, Reports.Select(r => r.Name)), t.Description, null);

    public event Action? RequestClose;
    public void Close() => RequestClose?.Invoke();

    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            var catalog = await DesignerApis.ReportCatalogAsync(_client.HttpClient, CompanyId);
            Sources = catalog.Sources.ToList();
            Functions = catalog.Functions.OrderBy(f => f, StringComparer.Ordinal).ToList();
            Templates = catalog.Templates.ToList();
            // The company name is optional. If it fails to load, it stays empty instead of
            // aborting the catalog and list load around it.
            try { CompanyName = (await _client.Companies.GetByIdAsync(CompanyId)).Name; }
            catch { CompanyName = string.Empty; }
            await RefreshListAsync();
        }
        catch (Exception ex) { ErrorMessage = "Could not open the report designer: " + ErpApi.Friendly(ex); }
        finally { IsBusy = false; }
        // This is raised even when loading failed, so views redraw with whatever was loaded.
        DefinitionChanged?.Invoke();
    }

    // ---- the print-profile folder library ----------------------------------

    /// <summary>The report designs folder under the print profiles root.</summary>
    public string ProfilesFolder =>
        System.IO.Path.Combine(PrintProfileLibrary.Root, "Report designs");

    /// <summary>The folder's report designs that are not saved reports yet.</summary>
    public IReadOnlyList<PrintProfileFolder.FolderEntry> FolderDesigns() =>
        PrintProfileLibrary.FolderDesigns("report", null, Reports.Select(r => r.Name).ToList());

    /// <summary>Saves a folder-only report design and opens it ready to run.</summary>
    public async Task OpenFromFolderAsync(PrintProfileFolder.FolderEntry entry)
    {
        try
        {
            var (name, message) = await PrintProfileLibrary.AddFromFolderAsync(_client, CompanyId, "reports", entry);
            await RefreshListAsync();
            if (name is not null)
            {
                // The name match ignores case, the same rule IsNameFree applies.
                var open = Reports.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (open is not null) await OpenAsync(open);
            }
            StatusMessage = message;
        }
        catch (Exception ex) { ErrorMessage = "The report could not be added from the folder: " + ErpApi.Friendly(ex); }
    }

    /// <summary>Opens the report designs folder in the file manager.</summary>
    public async Task OpenProfilesFolderAsync() =>
        StatusMessage = await PrintProfileLibrary.OpenFolderAsync(_client, CompanyId, "reports", "Report designs");

    /// <summary>Writes every saved report into the folder.</summary>
    public async Task SaveAllToFolderAsync()
    {
        try { StatusMessage = await PrintProfileLibrary.SaveAllAsync(_client, CompanyId, "reports"); }
        catch (Exception ex) { ErrorMessage = "The reports could not be saved in the folder: " + ErpApi.Friendly(ex); }
    }

    /// <summary>Imports a report design file.</summary>
    public async Task ImportFileAsync(string path)
    {
        try
        {
            var type = await PrintProfileLibrary.ImportAsync(_client, CompanyId, "reports", path);
            // A null result means the user cancelled the import, and nothing was changed.
            StatusMessage = type ?? "Import cancelled - nothing changed.";
            ErrorMessage = null;
            await RefreshListAsync();
        }
        catch (Exception ex) { ErrorMessage = "The file could not be imported: " + ErpApi.Friendly(ex); }
    }

    public async Task RefreshListAsync()
    {
        // The list is cleared before the awaited fetch. If the fetch throws, the list stays empty
        // and the caller's handler reports the error.
        Reports.Clear();
        foreach (var r in await DesignerApis.ListReportsAsync(_client.HttpClient, CompanyId))
            Reports.Add(r);
    }

    public event Action? DefinitionChanged;
    public event Action? ResultChanged;

    /// <summary>Opens a report in the designer - a saved one, or a fresh one.</summary>
    public void Load(string json, string name, string description, Guid? id)
    {
        BranoRel.Application.Features.Designer.Reports.ReportDefinition parsed;
        // A definition that cannot be parsed opens as an empty one rather than failing. Other
        // exception types still propagate to the caller.
        try { parsed = BranoRel.Application.Features.Designer.Reports.ReportDefinition.Parse(json); }
        catch (ReportDesignException) { parsed = new BranoRel.Application.Features.Designer.Reports.ReportDefinition(); }

        // Column ids must be unique and not empty, because KeyLabel and other edits look columns
        // up by id. Missing or repeated ids get fresh ones, and the first column with a given id
        // keeps it.
        var seen = new HashSet<string>();
        foreach (var c in parsed.Columns)
        {
            if (string.IsNullOrEmpty(c.Id) || !seen.Add(c.Id))
            {
                c.Id = ReportDefinitionEditing.NewId();
                seen.Add(c.Id);
            }
        }
        // Only the first three grouping levels are kept, and any extra levels in the stored JSON
        // are dropped.
        if (parsed.GroupBy.Count > 3)
            parsed.GroupBy = parsed.GroupBy.Take(3).ToList();

        Definition = parsed;
        ReportName = name;
        Description = description;
        ReportId = id;
        // SavedName is set only for a report that already has an id. A sample or blank report
        // therefore has no saved name to reserve in UsedNames.
        SavedName = id is null ? string.Empty : name.Trim();
        // A new report has an empty baseline, so its snapshot never matches. It counts as dirty
        // from the moment it opens until it is first saved.
        _saved = id is null ? string.Empty : Snapshot();
        Result = null;
        ErrorMessage = null;
        IsOpen = true;

        Changed();
        ResultChanged?.Invoke();
    }

    /// <summary>A fresh report of a source.</summary>
    public void NewBlank(ReportSourceDto source)
    {
        var blank = new BranoRel.Application.Features.Designer.Reports.ReportDefinition { Source = source.Key };
        Load(blank.ToJson(),
            DesignerSaveRules.NextFreeName("My report", Reports.Select(r => r.Name)),
            string.Empty, null);
    }

    /// <summary>Opens a report's saved definition in the designer, runs it at once.</summary>
    public async Task OpenAsync(CustomReportSummaryDto summary)
    {
        try
        {
            var full = await DesignerApis.GetReportAsync(_client.HttpClient, CompanyId, summary.Id);
            Load(full.DefinitionJson, full.Name, full.Description ?? string.Empty, full.Id);
            // Opening a saved report runs it at once. A failure inside Load or the run is shown
            // through ErrorMessage.
            await RunAsync();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
    }
    // ---- editing ------------------------------------------------------------

    /// <summary>Applies a change to the definition.</summary>
    public void Edit(Action<BranoRel.Application.Features.Designer.Reports.ReportDefinition> change)
    {
        change(Definition);
        Changed();
    }

    /// <summary>
    /// Every definition edit must go through here so that IsDirty, Problems and Source are
    /// recomputed and the views redraw.
    /// </summary>
    public void Changed()
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(Problems));
        OnPropertyChanged(nameof(Source));
        DefinitionChanged?.Invoke();
    }

    public void ChangeSource(ReportSourceDto source)
    {
        ReportDefinitionEditing.ChangeSource(Definition, source);
        // A result from the old source no longer matches the definition, so it is discarded.
        Result = null;
        Changed();
        ResultChanged?.Invoke();
    }

    /// <summary>Runs the open report - no save needed.</summary>
    public async Task RunAsync()
    {
        // The checks run in this order: definition problems first, then the date order. Nothing is
        // sent to the server while either check fails.
        if (Problems.Count > 0) { ErrorMessage = string.Join(" ", Problems); return; }
        if (FromDate > ToDate) { ErrorMessage = "\"From\" must be on or before \"To\"."; return; }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            Result = await DesignerApis.RunReportAsync(_client.HttpClient, CompanyId,
                new DesignerApis.RunReportBody(null, Definition.ToJson(), FromDate, ToDate));
            StatusMessage = $"{Result.MatchedRowCount:N0} of {Result.SourceRowCount:N0} record(s) matched.";
        }
        catch (Exception ex)
        {
            Result = null;
            // For an API error, the server's own message from the details is preferred, with the
            // exception message used when none can be extracted.
            ErrorMessage = ex is ApiException api ? ErpApi.ExtractMessage(api.Details) ?? api.Message : ErpApi.Friendly(ex);
        }
        finally
        {
            IsBusy = false;
        }
        ResultChanged?.Invoke();
    }

    /// <summary>Saves the open report as a NEW template with this name. True on
    /// success.</summary>
    public async Task<bool> SaveAsNewAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) { ErrorMessage = "Give the report a name."; return false; }
        if (Problems.Count > 0) { ErrorMessage = string.Join(" ", Problems); return false; }

        IsBusy = true;
        try
        {
            // The null id makes the server create a new report, even when a saved one is open.
            var saved = await DesignerApis.SaveReportAsync(_client.HttpClient, CompanyId, null,
                name.Trim(), string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(), Definition.ToJson());
            ReportId = saved.Id;
            ReportName = saved.Name;
            SavedName = saved.Name.Trim();
            // The baseline is taken after the name is reset to the server's version, so the
            // freshly saved state compares as clean.
            _saved = Snapshot();
            await RefreshListAsync();
            StatusMessage = $"Saved as \"{saved.Name}\".";
            // This call is not awaited, so the save finishes without waiting for the folder
            // refresh.
            PrintProfileLibrary.RefreshQuietlyAsync(_client, CompanyId, "reports");
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsDirty));
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "The report was not saved: "
                + (ex is ApiException api ? ErpApi.ExtractMessage(api.Details) ?? api.Message : ErpApi.Friendly(ex));
            return false;
        }
        finally { IsBusy = false; }
    }

    public async Task DeleteAsync()
    {
        // Only a saved report can be deleted; an unsaved one returns without doing anything.
        if (ReportId is not { } id) return;
        try
        {
            await DesignerApis.DeleteReportAsync(_client.HttpClient, CompanyId, id);
            // The report is closed only after the server delete succeeds. If the delete fails, the
            // report stays open with its id.
            IsOpen = false;
            ReportId = null;
            Result = null;
            await RefreshListAsync();
            StatusMessage = "Report deleted.";
            DefinitionChanged?.Invoke();
            ResultChanged?.Invoke();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
    }

    // ---- label helpers ------------------------------------------------------

    public string KeyLabel(string key)
    {
        // Column ids are checked before field keys, so a column whose id matches a field key shows
        // as the column. An unknown key is shown as it stands.
        var column = Definition.Columns.FirstOrDefault(c => c.Id == key);
        if (column is not null) return $"{column.Label} (column)";
        return Source?.Fields.FirstOrDefault(f => f.Key == key)?.Label ?? key;
    }

    /// <summary>Everything the open report is - for the unsaved-changes signal.</summary>
    private string Snapshot() => $"{ReportName.Trim()}\u0001{Description.Trim()}\u0001{Definition.ToJson()}";
    /// <summary>The active company - read as a Guid, else parsed from its string
    /// form; a missing or malformed value is Guid.Empty.</summary>
    private Guid CompanyId
    {
        get
        {
            // The setting may be stored as a Guid or as its string form. The typed read is tried
            // first, then the string is parsed, and anything else becomes Guid.Empty.
            if (_settings.Get<Guid?>("ActiveCompanyId", null) is { } asGuid) return asGuid;
            return Guid.TryParse(_settings.Get<string>("ActiveCompanyId", null), out var asString) ? asString : Guid.Empty;
        }
    }
}
