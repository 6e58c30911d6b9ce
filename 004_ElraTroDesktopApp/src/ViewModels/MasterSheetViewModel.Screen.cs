/*
 * Backs a spreadsheet-style screen for one kind of master of the active company. It loads that
 * kind's export from the server into rows, and lets the user edit cells, add blank rows or read an
 * Excel or CSV file into them. _all holds every loaded and added row, while Rows is the filtered
 * view that Filter rebuilds, so each change to _all must be followed by Filter. Saving takes two
 * calls in order: ReviewAsync snapshots the new and changed rows and asks the server to check
 * them, then ApplyAsync posts those snapshots in parts and reloads. Rows the server refused, and
 * new rows with a problem, are put back after the reload so they can be corrected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using Avalonia.Threading;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Masters;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.MasterImport.Commands;
using BranoRel.Application.Features.MasterImport.Dtos;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ElraTro.Desktop.App.ViewModels;

// Add, edit and import masters straight from a spreadsheet:
//   Add     Insert → new blank row at the bottom; fill it, Save (Ctrl+S).
//   Edit    any cell. Cells you leave blank keep the current value.
//   Remove  only a new (unsaved) row; a master is deleted on its own screen.
//   Save    Ctrl+S → review → Yes.
//           Rows are saved in parts, so a part the server refuses is reported
//           and the rows from there on stay to be saved again. New rows are
//           checked first.
//           A new row with a mistake is kept to correct.
public partial class MasterSheetViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges
{
    // The id column every export starts with. Kept in exports so an edited
    // file still says which master each row is.
    private const string IdLabel = "Record ID";

    /// <summary>
    /// Every request goes through this client's HttpClient, and its BaseAddress host also selects
    /// the size limits.
    /// </summary>
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Holds every row, loaded or added. Rows holds references to these same objects, so an edit
    /// made in the grid changes the row in _all.
    /// </summary>
    private List<MasterSheetRow> _all = new();
    /// <summary>
    /// Snapshots taken by ReviewAsync. ApplyAsync saves exactly these rows, so a row first edited
    /// after the review is left out until the next review.
    /// </summary>
    private List<MasterSheetRow> _pendingNew = new();
    private List<MasterSheetRow> _pendingChanged = new();

    /// <summary>
    /// The first value is the Key used in the request path and in the limit lookups; the second is
    /// the Title shown in messages and file names. Open falls back to the first entry for an
    /// unknown key.
    /// </summary>
    public static readonly IReadOnlyList<MasterSheetKind> Kinds =
    [
        new("StockItems", "Stock Items", "Item Name"),
        new("Ledgers", "Ledgers", "Ledger Name"),
        new("AccountGroups", "Account Groups", "Group Name"),
        new("StockItemGroups", "Stock Groups", "Group Name"),
        new("StockCategories", "Stock Categories", "Category Name"),
        new("Units", "Units of Measure", "Symbol"),
    ];

    public MasterSheetViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel main)
    {
        _client = client;
        _settings = settings;
        _main = main;
    }

    public IReadOnlyList<MasterSheetKind> KindChoices => Kinds;

    // Set while the kind is changed from code, so the change doesn't reload.
    private bool _loadingKind;

    /// <summary>
    /// Changing this raises LimitNotice and runs OnKindChanged, which reloads the sheet or reverts
    /// the change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LimitNotice))]
    private MasterSheetKind _kind = Kinds[0];

    // The size limits depend on which server the client talks to.
    private ImportServerKind Server => MasterImportLimits.KindOf(_client.HttpClient.BaseAddress?.Host);

    public string? LimitNotice => MasterImportLimits.Notice(Kind.Key, Kind.Title, Server);

    /// <summary>
    /// Counts only new rows that have been edited, so a blank row added with Insert doesn't count.
    /// Null means no limit applies. Over true blocks the review and the import, and a non-null
    /// result with Over false is passed on as a warning.
    /// </summary>
    private (bool Over, string Message)? SizeCheck() =>
        MasterImportLimits.Check(Kind.Key, Kind.Title, Server, _all.Count(r => r.IsNew && r.IsChanged));

    /// <summary>
    /// Raised after Fields is replaced in LoadAsync, before the rows are filled, so the view can
    /// rebuild its columns first.
    /// </summary>
    public event Action? ColumnsChanged;

    /// <summary>
    /// Column definitions without the id column. Index f here matches Cells[f] in every row, and
    /// ToDict, ImportAsync and the export all rely on that order.
    /// </summary>
    public List<MasterExportFieldDefDto> Fields { get; private set; } = [];
    public ObservableCollection<MasterSheetRow> Rows { get; } = [];

    [ObservableProperty] private MasterSheetRow? _selectedRow;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _changedOnly;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _summary = string.Empty;

    [ObservableProperty] private bool _isReviewOpen;
    // The review panel, filled in before Yes is pressed.
    [ObservableProperty] private string _reviewText = string.Empty;
    public ObservableCollection<string> ReviewLines { get; } = [];
    [ObservableProperty] private bool _problemsOnly;

    // Existing masters that match by name get their fields updated too; off,
    // they are left alone.
    [ObservableProperty] private bool _updateExisting;

    // Masters in the Recycle Bin that the new rows would bring back; saving
    // them needs the user's confirmation.
    public ObservableCollection<string> RestoresFromRecycleBin { get; } = [];
    /// <summary>
    /// Reset to false at each review and sent with every import-new request.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply), nameof(CanSaveReview))]
    private bool _confirmRecycleBinRestore;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply), nameof(CanSaveReview))]
    private bool _hasRestores;

    /// <summary>
    /// With no restores pending this is always true.
    /// </summary>
    public bool CanApply => !HasRestores || ConfirmRecycleBinRestore;

    // The review's Yes button: only when masters may be changed here and any
    // restore from the Recycle Bin has been confirmed.
    public bool CanSaveReview => CanChangeMasters && CanApply;

    /// <summary>
    /// Any changed row counts, new or saved. OnKindChanged uses this to refuse a switch of kind.
    /// </summary>
    public bool HasUnsavedChanges => _all.Any(r => r.IsChanged);

    /// <summary>
    /// Drops every row, not just the edits. Fields stays as it was, so the grid is empty until the
    /// next LoadAsync.
    /// </summary>
    public void DiscardChanges()
    {
        _all.Clear();
        Rows.Clear();
    }

    /// <summary>
    /// Returns true when the key was consumed. Ctrl+S starts a review without waiting for it.
    /// Insert is ignored while typing in a text box, so the key still works there.
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        if (key == Key.S && modifiers == KeyModifiers.Control)
        {
            ReviewAsync();
            return true;
        }
        if (key == Key.Insert && modifiers == KeyModifiers.None && !inTextInput)
        {
            AddRow();
            return true;
        }
        // Escape is consumed only while the review panel is open, so otherwise it reaches the rest
        // of the window.
        if (key == Key.Escape && IsReviewOpen)
        {
            IsReviewOpen = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Guid.Empty stands for no active company; LoadAsync stops with a message in that case.
    /// </summary>
    private Guid CompanyId =>
        _settings.Get<Guid?>("ActiveCompanyId", null) is { } id ? id : Guid.Empty;

    /// <summary>
    /// For Ledgers this gives api/v1/companies/{id}/master-import/Ledgers. The export,
    /// validate-new, analyze-corrections, apply-corrections and import-new endpoints are appended
    /// to it.
    /// </summary>
    private string Base => $"api/v1/companies/{CompanyId}/master-import/{Kind.Key}";

    /// <summary>
    /// The guard stops OnKindChanged from loading or checking for unsaved edits. The load is then
    /// run explicitly, because setting the same kind again raises no change, and the sheet must
    /// reload anyway.
    /// </summary>
    public void Open(string kindKey)
    {
        _loadingKind = true;
        Kind = Kinds.FirstOrDefault(k => k.Key.Equals(kindKey, StringComparison.OrdinalIgnoreCase)) ?? Kinds[0];
        _loadingKind = false;
        LoadAsync();
    }

    // Switching the kind with unsaved edits would lose them, so the switch is
    // undone and the user is told to save or undo first.
    partial void OnKindChanged(MasterSheetKind? oldValue, MasterSheetKind newValue)
    {
        if (_loadingKind)
        {
            return;
        }
        if (HasUnsavedChanges && oldValue is not null)
        {
            StatusMessage = "Save or undo the " + oldValue.Title.ToLowerInvariant() + " changes first.";
            // The revert is queued on the UI thread rather than set here, so it runs after the
            // current change has finished. The guard around it stops the revert from reloading or
            // running this check again.
            Dispatcher.UIThread.Post(() => { _loadingKind = true; Kind = oldValue; _loadingKind = false; });
            return;
        }
        LoadAsync();
    }

    /// <summary>
    /// Each of these filters rebuilds Rows from _all at once.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnChangedOnlyChanged(bool value) => Filter();

    partial void OnProblemsOnlyChanged(bool value) => Filter();

    /// <summary>
    /// Replaces _all wholesale with the server's rows, so any unsaved edits are lost. It also
    /// closes the review and clears ErrorMessage.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Open a company first.";
            return;
        }
        IsLoading = true;
        ErrorMessage = null;
        IsReviewOpen = false;
        try
        {
            var dataset = await ErpApi.GetAsync<MasterExportDatasetDto>(_client.HttpClient, Base + "/export");
            // Every export and template starts with the record id; an editable
            // column of uuids adds nothing, so it stays hidden.
            Fields = dataset.FieldDefs.Where(f => !f.Label.Equals(IdLabel, StringComparison.OrdinalIgnoreCase)).ToList();
            // Each row takes its RecordId from the hidden id column, and its cells in the order of
            // Fields.
            _all = dataset.Rows.Select(r => new MasterSheetRow(
                Text(r.GetValueOrDefault(IdLabel)),
                Fields.Select(f => Text(r.GetValueOrDefault(f.Label)))
            )).ToList();
            // Raised before Filter so the columns exist before the rows are added.
            ColumnsChanged?.Invoke();
            Filter();
            StatusMessage = $"{_all.Count} {Kind.Title.ToLowerInvariant()}. Edit any cell (blank = keep the current value), Insert adds a new row, Ctrl+S saves.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // Cells arrive as JSON elements or plain values; numbers lose their
    // trailing zeros and booleans read Yes / No.
    private static string Text(object? v) => v switch
    {
        null => string.Empty,
        System.Text.Json.JsonElement e => e.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null => string.Empty,
            System.Text.Json.JsonValueKind.String => e.GetString() ?? string.Empty,
            System.Text.Json.JsonValueKind.Number => e.TryGetDecimal(out var n) ? n.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) : e.GetRawText(),
            System.Text.Json.JsonValueKind.True => "Yes",
            System.Text.Json.JsonValueKind.False => "No",
            _ => e.GetRawText(),
        },
        decimal number => number.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture),
        _ => SheetIo.Text(v),
    };

    /// <summary>
    /// Rebuilds Rows from _all. Changed only keeps changed rows and rows with a problem, and
    /// Problems only keeps just the rows with a problem. Every search word must appear in some
    /// cell, not necessarily the same one, ignoring case: "steel 10" matches a row with "Steel Rod"
    /// in one cell and "10 kg" in another.
    /// </summary>
    private void Filter()
    {
        var words = (SearchText ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Rows.Clear();
        foreach (var r in _all)
        {
            if (ChangedOnly && !r.IsChanged && r.Problem is null)
            {
                continue;
            }
            if (ProblemsOnly && r.Problem is null)
            {
                continue;
            }
            if (words.Length > 0 && !words.All(w => r.Cells.Any(c => c.Value?.Contains(w, StringComparison.OrdinalIgnoreCase) == true)))
            {
                continue;
            }
            Rows.Add(r);
        }
        // The changed count covers all rows, including those the filters hide.
        var changed = _all.Count(r => r.IsChanged);
        Summary = $"Showing {Rows.Count} of {_all.Count}" + (changed > 0 ? $"  ·  {changed} new / changed row(s), not saved" : "");
    }

    [RelayCommand]
    public void AddRow()
    {
        if (Fields.Count == 0)
        {
            return;
        }
        var row = new MasterSheetRow(null, Fields.Select(_ => string.Empty));
        _all.Add(row);
        Rows.Add(row);
        SelectedRow = row;
        Summary = $"Showing {Rows.Count} of {_all.Count}  ·  new row added at the bottom";
    }

    // Existing masters are deleted on their own screen; only a new (unsaved)
    // row can be dropped here.
    [RelayCommand]
    public void RemoveNewRow()
    {
        // A saved row, or no selection, only gets the status message.
        if (SelectedRow is not { IsNew: true } r)
        {
            StatusMessage = "Only a new (unsaved) row can be removed here. To delete a master, use its own screen.";
            return;
        }
        _all.Remove(r);
        Rows.Remove(r);
    }

    // Drops new rows and restores saved ones back to their loaded value.
    [RelayCommand]
    public void UndoChanges()
    {
        // New rows are dropped entirely. Saved rows get every cell set back to its Original and
        // their problem cleared.
        _all.RemoveAll(r => r.IsNew);
        foreach (var r in _all)
        {
            r.Problem = null;
            foreach (var c in r.Cells)
            {
                c.Value = c.Original;
            }
        }
        Filter();
        StatusMessage = "Changes undone.";
    }

    // One row as a name → value dictionary. For a new row blank cells are left
    // out, for a saved row unchanged ones; the first (name) column always goes.
    private Dictionary<string, string?> ToDict(MasterSheetRow r)
    {
        var dict = new Dictionary<string, string?>();
        if (r.RecordId is not null)
        {
            dict[IdLabel] = r.RecordId;
        }
        for (int f = 0; f < Fields.Count; f++)
        {
            var v = r.Cells[f].Value?.Trim();
            // Values are trimmed. A saved cell cleared by the user counts as changed and is sent
            // as empty.
            if (r.IsNew ? !string.IsNullOrEmpty(v) || f == 0 : r.Cells[f].IsChanged || f == 0)
            {
                dict[Fields[f].Label] = v;
            }
        }
        return dict;
    }

    [RelayCommand]
    public async Task ReviewAsync()
    {
        if (IsLoading)
        {
            return;
        }
        _pendingNew = _all.Where(r => r.IsNew && r.IsChanged).ToList();
        _pendingChanged = _all.Where(r => !r.IsNew && r.IsChanged).ToList();
        if (_pendingNew.Count + _pendingChanged.Count == 0)
        {
            StatusMessage = "Nothing to save.";
            return;
        }
        var size = SizeCheck();
        // A result that isn't over the limit is kept and appended to ReviewText as a warning.
        if (size is ({ Over: true } overLimit))
        {
            ErrorMessage = overLimit.Message;
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        ReviewLines.Clear();
        RestoresFromRecycleBin.Clear();
        HasRestores = false;
        ConfirmRecycleBinRestore = false;
        // Problems from an earlier review are cleared so stale marks don't linger on rows that are
        // now correct.
        foreach (var r in _all) { r.Problem = null; }

        try
        {
            var parts = new List<string>();
            if (_pendingNew.Count > 0)
            {
                var check = await CheckNewRowsAsync(_pendingNew);
                foreach (var row in check.Rows)
                {
                    // Report rows are numbered from 1 by position in _pendingNew, so Row 3 is
                    // _pendingNew[2]. A number out of range is still listed but marks no row.
                    var source = row.Row >= 1 && row.Row <= _pendingNew.Count ? _pendingNew[row.Row - 1] : null;
                    if (row.Status == "Error" && source is not null)
                    {
                        source.Problem = string.Join(" ", row.Messages);
                    }
                    // Rows to be created are only counted in the summary, not listed one by one.
                    if (row.Status != "Create")
                    {
                        ReviewLines.Add($"New row {row.Row} {(row.Name.Length > 0 ? "(" + row.Name + ") " : "")}- {row.Status}: {string.Join(" ", row.Messages)}");
                    }
                }
                parts.Add($"{check.ToCreate} new to create"
                    + (check.ToUpdate > 0 ? $", {check.ToUpdate} existing to update" : "")
                    + (check.Existing > 0 ? $", {check.Existing} already exist (skipped - tick \"Update existing masters\" to update them)" : "")
                    + (check.WithErrors > 0 ? $", {check.WithErrors} with a mistake (skipped)" : ""));
                foreach (var name in check.RestoresFromRecycleBin ?? new List<string>())
                {
                    RestoresFromRecycleBin.Add(name);
                }
                // HasRestores drives CanApply, so Yes stays disabled until the restore is
                // confirmed.
                HasRestores = RestoresFromRecycleBin.Count > 0;
                foreach (var g in check.NewGroups) { ReviewLines.Add("Will also create group: " + g); }
                foreach (var c in check.NewCategories) { ReviewLines.Add("Will also create category: " + c); }
                foreach (var u in check.NewUnits) { ReviewLines.Add("Will also create unit: " + u); }
            }
            if (_pendingChanged.Count > 0)
            {
                var analysis = await AnalyzeChangedRowsAsync(_pendingChanged);
                parts.Add($"{analysis.RecordsToUpdate} to update"
                    + (analysis.RecordsUnchanged > 0 ? $", {analysis.RecordsUnchanged} unchanged" : "")
                    + (analysis.SkippedNoMatch > 0 ? $", {analysis.SkippedNoMatch} not found" : "")
                    + (analysis.DuplicateConflicts > 0 ? $", {analysis.DuplicateConflicts} duplicate(s)" : ""));
                // The fields with the most changes are listed first.
                foreach (var kv in analysis.FieldChangeCounts.OrderByDescending(k => k.Value))
                {
                    ReviewLines.Add($"{kv.Key}: {kv.Value} change(s)");
                }
                foreach (var e in analysis.MasterEntriesToCreate)
                {
                    ReviewLines.Add(e);
                }
                // At most 50 warnings are listed so the panel stays readable.
                foreach (var w in analysis.Warnings.Take(50))
                {
                    ReviewLines.Add("⚠ " + w);
                }
            }
            // A size warning short of the limit goes along with the review.
            ReviewText = string.Join("; ", parts) + "."
                + (size is { } warning ? $" ⚠ {warning.Message}" : "");
            IsReviewOpen = true;
            // Refreshes the view so rows just marked with a problem appear under Problems only and
            // Changed only.
            Filter();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task ApplyAsync()
    {
        if (BranchMasters.FromHq)
        {
            ErrorMessage = BranchMasters.Message;
            return;
        }
        if (!CanApply)
        {
            ErrorMessage = "Tick \"Bring them back from the Recycle Bin\" first, or change the rows to use other groups / units.";
            return;
        }
        IsReviewOpen = false;
        IsLoading = true;
        ErrorMessage = null;
        var done = new List<string>();
        var unsavedChanged = new List<MasterSheetRow>();
        var unsavedNew = new List<MasterSheetRow>();
        string? failure = null;
        try
        {
            if (_pendingChanged.Count > 0)
            {
                int updated = 0, created = 0;
                // If the part starting at index 250 is refused, rows from index 250 to the end go
                // into unsavedChanged, and the earlier parts stay saved.
                foreach (var (start, count) in MasterSheetParts.Split(_pendingChanged.Count, SavePartSize(_pendingChanged.Count)))
                {
                    var rows = _pendingChanged.GetRange(start, count);
                    StatusMessage = $"Saving changed rows {start + 1}-{start + count} of {_pendingChanged.Count}...";
                    try
                    {
                        var result = await ErpApi.PostAsync<ApplyMasterCorrectionsResultDto>(
                            _client.HttpClient, Base + "/apply-corrections", new { Rows = rows.Select(ToDict).ToList() });
                        if (!result.Success)
                        {
                            failure = MasterSheetParts.PartFailed(start, _pendingChanged.Count, start + 1, start + count, result.Message);
                            unsavedChanged.AddRange(_pendingChanged.Skip(start));
                            break;
                        }
                        updated += result.RecordsUpdated;
                        created += result.MastersCreated;
                    }
                    catch (Exception ex)
                    {
                        failure = MasterSheetParts.PartFailed(start, _pendingChanged.Count, start + 1, start + count, ErpApi.Friendly(ex));
                        unsavedChanged.AddRange(_pendingChanged.Skip(start));
                        break;
                    }
                }
                // A failure in the first part with nothing saved adds no misleading "0 updated"
                // line.
                if (updated > 0 || created > 0 || failure is null)
                {
                    done.Add($"{updated} updated" + (created > 0 ? $" ({created} group/unit created)" : ""));
                }
            }
            // Two rows with the same name are the same master: a second one
            // would only come back as skipped, and the report already told the
            // user it would.
            var newOk = _pendingNew.Where(n => n.Problem is null).ToList();
            // The returned values are indexes into newOk. For the names Bolt, Nut and Bolt, with
            // firsts [0, 1], one row is dropped and skippedDuplicates is 1, which starts the
            // skipped count.
            var firsts = MasterSheetParts.FirstOfEachName(newOk.Select(n => n.Cells[0].Value ?? "").ToList());
            var skippedDuplicates = newOk.Count - firsts.Count;
            newOk = firsts.Select(i => newOk[i]).ToList();
            // A non-null failure here can only come from the changed rows.
            if (newOk.Count > 0 && failure is null)
            {
                int created = 0, updated = 0, skipped = skippedDuplicates;
                List<string> notes = new();
                foreach (var (start, count) in MasterSheetParts.Split(newOk.Count, SavePartSize(newOk.Count)))
                {
                    var rows = newOk.GetRange(start, count);
                    StatusMessage = $"Saving new rows {start + 1}-{start + count} of {newOk.Count}...";
                    try
                    {
                        var result = await ErpApi.PostAsync<ImportNewMastersResultDto>(
                            _client.HttpClient, Base + "/import-new",
                            new { Rows = rows.Select(ToDict).ToList(), UpdateExisting, ConfirmRecycleBinRestore });
                        if (!result.Success)
                        {
                            failure = MasterSheetParts.PartFailed(start, newOk.Count, start + 1, start + count, result.Message);
                            unsavedNew.AddRange(newOk.Skip(start));
                            break;
                        }
                        created += result.RecordsCreated;
                        updated += result.RecordsUpdated;
                        skipped += result.RecordsSkipped;
                        // Only warnings about the Recycle Bin are kept. Up to five distinct ones
                        // are added to the message.
                        notes.AddRange(result.Warnings.Where(w => w.Contains("Recycle Bin", StringComparison.OrdinalIgnoreCase)));
                    }
                    catch (Exception ex)
                    {
                        failure = MasterSheetParts.PartFailed(start, newOk.Count, start + 1, start + count, ErpApi.Friendly(ex));
                        unsavedNew.AddRange(newOk.Skip(start));
                        break;
                    }
                }
                if (created > 0 || updated > 0 || failure is null)
                {
                    done.Add($"{created} created" + (updated > 0 ? $", {updated} existing updated" : "")
                        + (skipped > 0 ? $", {skipped} skipped" : ""));
                }
                done.AddRange(notes.Distinct().Take(5));
            }
            else if (newOk.Count > 0)
            {
                unsavedNew.AddRange(newOk);
            }
            // Captured before LoadAsync replaces _all, which drops these row objects from the
            // sheet.
            var kept = _pendingNew.Where(n => n.Problem is not null).ToList();

            // The reload shows the server's values for saved rows. It clears ErrorMessage and
            // overwrites StatusMessage, which is why both are set only after it.
            await LoadAsync();
            // The parts the server refused stay put, together with any row with
            // a problem, so the user can correct and save again.
            foreach (var n in unsavedNew.Concat(kept))
            {
                _all.Add(n);
            }
            foreach (var c in unsavedChanged)
            {
                // A refused changed row replaces its freshly loaded copy by RecordId, so the
                // user's edits stay visible to save again.
                var at = _all.FindIndex(x => x.RecordId == c.RecordId);
                if (at >= 0)
                {
                    _all[at] = c;
                }
                else
                {
                    _all.Add(c);
                }
            }
            Filter();
            var message = done.Count > 0 ? "Saved: " + string.Join(", ", done) + "." : "";
            // The failure shows as an error while the counts of what did save stay in the status
            // line.
            if (failure is not null)
            {
                ErrorMessage = failure;
                StatusMessage = message;
            }
            else
            {
                StatusMessage = message + (kept.Count > 0
                    ? $" {kept.Count} new row(s) with a mistake are kept below (⚠) - correct and save again."
                    : "");
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // Kinds that must be saved in one piece go whole; the rest in parts of
    // 250 rows.
    private int SavePartSize(int rows)
    {
        if (MasterSheetParts.SaveInOnePiece(Kind.Key))
        {
            return Math.Max(rows, 1);
        }
        return 250;
    }

    // Kinds that can't be checked in one piece are checked 2000 rows at a time
    // and the reports merged, with the rows renumbered and the totals counted
    // again, so the report reads as one made from the whole list.
    private async Task<MasterValidationResultDto> CheckNewRowsAsync(List<MasterSheetRow> rows)
    {
        var size = MasterSheetParts.CheckInOnePiece(Kind.Key) ? Math.Max(rows.Count, 1) : 2000;
        var parts = MasterSheetParts.Split(rows.Count, size);
        if (parts.Count == 1)
        {
            return await ErpApi.PostAsync<MasterValidationResultDto>(
                _client.HttpClient, Base + "/validate-new",
                new { Rows = rows.Select(ToDict).ToList(), UpdateExisting });
        }
        var all = new List<MasterRowCheckDto>();
        var groups = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var cats = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var units = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var restores = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var master = Kind.Key;
        foreach (var (start, count) in parts)
        {
            StatusMessage = $"Checking rows {start + 1}-{start + count} of {rows.Count}...";
            var result = await ErpApi.PostAsync<MasterValidationResultDto>(
                _client.HttpClient, Base + "/validate-new",
                new { Rows = rows.GetRange(start, count).Select(ToDict).ToList(), UpdateExisting });
            // The master type is taken from the last part's answer.
            master = result.MasterType;
            all.AddRange(result.Rows.Select(x => x with { Row = x.Row + start }));
            groups.UnionWith(result.NewGroups);
            cats.UnionWith(result.NewCategories);
            units.UnionWith(result.NewUnits);
            restores.UnionWith(result.RestoresFromRecycleBin ?? new List<string>());
        }
        all = all.OrderBy(x => x.Row).ToList();
        // A name repeated in a later part is only skipped when saved, so the
        // report says so.
        foreach (var later in MasterSheetParts.RepeatedAcrossParts(all.Select(x => (x.Name, x.Status)).ToList()))
        {
            all[later] = all[later] with { Status = "Exists", Messages = new List<string> { "The same name appears earlier in this list - skipped." } };
        }
        // Clears the progress text set during the loop.
        StatusMessage = null;
        return new MasterValidationResultDto(
            master, rows.Count,
            all.Count(x => x.Status == "Create"),
            all.Count(x => x.Status == "Exists"),
            all.Count(x => x.Status == "Error"),
            all,
            groups.ToList(), cats.ToList(), units.ToList(),
            all.Count(x => x.Status == "Update"),
            restores.ToList());
    }

    // Same as the check: one request per 2000 changed rows, merged so the
    // review reads as though one request had classified the whole list.
    private async Task<MasterCorrectionAnalysisResultDto> AnalyzeChangedRowsAsync(List<MasterSheetRow> rows)
    {
        var total = new MasterCorrectionAnalysisResultDto { MasterType = Kind.Key };
        var size = MasterSheetParts.SaveInOnePiece(Kind.Key) ? Math.Max(rows.Count, 1) : 2000;
        foreach (var (start, count) in MasterSheetParts.Split(rows.Count, size))
        {
            // Progress is shown only when there is more than one part.
            if (rows.Count > size)
            {
                StatusMessage = $"Checking changed rows {start + 1}-{start + count} of {rows.Count}...";
            }
            var result = await ErpApi.PostAsync<MasterCorrectionAnalysisResultDto>(
                _client.HttpClient, Base + "/analyze-corrections",
                new { Rows = rows.GetRange(start, count).Select(ToDict).ToList() });
            total.MasterType = result.MasterType;
            total.TotalRows += result.TotalRows;
            total.RecordsToUpdate += result.RecordsToUpdate;
            total.RecordsUnchanged += result.RecordsUnchanged;
            total.SkippedNoMatch += result.SkippedNoMatch;
            total.SkippedNoId += result.SkippedNoId;
            total.DuplicateConflicts += result.DuplicateConflicts;
            foreach (var e in result.MasterEntriesToCreate)
            {
                if (!total.MasterEntriesToCreate.Contains(e))
                {
                    total.MasterEntriesToCreate.Add(e);
                }
            }
            foreach (var kv in result.FieldChangeCounts)
            {
                total.FieldChangeCounts[kv.Key] = total.FieldChangeCounts.GetValueOrDefault(kv.Key) + kv.Value;
            }
            total.Warnings.AddRange(result.Warnings);
            if (total.SampleChanges.Count < 50)
            {
                total.SampleChanges.AddRange(result.SampleChanges.Take(50 - total.SampleChanges.Count));
            }
        }
        if (rows.Count > size)
        {
            StatusMessage = null;
        }
        return total;
    }

    [RelayCommand]
    public void CancelReview() => IsReviewOpen = false;

    [RelayCommand]
    public async Task ExportAsync()
    {
        if (Fields.Count == 0)
        {
            return;
        }
        var path = await FileDialogs.SaveAsync("Export " + Kind.Title, $"{Kind.Title} {DateTime.Now:yyyy-MM-dd}.xlsx", "xlsx", "Excel workbook");
        if (path is null)
        {
            return;
        }
        try
        {
            SheetIo.Write(
                path,
                Kind.Title,
                new[] { IdLabel }.Concat(Fields.Select(f => f.Label)).ToList(),
                _all.Where(r => !r.IsNew).Select(r => new object?[] { r.RecordId }.Concat(r.Cells.Select(c => NumberOrText(c.Value))).ToArray()));
            StatusMessage = $"Exported {_all.Count(r => !r.IsNew)} rows to {path}. Keep the Record ID column to update them when you import the file back.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Export failed: " + ex.Message;
        }
    }

    // Plain amounts and rates go out as numbers; anything with a leading zero
    // or a long digit run (codes, barcodes, phone numbers) stays text so it
    // comes back unchanged.
    private static object NumberOrText(string? v) =>
        decimal.TryParse(v, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n)
            && v!.Length < 15 && !v.StartsWith('0') ? n : v!;

    [RelayCommand]
    public async Task TemplateAsync()
    {
        if (Fields.Count == 0)
        {
            return;
        }
        var path = await FileDialogs.SaveAsync("Blank " + Kind.Title + " template", Kind.Title + " Template.xlsx", "xlsx", "Excel workbook");
        if (path is null)
        {
            return;
        }
        try
        {
            SheetIo.Write(path, Kind.Title, Fields.Select(f => f.IsRequired ? f.Label + " *" : f.Label).ToList(), Array.Empty<IReadOnlyList<object>>());
            StatusMessage = $"Template saved to {path}. Columns marked * are required; fill one row per new {Kind.Title.TrimEnd('s').ToLowerInvariant()} and Import it.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not save: " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task ImportAsync()
    {
        if (BranchMasters.FromHq)
        {
            ErrorMessage = BranchMasters.Message;
            return;
        }
        if (Fields.Count == 0)
        {
            ErrorMessage = "Load the list first.";
            return;
        }
        var path = await FileDialogs.OpenAsync("Import " + Kind.Title + " from Excel / CSV", "Excel or CSV", "xlsx", "csv");
        if (path is null)
        {
            return;
        }
        ErrorMessage = null;
        try
        {
            var grid = SheetIo.Read(path);
            if (grid.Count < 2)
            {
                ErrorMessage = "The sheet has no data rows.";
                return;
            }
            var header = grid[0];
            // The id column may also be headed RecordId or Id.
            int idCol = SheetIo.Column(header, IdLabel, "RecordId", "Id");
            var map = Fields.Select(f => SheetIo.Column(header, f.Label, f.Label + " *", f.Key)).ToList();
            if (map.All(i => i < 0))
            {
                ErrorMessage = $"None of the columns match {Kind.Title} (expected e.g. \"{Fields[0].Label}\"). Download the template to see the layout.";
                return;
            }
            // Record IDs are looked up ignoring case.
            var byId = _all.Where(r => r.RecordId is not null).ToDictionary(r => r.RecordId!, r => r, StringComparer.OrdinalIgnoreCase);
            // A row without a Record ID is matched by its name when exactly one
            // saved master has that name; otherwise it is taken as a new row.
            var byName = UniqueByName(_all.Where(r => !r.IsNew));
            int updated = 0, added = 0, skippedOtherCompany = 0, matchedByName = 0;
            foreach (var line in grid.Skip(1))
            {
                var recordId = SheetIo.Cell(line, idCol);
                // The name is tried only when the id cell is empty and the sheet has a name
                // column; the name is trimmed before lookup.
                if (recordId.Length == 0 && map[0] >= 0 && byName.TryGetValue(SheetIo.Cell(line, map[0]).Trim(), out var named))
                {
                    recordId = named.RecordId!;
                    matchedByName++;
                }
                if (recordId.Length > 0)
                {
                    // An id that isn't in this company's rows is counted and skipped, and never
                    // added as a new row.
                    if (!byId.TryGetValue(recordId, out var existing))
                    {
                        skippedOtherCompany++;
                        continue;
                    }
                    bool changed = false;
                    for (int f = 0; f < Fields.Count; f++)
                    {
                        if (map[f] < 0)
                        {
                            continue;
                        }
                        var sheet = SheetIo.Cell(line, map[f]);
                        // A blank cell keeps the value rather than clearing it
                        // (MASTER_IMPORT_V1): clearing needs the field erased
                        // deliberately, not left over as an empty column.
                        if (sheet.Length == 0)
                        {
                            continue;
                        }
                        // Only a real difference marks the row changed, so re-importing an
                        // unedited export changes nothing.
                        if (!Same(sheet, existing.Cells[f].Value))
                        {
                            existing.Cells[f].Value = sheet;
                            changed = true;
                        }
                    }
                    if (changed)
                    {
                        updated++;
                    }
                }
                else
                {
                    // Fields with no matching column start blank. A line that is blank in every
                    // mapped column is skipped rather than added as an empty row.
                    var cells = Fields.Select((_, f) => map[f] < 0 ? string.Empty : SheetIo.Cell(line, map[f])).ToList();
                    if (cells.All(string.IsNullOrWhiteSpace))
                    {
                        continue;
                    }
                    _all.Add(new MasterSheetRow(null, cells));
                    added++;
                }
            }
            // Shows the imported rows. Filter is also called directly because setting a value it
            // already has raises no change.
            ChangedOnly = updated + added > 0;
            Filter();
            StatusMessage = $"Read {Path.GetFileName(path)}: {updated} existing row(s) changed"
                + (matchedByName > 0 ? $" ({matchedByName} matched by name)" : "")
                + $", {added} new row(s)"
                + (skippedOtherCompany > 0 ? $", {skippedOtherCompany} with a Record ID from another company (skipped)" : "")
                + ". Check them in the table, then Save (Ctrl+S).";
            // Over the limit, the rows stay in the sheet, but the error tells the user they can't
            // be saved as they are.
            if (SizeCheck() is ({ Over: true } over))
            {
                ErrorMessage = over.Message;
            }
            else if (SizeCheck() is { } size)
            {
                StatusMessage += " ⚠ " + size.Message;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not read the sheet: " + ex.Message;
        }
    }

    // Saved rows by their name, keeping only names that fit exactly one row:
    // a repeated name could match the wrong record, so it's left out.
    internal static Dictionary<string, MasterSheetRow> UniqueByName(IEnumerable<MasterSheetRow> rows) =>
        rows.Where(r => r.RecordId is not null && r.Cells.Count > 0 && !string.IsNullOrWhiteSpace(r.Cells[0].Value))
            .GroupBy(r => r.Cells[0].Value!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    // Amounts and rates re-exported by a spreadsheet arrive without their
    // trailing zeros; comparing the text directly kept marking them changed
    // and re-saving the same value.
    private static bool Same(string a, string? b)
    {
        if (string.Equals(a.Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return SheetIo.Number(a) is { } x && SheetIo.Number(b ?? string.Empty) is { } y && x == y;
    }

    [RelayCommand]
    public void Back() => _main.NavigateBack();
}
