/*
 * Exposes export, import and import-preview endpoints for portable print profile files under three
 * scopes: documents, barcodes and reports. Each action is a thin wrapper that tags its request
 * with a fixed scope string and sends it through Mediator, and the three export actions share the
 * private Export helper. The scope in each route and the literal sent to the handler are kept
 * equal by hand, so adding a scope needs matching routes, permission attributes and literals.
 * Permissions differ per scope: documents use Companies.Manage, barcodes use
 * BarcodePrinting.Manage, and reports use Reports.View for export but Reports.Manage for import
 * and preview.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Printing.Portable;
using BranoRel.Shared.Constants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Portable print/barcode profile files (part 18 of the blueprint) —
/// one export/import endpoint pair per printing mode so each carries its
/// own manage permission.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/print-profile-files")]
[Authorize]
public class PrintProfileFilesController : BaseApiController
{
    /// <summary>
    /// ids binds from repeated query parameters, for example ?ids=a&amp;ids=b. Each flag defaults
    /// to false when omitted, so a request carrying only ids sends builtIns, includeCompanyDetails
    /// and onlyBuiltIns all as false.
    /// </summary>
    [HttpGet("documents/export")]
    [HasPermission(Permissions.Companies.Manage)]
    [ProducesResponseType(typeof(PrintProfileFile), 200)]
    public Task<ActionResult<PrintProfileFile>> ExportDocuments(Guid companyId, [FromQuery] List<Guid> ids, [FromQuery] bool builtIns = false, [FromQuery] bool includeCompanyDetails = false, [FromQuery] bool onlyBuiltIns = false, CancellationToken ct = default)
        => Export(companyId, "documents", ids, builtIns, includeCompanyDetails, onlyBuiltIns, ct);

    /// <summary>
    /// Identical to the document export except for the "barcodes" literal and the
    /// BarcodePrinting.Manage permission.
    /// </summary>
    [HttpGet("barcodes/export")]
    [HasPermission(Permissions.BarcodePrinting.Manage)]
    [ProducesResponseType(typeof(PrintProfileFile), 200)]
    public Task<ActionResult<PrintProfileFile>> ExportBarcodes(Guid companyId, [FromQuery] List<Guid> ids, [FromQuery] bool builtIns = false, [FromQuery] bool includeCompanyDetails = false, [FromQuery] bool onlyBuiltIns = false, CancellationToken ct = default)
        => Export(companyId, "barcodes", ids, builtIns, includeCompanyDetails, onlyBuiltIns, ct);

    /// <summary>
    /// Only and Decisions are optional in PrintProfileImportRequest. They reach
    /// ImportPrintProfilesCommand as null when the client leaves them out.
    /// </summary>
    [HttpPost("documents/import")]
    [HasPermission(Permissions.Companies.Manage)]
    [ProducesResponseType(typeof(PrintProfileImportResultDto), 200)]
    public async Task<ActionResult<PrintProfileImportResultDto>> ImportDocuments(Guid companyId, PrintProfileImportRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new ImportPrintProfilesCommand(companyId, "documents", request.FileText, request.Only, request.Decisions), ct);
        return Ok(result);
    }

    /// <summary>
    /// Same import path as documents, differing only in the "barcodes" scope literal and the
    /// barcode manage permission.
    /// </summary>
    [HttpPost("barcodes/import")]
    [HasPermission(Permissions.BarcodePrinting.Manage)]
    [ProducesResponseType(typeof(PrintProfileImportResultDto), 200)]
    public async Task<ActionResult<PrintProfileImportResultDto>> ImportBarcodes(Guid companyId, PrintProfileImportRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new ImportPrintProfilesCommand(companyId, "barcodes", request.FileText, request.Only, request.Decisions), ct);
        return Ok(result);
    }

    /// <summary>
    /// Preview sends only the scope and the file text to its query, with no item selection or
    /// decisions. The result is a list of preview items rather than an import result.
    /// </summary>
    [HttpPost("documents/import-preview")]
    [HasPermission(Permissions.Companies.Manage)]
    [ProducesResponseType(typeof(List<PrintProfileImportPreviewItemDto>), 200)]
    public async Task<ActionResult<List<PrintProfileImportPreviewItemDto>>> PreviewDocuments(Guid companyId, PrintProfileImportPreviewRequest request, CancellationToken ct)
    {
        var preview = await Mediator.Send(new PreviewPrintProfileImportQuery(companyId, "documents", request.FileText), ct);
        return Ok(preview);
    }

    /// <summary>
    /// Barcode preview. It is guarded by the same BarcodePrinting.Manage permission as barcode
    /// export and import.
    /// </summary>
    [HttpPost("barcodes/import-preview")]
    [HasPermission(Permissions.BarcodePrinting.Manage)]
    [ProducesResponseType(typeof(List<PrintProfileImportPreviewItemDto>), 200)]
    public async Task<ActionResult<List<PrintProfileImportPreviewItemDto>>> PreviewBarcodes(Guid companyId, PrintProfileImportPreviewRequest request, CancellationToken ct)
    {
        var preview = await Mediator.Send(new PreviewPrintProfileImportQuery(companyId, "barcodes", request.FileText), ct);
        return Ok(preview);
    }

    /// <summary>
    /// The reports export takes no includeCompanyDetails parameter and always passes false to
    /// Export, so company details cannot be requested for this scope through this route.
    /// </summary>
    [HttpGet("reports/export")]
    [HasPermission(Permissions.Reports.View)]
    [ProducesResponseType(typeof(PrintProfileFile), 200)]
    public Task<ActionResult<PrintProfileFile>> ExportReports(Guid companyId, [FromQuery] List<Guid> ids, [FromQuery] bool builtIns = false, [FromQuery] bool onlyBuiltIns = false, CancellationToken ct = default)
        => Export(companyId, "reports", ids, builtIns, false, onlyBuiltIns, ct);

    /// <summary>
    /// Importing reports needs Reports.Manage, even though exporting the same scope needs only
    /// Reports.View.
    /// </summary>
    [HttpPost("reports/import")]
    [HasPermission(Permissions.Reports.Manage)]
    [ProducesResponseType(typeof(PrintProfileImportResultDto), 200)]
    public async Task<ActionResult<PrintProfileImportResultDto>> ImportReports(Guid companyId, PrintProfileImportRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new ImportPrintProfilesCommand(companyId, "reports", request.FileText, request.Only, request.Decisions), ct);
        return Ok(result);
    }

    /// <summary>
    /// Preview requires Reports.Manage, matching import rather than the View permission on the
    /// reports export.
    /// </summary>
    [HttpPost("reports/import-preview")]
    [HasPermission(Permissions.Reports.Manage)]
    [ProducesResponseType(typeof(List<PrintProfileImportPreviewItemDto>), 200)]
    public async Task<ActionResult<List<PrintProfileImportPreviewItemDto>>> PreviewReports(Guid companyId, PrintProfileImportPreviewRequest request, CancellationToken ct)
    {
        var preview = await Mediator.Send(new PreviewPrintProfileImportQuery(companyId, "reports", request.FileText), ct);
        return Ok(preview);
    }

    /// <summary>
    /// Shared by the three export actions. It builds ExportPrintProfilesQuery from the scope
    /// literal and the flags in the order given, then returns the file with 200. Being private, it
    /// carries no route or permission of its own, so access is enforced only by the attributes on
    /// the public wrappers.
    /// </summary>
    private async Task<ActionResult<PrintProfileFile>> Export(Guid companyId, string scope, List<Guid> ids, bool builtIns, bool includeCompanyDetails, bool onlyBuiltIns, CancellationToken ct)
    {
        var file = await Mediator.Send(new ExportPrintProfilesQuery(companyId, scope, ids, builtIns, includeCompanyDetails, onlyBuiltIns), ct);
        return Ok(file);
    }
}

/// <summary>
/// Only and Decisions default to null, so a body with just FileText binds. FileText has no default
/// and is expected on every import.
/// </summary>
public record PrintProfileImportRequest(string FileText, List<string>? Only = null, List<PrintProfileImportDecision>? Decisions = null);
