/*
 * Exposes barcode generation settings, barcode issuing and per-item barcode status for one
 * company, each action sending one query or command through the inherited Mediator and returning
 * its result with 200. The two request records only carry body values, which are copied field by
 * field into the commands. Reading needs Inventory.View and issuing a barcode needs
 * Inventory.Manage.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Inventory.Barcodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The three widths and ExistingItems default to null, so clients may leave them out, and a null is
/// passed to the command as it is.
/// </summary>
public record SaveBarcodeGenerationSettingsRequest(
    string Symbology,
    string Strategy,
    string Prefix,
    string Code128Prefix,
    bool AutoGenerateOnCreate,
    int? GroupCodeWidth = null,
    int? CategoryCodeWidth = null,
    int? ItemCodeWidth = null,
    string? ExistingItems = null);

/// <summary>
/// Both ids are nullable, so a barcode can be requested with no group, no category, or neither.
/// </summary>
public record GenerateBarcodeRequest(Guid? ItemGroupId, Guid? StockCategoryId = null);

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/barcode-generation")]
[Authorize]
public class BarcodeGenerationController : BaseApiController
{
    /// <summary>
    /// Returns the company's saved settings through the query, with no other input than the route
    /// id.
    /// </summary>
    [HttpGet("settings")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(BarcodeGenerationSettingsDto), 200)]
    public async Task<ActionResult<BarcodeGenerationSettingsDto>> GetSettings(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBarcodeGenerationSettingsQuery(companyId), ct));

    /// <summary>
    /// Saving settings needs BarcodePrinting.Manage, while reading them needs only Inventory.View.
    /// </summary>
    [HttpPut("settings")]
    [HasPermission("BarcodePrinting.Manage")]
    [ProducesResponseType(typeof(BarcodeGenerationSettingsDto), 200)]
    public async Task<ActionResult<BarcodeGenerationSettingsDto>> SaveSettings(
        Guid companyId, SaveBarcodeGenerationSettingsRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new SaveBarcodeGenerationSettingsCommand(
            companyId,
            request.Symbology,
            request.Strategy,
            request.Prefix,
            request.Code128Prefix,
            request.AutoGenerateOnCreate,
            request.GroupCodeWidth,
            request.CategoryCodeWidth,
            request.ItemCodeWidth,
            request.ExistingItems), ct));

    /// <summary>
    /// The group and category ids pass through unchanged, nulls included, and the command's issued
    /// barcode is returned.
    /// </summary>
    [HttpPost("generate")]
    [HasPermission("Inventory.Manage")]
    [ProducesResponseType(typeof(IssuedBarcodeDto), 200)]
    public async Task<ActionResult<IssuedBarcodeDto>> Generate(
        Guid companyId, GenerateBarcodeRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new GenerateBarcodeCommand(
            companyId, request.ItemGroupId, request.StockCategoryId), ct));

    /// <summary>
    /// Both the company and the stock item come from the route, so this call takes no body.
    /// </summary>
    [HttpGet("items/{stockItemId:guid}/status")]
    [HasPermission("Inventory.View")]
    [ProducesResponseType(typeof(ItemBarcodeStatusDto), 200)]
    public async Task<ActionResult<ItemBarcodeStatusDto>> GetItemStatus(
        Guid companyId, Guid stockItemId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetItemBarcodeStatusQuery(companyId, stockItemId), ct));
}
