/*
 * Holds the working copy of one printable document layout or barcode label, along with its
 * selection, undo history and what the server last stored for it. InitializeAsync loads the field
 * catalogue, the templates and the stored layouts for the chosen kind. LoadIntoEditor then puts
 * one design into the editor, either a new one from NewFromTemplate or one fetched by OpenAsync,
 * and resets history and selection. Every edit goes through Change, which snapshots the design as
 * JSON, applies the mutation in place, drops the snapshot if nothing changed and raises the events
 * the host redraws from. The save, switch, delete and default calls send to the server, then
 * reload the list and reset the dirty baseline.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Designer.Layouts;

namespace ElraTro.Desktop.App.ViewModels;

// The "Draw your own layout" designer for one printable document, or a
// barcode label.  Layouts are kept on the server, can be seeded from a
// template, switched on or off, made the default for chosen prints, and
// exchanged through the company's print profiles folder.
public partial class PrintLayoutDesignerViewModel : ViewModelBase
{
    /// <summary>
    /// Cap on undo snapshots. Checkpoint drops the oldest one when the 101st is added, so at most
    /// 100 steps can be undone.
    /// </summary>
    private const int HistoryLimit = 100;

    private readonly IElraTroClient _client;
    private readonly ElraTro.Desktop.Core.Settings.ISettingsStore _settings;

    /// <summary>
    /// The client supplies the HttpClient for every DesignerApis call and the voucher lookup. The
    /// settings store is read again each time CompanyId is needed.
    /// </summary>
    public PrintLayoutDesignerViewModel(IElraTroClient client, ElraTro.Desktop.Core.Settings.ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    // ---- the host subscribes to these ----
    public event System.Action? RequestClose;

    // Anything that changes what the preview page looks like.
    public event System.Action? LayoutChanged;

    // The selection or the active band changed.
    public event System.Action? SelectionChanged;

    /// <summary>
    /// Only two values ever occur, because InitializeAsync maps anything other than "BarcodeLabel"
    /// to "Document". Title and IsLabel derive from it and are raised by hand after it changes.
    /// </summary>
    public string Kind { get; private set; } = "Document";
    public bool IsLabel => Kind == "BarcodeLabel";
    public string Title => IsLabel ? "Draw your own label" : "Draw your own layout";

    // The working copy.
    public PrintLayoutDefinition Layout { get; private set; } = PrintLayoutEditing.Empty("Document");

    // ---- selection (ordered) ----
    public List<LayoutElementRef> Selection { get; } = new();

    // the band whose ribbon the properties panel acts on: may be a band with
    // nothing selected (Add field drops into it)
    public (int Band, LayoutBandPart Part) ActivePart { get; set; } = (0, LayoutBandPart.Body);

    // ---- catalogue & layouts on the server ----
    public List<DesignerFieldDto> Fields { get; private set; } = new();
    /// <summary>
    /// Sorted with ordinal comparison in InitializeAsync, so the order is by character code and
    /// uppercase names come before lowercase ones.
    /// </summary>
    public List<string> Functions { get; private set; } = new();
    public List<string> DefaultForChoices { get; private set; } = new();
    /// <summary>
    /// One fixed list instance, cleared and refilled rather than replaced. It holds only the
    /// templates whose Kind matches this designer's kind.
    /// </summary>
    public List<PrintLayoutTemplateDto> Templates { get; } = new();
    /// <summary>
    /// Observable, so a bound list follows RefreshListAsync as it clears and re-adds the server's
    /// summaries. Name checks and Summary read it, so they reflect the last refresh.
    /// </summary>
    public ObservableCollection<PrintLayoutSummaryDto> Layouts { get; } = new();

    // ---- editor state ----
    [ObservableProperty] private Guid? _layoutId;                 // null = not yet saved
    /// <summary>
    /// The generated LayoutName property is the name being edited. IsDirty compares its trimmed
    /// text with _savedName.
    /// </summary>
    [ObservableProperty] private string _layoutName = string.Empty;
    [ObservableProperty] private bool _isActive = true;
    /// <summary>
    /// While this is false, IsDirty is false whatever the layout holds. DeleteAsync clears it.
    /// </summary>
    [ObservableProperty] private bool _isOpen;
    /// <summary>
    /// Set around InitializeAsync and the save and switch calls, and cleared in their finally
    /// blocks.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// InitializeAsync starts at 2 for labels and 1 for documents. NewFromTemplate picks 1.5 for
    /// pages at most 100 mm wide.
    /// </summary>
    [ObservableProperty] private double _zoom = 1;                // preview zoom
    /// <summary>
    /// Snap step in millimetres, passed to field placement, NextSpot and Snap.
    /// </summary>
    [ObservableProperty] private decimal _gridMm = 1;             // snap grid
    [ObservableProperty] private bool _showGrid = true;

    /// <summary>
    /// Compares serialized JSON text, so any difference in ToJson output counts as a change. For an
    /// unsaved layout both baselines are empty, so it is dirty as soon as its JSON or trimmed name
    /// is non-empty.
    /// </summary>
    public bool IsDirty => IsOpen && (Layout.ToJson() != _savedJson || LayoutName.Trim() != _savedName);
    /// <summary>
    /// Depends only on LayoutId, which is set by LoadIntoEditor or a successful SaveAsNewAsync and
    /// cleared by DeleteAsync.
    /// </summary>
    public bool IsSaved => LayoutId != null;
    public string SavedName => _savedName;
    /// <summary>
    /// Names of all listed layouts plus, for a saved layout, its saved name. That name still counts
    /// as taken even after a refresh that no longer lists it. Duplicates in the result do no harm
    /// to the Any checks that read it.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> UsedNames => Layouts.Select(l => l.Name).Concat(IsSaved && _savedName.Length > 0 ? new[] { _savedName } : System.Array.Empty<string>()).ToList();
    /// <summary>
    /// Trimmed and case-insensitive, so "Invoice " and "invoice" count as the same name.
    /// </summary>
    public bool IsNameFree(string name) => !UsedNames.Any(n => string.Equals(n.Trim(), name.Trim(), System.StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The base name is the typed name if it is not blank, else the saved name, else "My label" or
    /// "My layout". NextFreeName then checks that base against UsedNames.
    /// </summary>
    public string SuggestedName() => DesignerSaveRules.NextFreeName(string.IsNullOrWhiteSpace(LayoutName) ? (_savedName.Length > 0 ? _savedName : IsLabel ? "My label" : "My layout") : LayoutName, UsedNames);
    /// <summary>
    /// Null when the layout is unsaved or its id is not in the last fetched list. Callers raise it
    /// by hand after refreshing.
    /// </summary>
    public PrintLayoutSummaryDto? Summary => Layouts.FirstOrDefault(l => l.Id == LayoutId);

    // undo/redo - whole-design snapshots
    private readonly List<string> _past = new();
    /// <summary>
    /// Redo stack with the most recent entry at index 0. Undo inserts there and Redo takes from
    /// there, while _past keeps its newest entry at the end.
    /// </summary>
    private readonly List<string> _future = new();
    /// <summary>
    /// These are computed, so RaiseAll raises them after every change, undo and redo.
    /// </summary>
    public bool CanUndo => _past.Count > 0;
    public bool CanRedo => _future.Count > 0;

    /// <summary>
    /// Held only inside this view model. It stores copied elements with the band and part of the
    /// first selected reference. Paste uses that band and part only when ActivePart is out of
    /// range.
    /// </summary>
    private (int Band, LayoutBandPart Part, List<LayoutElement> Elements)? _clipboard;   // copy/paste

    /// <summary>
    /// The layout re-serialized with ToJson when it was last loaded or saved. It is empty for an
    /// unsaved layout and is the baseline for IsDirty.
    /// </summary>
    private string _savedJson = string.Empty;
    /// <summary>
    /// Kept trimmed. It is the name SetActiveAsync re-sends and the name under which
    /// SaveReplaceAsync keeps the previous version.
    /// </summary>
    private string _savedName = string.Empty;
    /// <summary>
    /// The raw JSON as the server returned or supplied it, not re-serialized. SetActiveAsync
    /// re-sends it so working edits never reach the server through a switch, and SaveReplaceAsync
    /// keeps it as the previous version.
    /// </summary>
    private string _serverJson = string.Empty;   // last save: a switch patch keeps it and rewrites its own flag

    /// <summary>
    /// Read fresh on every access, so a company switch in settings takes effect on the next call.
    /// </summary>
    private Guid CompanyId
    {
        get
        {
            var id = _settings.Get<Guid?>("ActiveCompanyId");
            // The setting may be stored as a Guid or as text. When no Guid can be read, the string
            // form is tried, and Guid.Empty is used if that fails too.
            if (id == null && Guid.TryParse(_settings.Get<string>("ActiveCompanyId", null), out var g))
                return g;
            return id ?? Guid.Empty;
        }
    }

    /// <summary>
    /// Only raises the event. No dirty check is made here, so the host decides what to do with
    /// unsaved changes.
    /// </summary>
    public void Close() => RequestClose?.Invoke();

    // ------------------------------------------------------------ load

    public async System.Threading.Tasks.Task InitializeAsync(string kind)
    {
        // Normalizes the kind, e.g. "Label" becomes "Document". Title, IsLabel and the folder
        // scope follow from it.
        Kind = kind == "BarcodeLabel" ? "BarcodeLabel" : "Document";
        Zoom = IsLabel ? 2 : 1;
        // Title and IsLabel are computed properties that the generator does not raise, so the
        // bound view is told here.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsLabel));

        IsBusy = true; ErrorMessage = null;
        try
        {
            // The calls run in order: catalogue, templates, then the layout list. If one throws,
            // the later ones are skipped and their lists keep their previous contents.
            var catalog = await DesignerApis.LayoutCatalogAsync(_client.HttpClient, CompanyId, Kind);
            Fields = catalog.Fields.ToList();
            Functions = catalog.Functions.OrderBy(f => f, System.StringComparer.Ordinal).ToList();
            DefaultForChoices = catalog.DefaultForChoices.ToList();
            Templates.Clear();
            // The template endpoint is not asked for a kind, so templates are filtered here.
            Templates.AddRange((await DesignerApis.LayoutTemplatesAsync(_client.HttpClient, CompanyId))
                .Where(t => t.Kind == Kind));
            await RefreshListAsync();
        }
        catch (System.Exception ex)
        {
            // Init failures are shown as a message rather than thrown, so the host still gets the
            // LayoutChanged below.
            ErrorMessage = "Could not open the designer: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally { IsBusy = false; }
        // Raised after the finally block, on success or failure, so the host redraws once loading
        // ends.
        LayoutChanged?.Invoke();
    }

    // ---- the print profiles folder: documents use the "documents" scope,
    // labels the "barcodes" scope ---
    private string FolderScope => IsLabel ? "barcodes" : "documents";
    /// <summary>
    /// The subfolder names match those passed to OpenFolderAsync, so the path shown and the folder
    /// opened agree.
    /// </summary>
    public string ProfilesFolder => System.IO.Path.Combine(ElraTro.Desktop.App.Infrastructure.PrintProfileLibrary.Root, IsLabel ? "Barcode label designs" : "Designed layouts");
    /// <summary>
    /// The library's returned text becomes the status message.
    /// </summary>
    public async System.Threading.Tasks.Task OpenProfilesFolderAsync() => StatusMessage = await ElraTro.Desktop.App.Infrastructure.PrintProfileLibrary.OpenFolderAsync(_client, CompanyId, FolderScope, IsLabel ? "Barcode label designs" : "Designed layouts");
    public async System.Threading.Tasks.Task SaveAllToFolderAsync()
    {
        // Failures are reported through StatusMessage rather than ErrorMessage, like the other
        // folder operations here.
        try { StatusMessage = await ElraTro.Desktop.App.Infrastructure.PrintProfileLibrary.SaveAllAsync(_client, CompanyId, FolderScope); }
        catch (System.Exception ex) { StatusMessage = "The layouts could not be saved in the folder: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex); }
    }
    public async System.Threading.Tasks.Task ImportProfileFileAsync(string path)
    {
        // A null result from ImportAsync means the user cancelled. The list is reloaded only when
        // the import call returns without throwing.
        try { StatusMessage = await ElraTro.Desktop.App.Infrastructure.PrintProfileLibrary.ImportAsync(_client, CompanyId, FolderScope, path) ?? "Import cancelled - nothing changed."; await RefreshListAsync(); }
        catch (System.Exception ex) { StatusMessage = "The file could not be imported: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex); }
    }

    // The folder's designs for this kind, given the names of the layouts
    // already in this database.
    public System.Collections.Generic.IReadOnlyList<ElraTro.Desktop.Core.Printing.PrintProfileFolder.FolderEntry> FolderDesigns()
        => ElraTro.Desktop.App.Infrastructure.PrintProfileLibrary.FolderDesigns("layout", Kind, Layouts.Select(l => l.Name).ToList());

    // Add a folder design to this company and open the result in the designer.
    public async System.Threading.Tasks.Task OpenFromFolderAsync(ElraTro.Desktop.Core.Printing.PrintProfileFolder.FolderEntry entry)
    {
        try
        {
            // name is null when nothing was added. message is shown either way.
            var (name, message) = await ElraTro.Desktop.App.Infrastructure.PrintProfileLibrary.AddFromFolderAsync(_client, CompanyId, FolderScope, entry);
            await RefreshListAsync();
            // Finds the added layout by name, case-insensitively, in the freshly reloaded list and
            // opens it. If it is not found, the editor keeps its current design.
            if (name != null) { var saved = Layouts.FirstOrDefault(l => string.Equals(l.Name, name, System.StringComparison.OrdinalIgnoreCase)); if (saved != null) await OpenAsync(saved); }
            // Set after OpenAsync, which reports its own failures through ErrorMessage, so this
            // status is not overwritten.
            StatusMessage = message;
        }
        catch (System.Exception ex) { StatusMessage = "The layout could not be added from the folder: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex); }
    }

    // Reload the layouts that exist for this kind from the server.
    public async System.Threading.Tasks.Task RefreshListAsync()
    {
        // The list is cleared before the request, so if ListLayoutsAsync throws, Layouts stays
        // empty until the next refresh.
        Layouts.Clear();
        foreach (var l in await DesignerApis.ListLayoutsAsync(_client.HttpClient, CompanyId, Kind))
            Layouts.Add(l);
    }

    // Put a layout into the editor and, when it is a stored one, remember it
    // as the saved design so Save/Save-as say what is in this layout.
    public void LoadIntoEditor(string? json, string? name, Guid? id, bool active = true)
    {
        PrintLayoutDefinition layout;
        // Only PrintLayoutException falls back to a blank design. Any other exception from Parse
        // reaches the caller with the editor unchanged.
        try { layout = PrintLayoutDefinition.Parse(json); }
        catch (PrintLayoutException) { layout = PrintLayoutEditing.Empty(Kind); }
        // A parsed design with no bands is replaced by the blank design, so ActivePart and
        // TargetPart always have a band 0.
        if (layout.Bands.Count == 0) layout = PrintLayoutEditing.Empty(Kind);   // a design without bands
        Layout = layout;
        // History and selection belong to the previous design, so undo can never step back into
        // it.
        _past.Clear(); _future.Clear(); Selection.Clear();
        // start on the detail (or label) band
        var d = layout.Bands.FindIndex(b => b.Kind is "detail" or "label");
        // FindIndex returns -1 when there is no detail or label band, and Max turns that into band
        // 0.
        ActivePart = (System.Math.Max(0, d), LayoutBandPart.Body);
        LayoutId = id;
        LayoutName = name!;
        IsActive = active;
        // For a new design (id null) all three baselines are empty, so IsDirty is true and Save
        // must go through SaveAsNewAsync.
        _savedName = id is null ? string.Empty : name!.Trim();
        _savedJson = id is null ? string.Empty : layout.ToJson();
        // Keeps the server's original text, not ToJson, for later switch patches and
        // previous-version copies.
        _serverJson = id is null ? string.Empty : json!;
        IsOpen = true; ErrorMessage = null;
        RaiseAll();
    }

    // Start a brand-new layout from a template: draw from these boxes instead
    // of a blank page.
    public void NewFromTemplate(PrintLayoutTemplateDto? template)
    {
        // Only the listed names are checked here, not UsedNames, because a new design has no saved
        // name of its own.
        var used = Layouts.Select(l => l.Name).ToList();
        // Without a template, a blank design is serialized and loaded like any other. It returns
        // before the zoom step, so the current zoom is kept.
        if (template == null) { LoadIntoEditor(PrintLayoutEditing.Empty(Kind).ToJson(), DesignerSaveRules.NextFreeName(IsLabel ? "My label" : "My layout", used), null); return; }
        LoadIntoEditor(template.LayoutJson, DesignerSaveRules.NextFreeName(template.Name, used), null);
        // The zoom is set from the loaded page. A label gets 2, a document page 80 mm wide gets
        // 1.5 (80 ≤ 100) and a 210 mm page gets 1.
        Zoom = IsLabel ? 2 : (Layout.Page.WidthMm <= 100 ? 1.5 : 1);
    }

    // Open one stored layout for editing (fetches the definition).
    public async System.Threading.Tasks.Task OpenAsync(PrintLayoutSummaryDto summary)
    {
        try
        {
            // Only summary.Id is used. The name, flag and JSON come from the full fetch. On
            // failure the editor keeps what it had.
            var full = await DesignerApis.GetLayoutAsync(_client.HttpClient, CompanyId, summary.Id);
            LoadIntoEditor(full.LayoutJson, full.Name, full.Id, full.IsActive);
        }
        catch (System.Exception ex) { ErrorMessage = ElraTro.Desktop.Client.ErpApi.Friendly(ex); }
    }

    // ------------------------------------------------------------ editing

    // Snapshot before a change so Undo/Redo come for free.
    public void Checkpoint()
    {
        // The snapshot is the whole design as JSON, taken before the mutation.
        _past.Add(Layout.ToJson());
        if (_past.Count > HistoryLimit) _past.RemoveAt(0);
        // A new edit invalidates everything that could be redone.
        _future.Clear();
    }

    // A mutation that turned out to be a no-op must not leave a snapshot on
    // the undo stack - otherwise the next real Undo undoes nothing visible.
    public void CancelCheckpointIfUnchanged()
    {
        // Only the newest snapshot is compared with the current JSON, so this must follow its own
        // Checkpoint directly.
        if (_past.Count > 0 && _past[^1] == Layout.ToJson()) _past.RemoveAt(_past.Count - 1);
    }

    // Mutate the working definition with a snapshot taken first, then refresh
    // every dependent view.
    public void Change(System.Action<PrintLayoutDefinition> change)
    {
        // The order is required: snapshot, mutate Layout in place, drop the snapshot if nothing
        // changed, then notify. If the mutation throws, its snapshot stays on the stack and no
        // events are raised.
        Checkpoint();
        change(Layout);
        CancelCheckpointIfUnchanged();
        RaiseAll();
    }

    public void Undo()
    {
        if (_past.Count == 0) return;
        // The current design goes to the front of the redo stack before the last snapshot replaces
        // it.
        _future.Insert(0, Layout.ToJson());
        Layout = PrintLayoutDefinition.Parse(_past[^1]);
        _past.RemoveAt(_past.Count - 1);
        // Selection refs may name elements the restored design lacks, so the selection is cleared
        // after every undo and redo.
        Selection.Clear();
        RaiseAll();
    }

    public void Redo()
    {
        if (_future.Count == 0) return;
        // The mirror of Undo: the current design returns to the end of the undo stack and the
        // front redo snapshot is restored.
        _past.Add(Layout.ToJson());
        Layout = PrintLayoutDefinition.Parse(_future[0]);
        _future.RemoveAt(0);
        Selection.Clear();
        RaiseAll();
    }

    /// <summary>
    /// Raises the computed undo, redo and dirty states and both host events. Callers that change
    /// ActivePart or Selection after it raise the events again.
    /// </summary>
    public void RaiseAll()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(IsDirty));
        LayoutChanged?.Invoke();
        SelectionChanged?.Invoke();
    }

    // ---- selection editing ----

    public void Select(LayoutElementRef r, bool additive)
    {
        // The active band and part always follow the clicked element, even when it is toggled off.
        ActivePart = (r.Band, r.Part);
        // Additive clicks toggle the element in or out. A plain click on an element that is
        // already selected keeps the whole multi-selection intact, and a plain click on any other
        // element replaces the selection with it.
        if (additive)
        {
            if (Selection.Any(s => s.Id == r.Id)) Selection.RemoveAll(s => s.Id == r.Id);
            else Selection.Add(r);
        }
        else if (!Selection.Any(s => s.Id == r.Id)) { Selection.Clear(); Selection.Add(r); }
        // Both events are raised even when the selection did not change.
        SelectionChanged?.Invoke();
        LayoutChanged?.Invoke();
    }

    // Make the pressed part the active one: its properties ribbon opens, no
    // selection.
    public void SelectPart(int band, LayoutBandPart part)
    {
        // The selection is cleared, so the properties panel shows the part rather than an element.
        ActivePart = (band, part);
        Selection.Clear();
        SelectionChanged?.Invoke();
        LayoutChanged?.Invoke();
    }

    public void ClearSelection()
    {
        // Nothing is raised when the selection is already empty.
        if (Selection.Count == 0) return;
        Selection.Clear();
        SelectionChanged?.Invoke();
        LayoutChanged?.Invoke();
    }

    /// <summary>
    /// Null unless exactly one element is selected, so multi-selection edits go through Patch.
    /// </summary>
    public LayoutElement? Selected => Selection.Count == 1 ? PrintLayoutEditing.Find(Layout, Selection[0]) : null;

    // Apply a property edit to every selected element.
    public void Patch(System.Action<LayoutElement> patch)
    {
        // All selected elements change within one Change call, so the whole multi-edit is one undo
        // step.
        Change(l =>
        {
            foreach (var r in Selection)
            {
                var e = PrintLayoutEditing.Find(l, r);
                if (e != null) patch(e);
                // ClampIn runs for every reference, including one whose element was not found.
                PrintLayoutEditing.ClampIn(l, Kind, r);
            }
        });
    }

    // Where a new field should land: the active band when there is one, else
    // the detail band for the field's scope, else band 0.
    public (int Band, LayoutBandPart Part) TargetPart(string? scope = null)
    {
        // A valid ActivePart always wins. The scope search only runs when the active band index is
        // out of range.
        if (ActivePart.Band >= 0 && ActivePart.Band < Layout.Bands.Count) return ActivePart;
        if (scope is "items" or "ledgers" or "hsn" or "taxrates" or "tenders")
        {
            // A detail band without a Source counts as "items". For scope "hsn" this finds the
            // first detail band whose Source is "hsn", and band 0 is used if there is none.
            var d = Layout.Bands.FindIndex(b => b.Kind == "detail" && (b.Source ?? "items") == scope);
            if (d >= 0) return (d, LayoutBandPart.Body);
        }
        return (0, LayoutBandPart.Body);
    }

    public void AddField(DesignerFieldDto f, (int Band, LayoutBandPart Part)? at = null, decimal? x = null, decimal? y = null)
    {
        var part = at ?? TargetPart(f.Scope);
        var allowed = PrintLayoutEditing.ScopesFor(Layout, Kind, part.Band, part.Part);
        // The allowed scopes depend on the target band and part, and a field of another scope is
        // refused with a status message instead.
        if (!allowed.Contains(f.Scope))
        {
            StatusMessage = $"\"{f.Label}\" can only be placed in a {(f.Scope == "document" ? "band" : "Detail band of " + f.Scope)}.";
            return;
        }
        var band = part.Band;
        LayoutElementRef? added = null;
        // AddField returns null when nothing was added, which is reported as a full layout.
        // Otherwise the new element alone becomes the selection.
        Change(l => { added = PrintLayoutEditing.AddField(l, Kind, band, part.Part, f, x, y, GridMm); });
        if (added is { } r) SelectOnly(r);
        else StatusMessage = "The layout is full (600 elements at most).";
    }

    public void AddTool(string tool, (int Band, LayoutBandPart Part)? at = null, decimal? x = null, decimal? y = null)
    {
        var part = at ?? TargetPart(null);
        // An explicit target band out of range silently does nothing.
        if (part.Band < 0 || part.Band >= Layout.Bands.Count) return;
        // "logo" becomes an image element whose ImageData is "company-logo". Every other tool name
        // is used as the element kind.
        var kind = tool == "logo" ? "image" : tool;
        decimal px, py;
        // Without a drop point, NextSpot chooses the position and is passed 0 for lines and 5 for
        // other kinds. A drop point is snapped to the grid, with a missing y taken as 0.
        if (x == null) (px, py) = PrintLayoutEditing.NextSpot(Layout, part.Band, part.Part, kind == "line" ? 0 : 5, GridMm);
        else { px = PrintLayoutEditing.Snap(x.Value, GridMm); py = PrintLayoutEditing.Snap(y ?? 0, GridMm); }
        // Lines stretch from x to the content width, e.g. 190 mm content at x 20 gives W 170. On
        // labels a barcode is min(40, label width − 2) wide, e.g. 28 mm on a 30 mm label.
        var e = PrintLayoutEditing.NewElement(kind, px, py);
        if (tool == "logo") e.ImageData = "company-logo";
        else if (kind == "line") e.W = PrintLayoutEditing.ContentWidth(Layout, Kind) - px;
        else if (kind == "barcode" && IsLabel) { e.Field = "Item.Barcode"; e.W = System.Math.Min(40, Layout.Page.LabelWidthMm - 2); e.H = 10; }
        else if (kind == "qrcode" && IsLabel) { e.Field = "Item.Barcode"; e.W = 12; e.H = 12; }
        // ok stays false when Add refuses the element, which is reported as a full layout.
        var ok = false;
        Change(l => { ok = PrintLayoutEditing.Add(l, Kind, part.Band, part.Part, e); });
        if (ok) SelectOnly(new LayoutElementRef(part.Band, part.Part, e.Id));
        else StatusMessage = "The layout is full (600 elements at most).";
    }

    /// <summary>
    /// Replaces the selection with one element and makes that element's band and part active.
    /// </summary>
    private void SelectOnly(LayoutElementRef r)
    {
        Selection.Clear(); Selection.Add(r);
        ActivePart = (r.Band, r.Part);
        SelectionChanged?.Invoke();
        LayoutChanged?.Invoke();
    }

    public void DeleteSelection()
    {
        if (Selection.Count == 0) return;
        // The refs are copied before the selection is cleared, and the clear comes before Change,
        // so RaiseAll already reports an empty selection.
        var refs = Selection.ToList();
        Selection.Clear();
        Change(l => PrintLayoutEditing.Remove(l, refs));
    }

    public void DuplicateSelection()
    {
        if (Selection.Count == 0) return;
        var copies = new List<LayoutElementRef>();
        var refs = Selection.ToList();
        // Duplicate returns references to the copies, and they then become the selection, so both
        // events are raised again after Change.
        Change(l => copies = PrintLayoutEditing.Duplicate(l, Kind, refs));
        Selection.Clear();
        Selection.AddRange(copies);
        SelectionChanged?.Invoke();
        LayoutChanged?.Invoke();
    }

    public void CopySelection()
    {
        if (Selection.Count == 0) return;
        // Copies are taken at copy time through PrintLayoutEditing.Copy. References with no
        // element are skipped, so the reported count can be lower than the selection.
        var copies = Selection.Select(r => PrintLayoutEditing.Find(Layout, r)).Where(e => e != null).Select(e => PrintLayoutEditing.Copy(e!)).ToList();
        _clipboard = (Selection[0].Band, Selection[0].Part, copies);
        StatusMessage = $"{copies.Count} element(s) copied.";
    }

    public void Paste()
    {
        if (_clipboard is not { } clip) return;
        // Pasting goes into the active band when it is valid, otherwise back into the band and
        // part the copy came from.
        var part = (ActivePart.Band >= 0 && ActivePart.Band < Layout.Bands.Count) ? ActivePart : (clip.Band, clip.Part);
        var added = new List<LayoutElementRef>();
        Change(l =>
        {
            foreach (var src in clip.Elements)
            {
                var e = PrintLayoutEditing.Copy(src);
                e.X += 2; e.Y += 2;   // a little offset so it is visible
                // Elements that Add refuses are skipped silently, and only the added ones are
                // selected.
                if (PrintLayoutEditing.Add(l, Kind, part.Band, part.Part, e)) added.Add(new LayoutElementRef(part.Band, part.Part, e.Id));
            }
        });
        Selection.Clear();
        Selection.AddRange(added);
        SelectionChanged?.Invoke();
        LayoutChanged?.Invoke();
    }

    public void Nudge(decimal dx, decimal dy, bool resize)
    {
        if (Selection.Count == 0) return;
        var refs = Selection.ToList();
        Change(l =>
        {
            // A plain nudge moves all selected elements. A resize nudge grows each one by dx and
            // dy instead.
            if (!resize) PrintLayoutEditing.Move(l, Kind, refs, dx, dy);
            else
                foreach (var r in refs)
                {
                    var e = PrintLayoutEditing.Find(l, r);
                    if (e == null) continue;
                    // Sizes never go below 0, e.g. W 3 with dx −5 gives 0. Each resized element is
                    // then clamped into its band.
                    e.W = System.Math.Max(0, e.W + dx);
                    e.H = System.Math.Max(0, e.H + dy);
                    PrintLayoutEditing.ClampIn(l, Kind, r);
                }
        });
    }

    /// <summary>
    /// Each of these is one undo step. Reorder acts only when exactly one element is selected.
    /// </summary>
    public void Align(string mode) { var refs = Selection.ToList(); Change(l => PrintLayoutEditing.Align(l, Kind, refs, mode)); }
    public void Distribute(bool horizontal) { var refs = Selection.ToList(); Change(l => PrintLayoutEditing.Distribute(l, Kind, refs, horizontal)); }
    public void Reorder(bool toFront) { if (Selection.Count == 1) { var r = Selection[0]; Change(l => PrintLayoutEditing.Reorder(l, r, toFront)); } }

    // ---- bands & page ----
    public void AddBand(string kind, string? source = null)
    {
        var at = 0;
        // AddBand returns the new band's index, which SelectPart then makes active with an empty
        // selection.
        Change(l => { at = PrintLayoutEditing.AddBand(l, kind, source); });
        SelectPart(at, LayoutBandPart.Body);
    }

    public void RemoveActiveBand()
    {
        var band = ActivePart.Band;
        // The last band can never be removed, and an out-of-range active band does nothing.
        if (Layout.Bands.Count <= 1 || band < 0 || band >= Layout.Bands.Count) return;
        Selection.Clear();
        Change(l => l.Bands.RemoveAt(band));
        // Band indexes after the removed one shift, so the active part resets to band 0 and
        // SelectionChanged is raised again after Change.
        ActivePart = (0, LayoutBandPart.Body);
        SelectionChanged?.Invoke();
    }

    public void MoveActiveBand(int delta)
    {
        var band = ActivePart.Band;
        var moved = false;
        Change(l => { moved = PrintLayoutEditing.MoveBand(l, band, delta); });
        // ActivePart follows a moved band, e.g. band 2 with delta −1 becomes band 1. The selection
        // is cleared because element refs hold band indexes.
        if (moved) ActivePart = (band + delta, ActivePart.Part);
        Selection.Clear();
        RaiseAll();
    }

    /// <summary>
    /// The page is applied as one undo step, with the design's kind passed along.
    /// </summary>
    public void ApplyPage(PageSetup page) => Change(l => PrintLayoutEditing.ApplyPage(l, Kind, page));

    public bool FitActiveBandToWidth()
    {
        var band = ActivePart.Band;
        var changed = false;
        Change(l => { changed = PrintLayoutEditing.FitBandToWidth(l, Kind, band); });
        // The message follows the returned flag. Change still drops the snapshot when nothing
        // moved.
        StatusMessage = changed ? "The band now spans the page width." : "The band already spans the page width.";
        return changed;
    }

    public bool FitAllToWidth()
    {
        var changed = false;
        Change(l => { changed = PrintLayoutEditing.FitAllToWidth(l, Kind); });
        StatusMessage = changed ? "The design now spans the page width." : "The design already spans the page width.";
        return changed;
    }

    // ------------------------------------------------------------ server ops

    public async System.Threading.Tasks.Task<bool> SaveAsNewAsync(string name)
    {
        // Only a blank name is refused here. Name clashes are left to the caller's checks or the
        // server.
        if (string.IsNullOrWhiteSpace(name)) { ErrorMessage = "Give the layout a name."; return false; }
        IsBusy = true; ErrorMessage = null;
        try
        {
            var json = Layout.ToJson();
            // A null id creates a new layout. The active flag sent is IsSaved || IsActive, so a
            // save-as from a stored layout always goes out switched on.
            var saved = await DesignerApis.SaveLayoutAsync(_client.HttpClient, CompanyId, null, name.Trim(), Kind, json, IsSaved || IsActive);
            LayoutId = saved.Id; LayoutName = saved.Name; IsActive = saved.IsActive;
            // The local JSON becomes the dirty baseline, and the server's returned JSON becomes
            // the copy that switch patches re-send.
            _savedJson = json; _serverJson = saved.LayoutJson; _savedName = saved.Name.Trim();
            // Called after every server change to layouts, defaults included.
            ElraTro.Desktop.App.Infrastructure.VoucherPrinter.ForgetDesignedDefaults();
            await RefreshListAsync();
            StatusMessage = "Saved as \"" + saved.Name + "\".";
            OnPropertyChanged(nameof(IsDirty)); OnPropertyChanged(nameof(Summary));
            // Not awaited, so its result has no effect on this method's return value.
            ElraTro.Desktop.App.Infrastructure.PrintProfileLibrary.RefreshQuietlyAsync(_client, CompanyId, FolderScope);
            return true;
        }
        catch (System.Exception ex)
        {
            // For an ApiException, a message extracted from its details is preferred, then the
            // exception message.
            ErrorMessage = "The layout was not saved: " + (ex is ElraTro.Desktop.Client.ApiException a ? ElraTro.Desktop.Client.ErpApi.ExtractMessage(a.Details) ?? a.Message : ElraTro.Desktop.Client.ErpApi.Friendly(ex));
            return false;
        }
        finally { IsBusy = false; }
    }

    // Overwrite the saved layout under its (possibly renamed) name; the
    // version being replaced is kept in the print profiles folder first.
    public async System.Threading.Tasks.Task<bool> SaveReplaceAsync()
    {
        // Needs a stored layout. Without an id this returns false with no message.
        if (LayoutId is not { } id) return false;
        var name = LayoutName.Trim();
        if (name.Length == 0) { ErrorMessage = "Give the layout a name."; return false; }
        // A rename is checked against every other listed layout. Keeping the same name, or
        // changing only its case, skips the check.
        if (!string.Equals(name, _savedName, System.StringComparison.OrdinalIgnoreCase) && !IsNameFreeExcept(name, id))
        {
            ErrorMessage = "Another layout is already named \"" + name + "\".";
            return false;
        }
        IsBusy = true; ErrorMessage = null;
        try
        {
            var json = Layout.ToJson();
            // The server's previous JSON is kept under the old saved name before the replace call,
            // so the copy is made even if the replace then fails.
            ElraTro.Desktop.App.Infrastructure.PrintProfileLibrary.KeepPreviousVersion("layout", Kind, _savedName, _serverJson);
            var saved = await DesignerApis.ReplaceLayoutAsync(_client.HttpClient, CompanyId, id, name, Kind, json, IsActive);
            LayoutName = saved.Name; IsActive = saved.IsActive;
            _savedJson = json; _serverJson = saved.LayoutJson; _savedName = saved.Name.Trim();
            ElraTro.Desktop.App.Infrastructure.VoucherPrinter.ForgetDesignedDefaults();
            await RefreshListAsync();
            StatusMessage = "Saved \"" + saved.Name + "\" (the previous version is kept in the print profiles folder › Previous versions).";
            OnPropertyChanged(nameof(IsDirty)); OnPropertyChanged(nameof(Summary));
            ElraTro.Desktop.App.Infrastructure.PrintProfileLibrary.RefreshQuietlyAsync(_client, CompanyId, FolderScope);
            return true;
        }
        catch (System.Exception ex)
        {
            ErrorMessage = "The layout was not saved: " + (ex is ElraTro.Desktop.Client.ApiException a ? ElraTro.Desktop.Client.ErpApi.ExtractMessage(a.Details) ?? a.Message : ElraTro.Desktop.Client.ErpApi.Friendly(ex));
            return false;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The case-insensitive trimmed name check used by SaveReplaceAsync, ignoring the layout with
    /// this id.
    /// </summary>
    private bool IsNameFreeExcept(string name, Guid id) => !Layouts.Any(l => l.Id != id && string.Equals(l.Name.Trim(), name.Trim(), System.StringComparison.OrdinalIgnoreCase));

    public async System.Threading.Tasks.Task SetActiveAsync(bool active)
    {
        // Does nothing for an unsaved layout or when the flag already has the requested value.
        if (LayoutId is not { } id || active == IsActive) return;
        IsBusy = true; ErrorMessage = null;
        try
        {
            // re-save the same design under the same name: only the Active flag moves
            var saved = await DesignerApis.SaveLayoutAsync(_client.HttpClient, CompanyId, id, _savedName, Kind, _serverJson, active);
            IsActive = saved.IsActive;
            ElraTro.Desktop.App.Infrastructure.VoucherPrinter.ForgetDesignedDefaults();
            await RefreshListAsync();
            StatusMessage = saved.IsActive
                ? "\"" + saved.Name + "\" switched on."
                : "\"" + saved.Name + "\" switched off - it is no longer used for printing.";
            OnPropertyChanged(nameof(Summary));
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex is ElraTro.Desktop.Client.ApiException a ? ElraTro.Desktop.Client.ErpApi.ExtractMessage(a.Details) ?? a.Message : ElraTro.Desktop.Client.ErpApi.Friendly(ex);
            // IsActive still holds the old value, and raising it makes a bound checkbox re-read
            // that value.
            OnPropertyChanged(nameof(IsActive));   // undo the checkbox
        }
        finally { IsBusy = false; }
    }

    public async System.Threading.Tasks.Task DeleteAsync()
    {
        if (LayoutId is not { } id) return;
        try
        {
            // No confirmation is asked here. After deletion the editor closes, which makes IsDirty
            // false, and the list is reloaded.
            await DesignerApis.DeleteLayoutAsync(_client.HttpClient, CompanyId, id);
            ElraTro.Desktop.App.Infrastructure.VoucherPrinter.ForgetDesignedDefaults();
            IsOpen = false; LayoutId = null;
            await RefreshListAsync();
            StatusMessage = "Layout deleted.";
            RaiseAll();
        }
        catch (System.Exception ex) { ErrorMessage = ElraTro.Desktop.Client.ErpApi.Friendly(ex); }
    }

    /// <summary>
    /// An empty list means the layout is default for no prints.
    /// </summary>
    public async System.Threading.Tasks.Task SetDefaultsAsync(System.Collections.Generic.IReadOnlyList<string> defaultFor)
    {
        if (LayoutId is not { } id) return;
        try
        {
            await DesignerApis.SetLayoutDefaultsAsync(_client.HttpClient, CompanyId, id, defaultFor);
            ElraTro.Desktop.App.Infrastructure.VoucherPrinter.ForgetDesignedDefaults();
            await RefreshListAsync();
            OnPropertyChanged(nameof(Summary));
            StatusMessage = defaultFor.Count > 0
                ? "Saved - these prints now use this layout (on the web too)."
                : "This layout is no longer used by default.";
        }
        catch (System.Exception ex) { ErrorMessage = ElraTro.Desktop.Client.ErpApi.Friendly(ex); }
    }

    public async System.Threading.Tasks.Task<PrintLayoutRenderDto?> RenderPreviewAsync(Guid? voucherId)
    {
        try
        {
            // Labels are rendered Across × max(1, Down) times, clamped to 1..200. 3 across and 0
            // down gives 3, and 10 × 30 gives 200. Documents render once.
            var count = IsLabel ? System.Math.Clamp(Layout.Page.Across * System.Math.Max(1, Layout.Page.Down), 1, 200) : 1;
            // The unsaved working copy is sent, so the preview shows current edits. No voucher id
            // means no voucher list is sent.
            return await DesignerApis.RenderLayoutAsync(_client.HttpClient, CompanyId, new DesignerApis.RenderBody(null, Layout.ToJson(), Kind, voucherId == null ? null : new[] { voucherId.Value }, null, count));
        }
        catch (System.Exception ex)
        {
            ErrorMessage = ex is ElraTro.Desktop.Client.ApiException a ? ElraTro.Desktop.Client.ErpApi.ExtractMessage(a.Details) ?? a.Message : ElraTro.Desktop.Client.ErpApi.Friendly(ex);
            return null;
        }
    }

    // "Check formula": validate against the server's grammar + catalog and run
    // against the sample row (returns a message for the status bar).
    public async System.Threading.Tasks.Task<string> CheckFormulaAsync(string formula)
    {
        // A blank formula returns an empty string without a server call.
        if (string.IsNullOrWhiteSpace(formula)) return string.Empty;
        try
        {
            var band = ActivePart.Band >= 0 && ActivePart.Band < Layout.Bands.Count ? Layout.Bands[ActivePart.Band] : null;
            // The detail source is passed only for the body of a detail band, with "items" when
            // none is set. Other parts are checked without a source.
            var source = band is { Kind: "detail" } && ActivePart.Part == LayoutBandPart.Body ? (band.Source ?? "items") : null;
            var result = await DesignerApis.CheckLayoutFormulaAsync(_client.HttpClient, CompanyId, Kind, formula, source);
            // The sample result is shown as "(blank)" when empty, and a failure lists any unknown
            // fields after the error.
            return result.Ok
                ? "✔ Formula is correct. Sample result: " + (string.IsNullOrEmpty(result.SampleValue) ? "(blank)" : result.SampleValue)
                : "✖ " + result.Error + (result.UnknownFields.Count > 0 ? " Unknown field(s): " + string.Join(", ", result.UnknownFields) + "." : string.Empty);
        }
        catch (System.Exception ex) { return "✖ " + ElraTro.Desktop.Client.ErpApi.Friendly(ex); }
    }

    // Recent vouchers for the preview's "Preview with" picker.
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<(Guid Id, string Label)>> FindVouchersAsync(string? search)
    {
        try
        {
            // Asks for page 1 with 20 vouchers, and a blank search is sent as no filter.
            var r = await _client.Vouchers.GetVouchersAsync(CompanyId, null, null, null, 1, 20, null, string.IsNullOrWhiteSpace(search) ? null : search);
            // Labels read number, type and date as dd-MM-yyyy. Any failure returns an empty list
            // without a message.
            return r.Items.Select(v => (v.Id, v.VoucherNumber + " - " + v.VoucherTypeName + " - " + v.VoucherDate.ToString("dd-MM-yyyy"))).ToList();
        }
        catch { return System.Array.Empty<(Guid, string)>(); }
    }
}
