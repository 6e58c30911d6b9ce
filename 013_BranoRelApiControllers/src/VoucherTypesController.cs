/*
 * Exposes HTTP endpoints that list, create, update and delete the voucher types of one company,
 * and that mark one of them as the default. Each action checks a permission, copies route and body
 * values into a query or command, and sends it through Mediator. The action then wraps the
 * handler's result in a status code. The companyId route segment scopes every request, and the
 * guid route constraints reject malformed ids before any action runs. The controller keeps no
 * state between calls.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Queries;
using BranoRel.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using UpdateVoucherTypeRequest = ElraTro.Desktop.Client.Apis.UpdateVoucherTypeRequest;

namespace BranoRel.Api.Controllers;

/// <summary>Voucher types — the named, configurable classes behind every numbered voucher.</summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/voucher-types")]
[Authorize]
public class VoucherTypesController : BaseApiController
{
    /// <summary>
    /// Listing needs only Vouchers.View; every other action in this controller needs
    /// Vouchers.Alter.
    /// </summary>
    [HttpGet]
    [HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<VoucherTypeDto>), 200)]
    public async Task<ActionResult<IReadOnlyCollection<VoucherTypeDto>>> GetAll(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetVoucherTypesQuery(companyId), ct));

    [HttpPost]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(VoucherTypeDto), 201)]
    public async Task<ActionResult<VoucherTypeDto>> Create(Guid companyId,
        [FromBody] CreateVoucherTypeRequest request, CancellationToken ct)
    {
        // The fields are passed by position, so their order must match the command constructor's
        // parameters. Neighbouring values of the same type, such as Prefix and Suffix, would swap
        // silently if either order changed.
        var result = await Mediator.Send(new CreateVoucherTypeCommand(
            companyId, request.Name, request.Category, request.NumberingMethod, request.Prefix, request.Suffix,
            request.ResetNumberingEachFinancialYear, request.StartingNumber, request.NumberWidth, request.FillWithZero,
            request.IsNarrationMandatory, request.IsApprovalRequired, request.DefaultLedgerId, request.IsDefault,
            request.Abbreviation, request.PrintTitle, request.Declaration, request.Jurisdiction), ct);
        // Responds 201 with the created DTO. The Location header is built from the GetAll route,
        // so it points at the company's voucher-type list, and version "1.0" fills the apiVersion
        // route segment.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    /// <summary>
    /// The command gets no Category, so this action cannot change a type's category, but it can set
    /// IsActive. Its argument order differs from Create, where StartingNumber comes before the
    /// narration and approval flags.
    /// </summary>
    [HttpPut("{id:guid}")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(VoucherTypeDto), 200)]
    public async Task<ActionResult<VoucherTypeDto>> Update(Guid companyId, Guid id,
        [FromBody] UpdateVoucherTypeRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new UpdateVoucherTypeCommand(
            companyId, id, request.NumberingMethod, request.Prefix, request.Suffix,
            request.ResetNumberingEachFinancialYear, request.IsNarrationMandatory, request.IsApprovalRequired,
            request.StartingNumber, request.NumberWidth, request.FillWithZero, request.DefaultLedgerId,
            request.IsDefault, request.Name, request.IsActive, request.Abbreviation, request.PrintTitle, request.Declaration, request.Jurisdiction), ct));

    [HttpDelete("{id:guid}")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid id, CancellationToken ct)
    {
        // Returns 204 with an empty body only after the command completes.
        await Mediator.Send(new DeleteVoucherTypeCommand(companyId, id), ct);
        return NoContent();
    }

    /// <summary>
    /// Takes no body; the route id alone selects the type to make the default.
    /// </summary>
    [HttpPost("{id:guid}/set-default")]
    [HasPermission("Vouchers.Alter")]
    [ProducesResponseType(typeof(VoucherTypeDto), 200)]
    public async Task<ActionResult<VoucherTypeDto>> SetDefault(Guid companyId, Guid id, CancellationToken ct)
        => Ok(await Mediator.Send(new SetDefaultVoucherTypeCommand(companyId, id), ct));
}

/// <summary>
/// When built with only Name and Category, the defaults give automatic numbering from 1 that resets
/// each financial year, with NumberWidth 0, no zero-fill, no prefix or suffix, and no default
/// ledger.
/// </summary>
public record CreateVoucherTypeRequest(
    string Name,
    VoucherCategory Category,
    VoucherNumberingMethod NumberingMethod = VoucherNumberingMethod.Automatic,
    string? Prefix = null,
    string? Suffix = null,
    bool ResetNumberingEachFinancialYear = true,
    int StartingNumber = 1,
    int NumberWidth = 0,
    bool FillWithZero = false,
    bool IsNarrationMandatory = false,
    bool IsApprovalRequired = false,
    Guid? DefaultLedgerId = null,
    bool IsDefault = false,
    string? Abbreviation = null,
    string? PrintTitle = null,
    string? Declaration = null,
    string? Jurisdiction = null);
