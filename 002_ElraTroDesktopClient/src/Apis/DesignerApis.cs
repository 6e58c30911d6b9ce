/*
 * Typed extension methods on HttpClient for the print-layout and custom-report endpoints of one
 * company. Each call builds a relative path from the company id, and most send it through ErpApi's
 * generic GET/POST/PUT helpers. DefaultLayoutAsync and the two delete methods call HttpClient
 * directly instead. The save methods choose POST when no id is given and PUT when one is, and the
 * list methods turn a null result into an empty list.
 */
using System.Net.Http.Json;
using System.Threading;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Application.Features.Designer.Reports;

namespace ElraTro.Desktop.Client.Apis;

/// <summary>Typed wrappers over the Document Designer APIs — print layouts
/// (.../print-layouts), the field catalog, custom reports (.../custom-reports) and
/// their run endpoint, all tenant-scoped under a company.</summary>
public static class DesignerApis
{
    /// <summary>
    /// Relative base path for layouts, so the HttpClient's BaseAddress decides the host; every
    /// layout call appends a suffix such as "/render" or "/{id}" to it.
    /// </summary>
    private static string Layouts(Guid companyId) => $"api/v1/companies/{companyId}/print-layouts";
    /// <summary>
    /// Same pattern for custom reports; both base paths put the company id in the route rather than
    /// in the query string.
    /// </summary>
    private static string Reports(Guid companyId) => $"api/v1/companies/{companyId}/custom-reports";

    // ---- Layouts ----

    public static async Task<IReadOnlyList<PrintLayoutSummaryDto>> ListLayoutsAsync(
        this HttpClient http, Guid companyId, string? kind = null, CancellationToken ct = default)
        => await ErpApi.GetAsync<List<PrintLayoutSummaryDto>>(
               http, Layouts(companyId) + (kind is null ? "" : "?kind=" + Uri.EscapeDataString(kind)), ct)
           ?? new List<PrintLayoutSummaryDto>();

    /// <summary>
    /// No fallback here, unlike ListLayoutsAsync, so the caller gets whatever ErpApi.GetAsync
    /// yields for a missing id.
    /// </summary>
    public static Task<PrintLayoutDto> GetLayoutAsync(
        this HttpClient http, Guid companyId, Guid id, CancellationToken ct = default)
        => ErpApi.GetAsync<PrintLayoutDto>(http, $"{Layouts(companyId)}/{id.ToString()}", ct);

