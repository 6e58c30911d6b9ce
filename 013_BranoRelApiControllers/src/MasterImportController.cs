/*
 * Sends spreadsheet-style master rows for one company and master type to mediator queries and
 * commands, and returns each handler's DTO unchanged with a 200. Export relies only on the
 * class-level InternalStaff policy. The apply, import and validate endpoints first reject an empty
 * row list with a 400, then call Denied to require the manage permission claim for that master
 * type. Correction analysis checks for rows but not for the permission. The route's masterType
 * string is forwarded as given, and only Denied normalizes it, solely to choose the permission.
 */
using Asp.Versioning;
using BranoRel.Application.Features.MasterImport.Commands;
using BranoRel.Application.Features.MasterImport.Dtos;
using BranoRel.Application.Features.MasterImport.Queries;
using BranoRel.Shared.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json.Serialization;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Export existing masters, detect field changes on re-imported rows, apply
/// corrections, and validate or import new masters.
///
/// All endpoints are gated to internal company staff via the
/// <c>InternalStaff</c> policy. The import endpoints additionally require the
/// matching manage permission for the master type.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/master-import")]
[Authorize(Policy = "InternalStaff")]
public class MasterImportController : BaseApiController
{
    /// <summary>
    /// templateOnly is forwarded to the export query, and that query's handler decides what it
    /// leaves out.
    /// </summary>
    [HttpGet("{masterType}/export")]
    [ProducesResponseType(typeof(MasterExportDatasetDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MasterExportDatasetDto>> ExportMasterDataset(
        Guid companyId,
        string masterType,
        [FromQuery] bool templateOnly = false,
        CancellationToken ct = default)
    {
        var result = await Mediator.Send(
            new ExportMasterDatasetQuery(companyId, masterType, templateOnly), ct);
        return Ok(result);
    }

    [HttpPost("{masterType}/analyze-corrections")]
    [ProducesResponseType(typeof(MasterCorrectionAnalysisResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MasterCorrectionAnalysisResultDto>> AnalyzeCorrections(
        Guid companyId,
        string masterType,
        [FromBody] MasterImportRowsRequest request,
        CancellationToken ct)
    {
        // The null-conditional covers a missing body as well as a null or empty Rows list, so the
        // mediator is never sent zero rows.
        if (request?.Rows == null || request.Rows.Count == 0)
            return BadRequest(new { message = "No rows provided for analysis." });

        var result = await Mediator.Send(
            new AnalyzeMasterCorrectionsCommand(companyId, masterType, request.Rows), ct);
        return Ok(result);
    }

    [HttpPost("{masterType}/apply-corrections")]
    [ProducesResponseType(typeof(ApplyMasterCorrectionsResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ApplyMasterCorrectionsResultDto>> ApplyCorrections(
        Guid companyId,
        string masterType,
        [FromBody] MasterImportRowsRequest request,
        CancellationToken ct)
    {
        // Emptiness is checked before permission, so a caller without the permission who sends no
        // rows gets a 400, not a 403.
        if (request?.Rows == null || request.Rows.Count == 0)
            return BadRequest(new { message = "No rows provided to apply." });

        var denied = Denied(masterType);
        if (denied is not null)
            return denied;

        var result = await Mediator.Send(
            new ApplyMasterCorrectionsCommand(companyId, masterType, request.Rows), ct);
        return Ok(result);
    }

    [HttpPost("{masterType}/import-new")]
    [ProducesResponseType(typeof(ImportNewMastersResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<ImportNewMastersResultDto>> ImportNewMasters(
        Guid companyId,
        string masterType,
        [FromBody] MasterImportRowsRequest request,
        CancellationToken ct)
    {
        if (request?.Rows == null || request.Rows.Count == 0)
            return BadRequest(new { message = "No rows provided for import." });

        var denied = Denied(masterType);
        if (denied is not null)
            return denied;

        // UpdateExisting and ConfirmRecycleBinRestore are forwarded as sent, and both default to
        // false when the body leaves them out.
        var result = await Mediator.Send(
            new ImportNewMastersCommand(companyId, masterType, request.Rows, request.UpdateExisting,
                request.ConfirmRecycleBinRestore),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// Pre-import validation. Runs the checks on the submitted rows WITHOUT
    /// importing anything.
    /// </summary>
    [HttpPost("{masterType}/validate-new")]
    [ProducesResponseType(typeof(MasterValidationResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<MasterValidationResultDto>> ValidateNewMasters(
        Guid companyId,
        string masterType,
        [FromBody] MasterImportRowsRequest request,
        CancellationToken ct)
    {
        if (request?.Rows == null || request.Rows.Count == 0)
            return BadRequest(new { message = "No rows to check." });
        // Only validation caps the chunk size: 5000 rows pass, while 5001 are refused before the
        // permission check or the handler runs.
        if (request.Rows.Count > 5000)
            return BadRequest(new { message = "Up to 5000 rows at a time." });

        var denied = Denied(masterType);
        if (denied is not null)
            return denied;

        // Only UpdateExisting is passed here, not ConfirmRecycleBinRestore, so validation runs
        // without the recycle-bin restore choice.
        var result = await Mediator.Send(
            new ValidateNewMastersCommand(companyId, masterType, request.Rows,
                request.UpdateExisting),
            ct);
        return Ok(result);
    }

    /// <summary>
    /// Returns a 403 with the missing permission's name when the caller can't
    /// import this master type, or null when allowed.
    /// </summary>
    private ActionResult? Denied(string masterType)
    {
        // The static Normalize from the validation handler maps the route value before matching.
        // Any result other than "Ledgers" or "AccountGroups", including an unknown type, falls to
        // Inventory.Manage.
        var permission = ValidateNewMastersCommandHandler.Normalize(masterType) switch
        {
            "Ledgers" => "Ledgers.Manage",
            "AccountGroups" => "AccountGroups.Manage",
            _ => "Inventory.Manage",
        };
        // The check reads only the caller's claims and needs a "permission" claim whose value
        // equals the chosen name, for example "Ledgers.Manage" for ledgers. The denial message
        // names that permission.
        if (!User.HasClaim("permission", permission))
            return StatusCode(403, new { message = $"You need the {permission} permission to import these masters." });
        // A null return means the caller may proceed, which is why each endpoint returns early
        // only when the result is not null.
        return null;
    }

    /// <summary>
    /// A chunk of spreadsheet rows for one of the import / correction
    /// endpoints. <paramref name="UpdateExisting"/> switches Import New Master
    /// from add-only to add-or-update.
    /// </summary>
    public record MasterImportRowsRequest(
        [property: JsonConverter(typeof(FlexibleDictionaryListConverter))]
        List<Dictionary<string, string>> Rows,
        bool UpdateExisting = false,
        bool ConfirmRecycleBinRestore = false);
}