    /// <summary>
    /// Returns null both when the server has no default and when anything goes wrong, so callers
    /// cannot tell "none set" apart from a failed request.
    /// </summary>
    public static async Task<PrintLayoutSummaryDto?> DefaultLayoutAsync(
        this HttpClient http, Guid companyId, string forWhat, CancellationToken ct = default)
    {
        // The first catch lets an OperationCanceledException through only when the caller's own
        // token was cancelled; a cancellation from any other source falls into the bare catch and
        // returns null.
        try
        {
            // The role is escaped before going into the query, e.g. forWhat "sales invoice"
            // becomes "?for=sales%20invoice".
            using var r = await http.GetAsync(Layouts(companyId) + "/default?for=" + Uri.EscapeDataString(forWhat), ct);
            // 204 counts as a success status, so without the explicit NoContent check an empty
            // body would reach the JSON reader.
            if (r.StatusCode == System.Net.HttpStatusCode.NoContent || !r.IsSuccessStatusCode) return null; // 204 ⇒ none
            // Deserialized with ErpJson's reader instead of through ErpApi, because the status was
            // already checked by hand above.
            return await ErpJson.ReadErpJsonAsync<PrintLayoutSummaryDto>(r.Content, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; } // no default / error / offline
    }

    /// <summary>
    /// Unlike ListLayoutsAsync, kind is required here and is always escaped into the query string.
    /// </summary>
    public static Task<DesignerCatalogDto> LayoutCatalogAsync(
        this HttpClient http, Guid companyId, string kind, CancellationToken ct = default)
        => ErpApi.GetAsync<DesignerCatalogDto>(http, Layouts(companyId) + "/catalog?kind=" + Uri.EscapeDataString(kind), ct);

    /// <summary>
    /// A null result from GetAsync becomes an empty list, so callers can enumerate it without a
    /// null check.
    /// </summary>
    public static async Task<IReadOnlyList<PrintLayoutTemplateDto>> LayoutTemplatesAsync(
        this HttpClient http, Guid companyId, CancellationToken ct = default)
        => await ErpApi.GetAsync<List<PrintLayoutTemplateDto>>(http, Layouts(companyId) + "/templates", ct)
           ?? new List<PrintLayoutTemplateDto>();

    /// <summary>
    /// Sends kind, formula and scope in the POST body rather than the URL, so formula text needs no
    /// escaping.
    /// </summary>
    public static Task<DesignerFormulaCheckDto> CheckLayoutFormulaAsync(this HttpClient http, Guid companyId,
        string kind, string formula, string scope, CancellationToken ct = default)
        => ErpApi.PostAsync<DesignerFormulaCheckDto>(http, Layouts(companyId) + "/check-formula", new CheckFormulaBody(kind, formula, scope), ct);

    /// <summary>Save a layout: no <c>id</c> ⇒ create; with <c>id</c> ⇒ update.</summary>
    public static Task<PrintLayoutDto> SaveLayoutAsync(this HttpClient http, Guid companyId,
        Guid? id, string name, string kind, string layoutJson, bool isActive, CancellationToken ct = default)
        => id is null
            ? ErpApi.PostAsync<PrintLayoutDto>(http, Layouts(companyId), new SaveLayoutBody(name, kind, layoutJson, isActive), ct)
            : ErpApi.PutAsync<PrintLayoutDto>(http, Layouts(companyId) + "/" + id.Value.ToString(),
                new SaveLayoutBody(name, kind, layoutJson, isActive), ct);

    /// <summary>FULL semantics: overwrite the whole document of an existing layout
    /// (sent with <c>Replace = true</c>).</summary>
    public static Task<PrintLayoutDto> ReplaceLayoutAsync(this HttpClient http, Guid companyId,
        Guid id, string name, string kind, string layoutJson, bool isActive, CancellationToken ct = default)
        => ErpApi.PutAsync<PrintLayoutDto>(http, Layouts(companyId) + "/" + id.ToString(),
            new SaveLayoutBody(name, kind, layoutJson, isActive, Replace: true), ct);

    /// <summary>
    /// The HttpResponseMessage is returned only as a plain Task, so callers never see the status
    /// code, and HttpClient.DeleteAsync does not throw on a non-success status.
    /// </summary>
    public static Task DeleteLayoutAsync(this HttpClient http, Guid companyId, Guid id, CancellationToken ct = default)
        => http.DeleteAsync($"{Layouts(companyId)}/{id.ToString()}", ct);

    /// <summary>Assign default roles to this layout. Server returns the updated layout.</summary>
    public static Task<PrintLayoutSummaryDto> SetLayoutDefaultsAsync(this HttpClient http, Guid companyId,
        Guid id, IReadOnlyList<string> defaultFor, CancellationToken ct = default)
        => ErpApi.PutAsync<PrintLayoutSummaryDto>(http, Layouts(companyId) + "/" + id.ToString() + "/defaults",
            new DefaultsBody(defaultFor), ct);

    /// <summary>
    /// The caller fills RenderBody with either a saved LayoutId or an unsaved LayoutJson draft, as
    /// described on that record.
    /// </summary>
    public static Task<PrintLayoutRenderDto> RenderLayoutAsync(this HttpClient http, Guid companyId,
        RenderBody body, CancellationToken ct = default)
        => ErpApi.PostAsync<PrintLayoutRenderDto>(http, Layouts(companyId) + "/render", body, ct);

    /// <summary>Mirrors <c>SaveLayoutRequest</c>: name/kind/layoutJson/isActive and
    /// optional <c>Replace</c> ⇒ full overwrite.</summary>
    public sealed record SaveLayoutBody(string Name, string Kind, string LayoutJson, bool IsActive,
        bool? Replace = null);

    /// <summary>
    /// Carries the full list of default roles for the PUT to ".../{id}/defaults".
    /// </summary>
    public sealed record DefaultsBody(IReadOnlyList<string> DefaultFor);

    /// <summary>Mirrors <c>LayoutFormulaCheckRequest</c>.</summary>
    public sealed record CheckFormulaBody(string Kind, string Formula, string Scope);

    /// <summary>Mirrors <c>LayoutRenderRequest</c>: layoutId ⇒ saved layout, else
    /// layoutJson (unsaved designer draft).</summary>
    public sealed record RenderBody(Guid? LayoutId, string? LayoutJson, string Kind,
        IReadOnlyList<Guid> VoucherIds, IReadOnlyList<DesignerLabelRequest> Labels, int? SampleCount);

    // ---- Catalog + reports ----

    public static Task<ReportDesignerCatalogDto> ReportCatalogAsync(
        this HttpClient http, Guid companyId, CancellationToken ct = default)
        => ErpApi.GetAsync<ReportDesignerCatalogDto>(http, Reports(companyId) + "/catalog", ct);

    /// <summary>
    /// Same null-to-empty-list handling as the layout list, with no query filter.
    /// </summary>
    public static async Task<IReadOnlyList<CustomReportSummaryDto>> ListReportsAsync(
        this HttpClient http, Guid companyId, CancellationToken ct = default)
        => await ErpApi.GetAsync<List<CustomReportSummaryDto>>(http, Reports(companyId), ct)
           ?? new List<CustomReportSummaryDto>();

    /// <summary>
    /// Like GetLayoutAsync, the result is passed through from ErpApi.GetAsync with no null
    /// fallback.
    /// </summary>
    public static Task<CustomReportDto> GetReportAsync(
        this HttpClient http, Guid companyId, Guid id, CancellationToken ct = default)
        => ErpApi.GetAsync<CustomReportDto>(http, $"{Reports(companyId)}/{id.ToString()}", ct);

    /// <summary>Save a report definition: no <c>id</c> ⇒ create, else update.</summary>
    public static Task<CustomReportDto> SaveReportAsync(this HttpClient http, Guid companyId,
        Guid? id, string name, string? description, string definitionJson, CancellationToken ct = default)
        => id is null
            ? ErpApi.PostAsync<CustomReportDto>(http, Reports(companyId),
                new SaveReportBody(name, description, definitionJson), ct)
            : ErpApi.PutAsync<CustomReportDto>(http, Reports(companyId) + "/" + id.Value.ToString(),
                new SaveReportBody(name, description, definitionJson), ct);

    /// <summary>
    /// Same pattern as DeleteLayoutAsync: the response is not examined or returned.
    /// </summary>
    public static Task DeleteReportAsync(this HttpClient http, Guid companyId, Guid id, CancellationToken ct = default)
        => http.DeleteAsync($"{Reports(companyId)}/{id.ToString()}", ct);

    /// <summary>
    /// Posts to "/run" whether the body names a saved report or carries an unsaved definition; the
    /// date range is sent as given.
    /// </summary>
    public static Task<ReportResultDto> RunReportAsync(this HttpClient http, Guid companyId,
        RunReportBody body, CancellationToken ct = default)
        => ErpApi.PostAsync<ReportResultDto>(http, Reports(companyId) + "/run", body, ct);

    /// <summary>
    /// Shared by create and update; Description may be null, while the definition is always sent as
    /// raw JSON text.
    /// </summary>
    public sealed record SaveReportBody(string Name, string? Description, string DefinitionJson);

    /// <summary>Run a report: <c>reportId</c> ⇒ saved report, else the unsaved design
    /// <c>definitionJson</c>.</summary>
    public sealed record RunReportBody(Guid? ReportId, string? DefinitionJson, DateOnly? FromDate, DateOnly? ToDate);
}
