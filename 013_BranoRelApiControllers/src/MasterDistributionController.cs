/*
 * Lets a company prepare master-data packages and deliver them to its branches, and lets branches
 * fetch and confirm what is waiting for them. Each action turns route ids plus a request body into
 * a mediator command or query and returns its result. Head-office routes carry the
 * "MasterDistribution.View" or "MasterDistribution.Manage" permission, while the branch routes
 * carry "Branches.Sync". Packages made by create or build are addressed by the returned Id, which
 * the details, publish and acknowledge routes take as packageId.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.MasterDistribution.Commands;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Application.Features.MasterDistribution.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}")]
[Authorize]
public class MasterDistributionController : BaseApiController
{
    [HttpGet("master-packages")]
    [HasPermission("MasterDistribution.View")]
    [ProducesResponseType(typeof(List<MasterDistributionPackageDto>), 200)]
    public async Task<ActionResult<List<MasterDistributionPackageDto>>> GetPackages(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetMasterPackagesQuery(companyId), ct);
        return Ok(result);
    }

    [HttpGet("master-packages/{packageId:guid}")]
    [HasPermission("MasterDistribution.View")]
    [ProducesResponseType(typeof(MasterPackageDetailsDto), 200)]
    public async Task<ActionResult<MasterPackageDetailsDto>> GetPackageDetails(Guid companyId, Guid packageId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetMasterPackageDetailsQuery(companyId, packageId), ct);
        return Ok(result);
    }

    [HttpPost("master-packages")]
    [HasPermission("MasterDistribution.Manage")]
    [ProducesResponseType(typeof(MasterDistributionPackageDto), 201)]
    public async Task<ActionResult<MasterDistributionPackageDto>> CreatePackage(Guid companyId, [FromBody] CreateMasterPackageRequest request, CancellationToken ct)
    {
        var command = new CreateMasterPackageCommand(companyId, request.Title, request.PayloadJson, request.TargetBranchId);
        var created = await Mediator.Send(command, ct);
        // The route values fill every placeholder of the details route, including the {version}
        // segment, so the Location header can point at the new package; created.Id becomes
        // packageId.
        return CreatedAtAction(nameof(GetPackageDetails), new { companyId, packageId = created.Id, version = "1.0" }, created);
    }

    [HttpPost("master-packages/build")]
    [HasPermission("MasterDistribution.Manage")]
    [ProducesResponseType(typeof(MasterDistributionPackageDto), 201)]
    public async Task<ActionResult<MasterDistributionPackageDto>> BuildPackage(Guid companyId, [FromBody] BuildMasterPackageRequest request, CancellationToken ct)
    {
        // The "all" flags and the id lists are forwarded side by side without any check here, such
        // as whether a list is empty when its flag is set.
        var result = await Mediator.Send(new BuildMasterPackageCommand(
            companyId, 
            request.Title, 
            request.TargetBranchId,
            request.AllStockItems,
            request.StockItemIds,
            request.AllLedgers,
            request.LedgerIds), ct);
        return CreatedAtAction(nameof(GetPackageDetails), new { companyId, packageId = result.Id, version = "1.0" }, result);
    }

    [HttpPost("master-packages/{packageId:guid}/publish")]
    [HasPermission("MasterDistribution.Manage")]
    [ProducesResponseType(typeof(bool), 200)]
    public async Task<ActionResult<bool>> PublishPackage(Guid companyId, Guid packageId, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] PublishMasterPackageRequest? request, CancellationToken ct)
    {
        // Because empty bodies are allowed, a request with no body binds request as null, and null
        // BranchIds then reach the command; what null means is left to the command's handler.
        var result = await Mediator.Send(new PublishMasterPackageCommand(companyId, packageId, request?.BranchIds), ct);
        return Ok(result);
    }

    [HttpPost("master-packages/send")]
    [HasPermission("MasterDistribution.Manage")]
    [ProducesResponseType(typeof(SendMastersResultDto), 200)]
    public async Task<ActionResult<SendMastersResultDto>> SendMasters(Guid companyId, [FromBody] SendMastersRequest request, CancellationToken ct)
    {
        // Takes the same item and ledger selection as build but a list of branch ids instead of
        // one target branch, and answers 200 with a send result rather than 201 with a location.
        var result = await Mediator.Send(new SendMastersToBranchesCommand(
            companyId,
            request.Title,
            request.AllStockItems,
            request.StockItemIds,
            request.AllLedgers,
            request.LedgerIds,
            request.BranchIds), ct);
        return Ok(result);
    }

    [HttpGet("branches/{branchId:guid}/master-packages/pending")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(List<BranchMasterDownloadPackageDto>), 200)]
    public async Task<ActionResult<List<BranchMasterDownloadPackageDto>>> GetPendingPackages(Guid companyId, Guid branchId, CancellationToken ct)
    {
        // Both ids come from the route, so the query is scoped to one branch of one company.
        var result = await Mediator.Send(new GetBranchPendingPackagesQuery(companyId, branchId), ct);
        return Ok(result);
    }

    [HttpPost("branches/{branchId:guid}/master-packages/{packageId:guid}/ack")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(bool), 200)]
    public async Task<ActionResult<bool>> AcknowledgeDelivery(Guid companyId, Guid branchId, Guid packageId, [FromBody] AcknowledgeDeliveryRequest request, CancellationToken ct)
    {
        // The success flag and optional error text from the body go to the command together with
        // the three route ids.
        var command = new AcknowledgeMasterDeliveryCommand(companyId, branchId, packageId, request.Success, request.ErrorMessage);
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }
}

/// <summary>
/// Bound from the JSON body of the create route; omitting TargetBranchId leaves it null.
/// </summary>
public record CreateMasterPackageRequest(
    string Title,
    string PayloadJson,
    Guid? TargetBranchId = null);

/// <summary>
/// When the body omits the error message it stays null; an omitted success field binds as false
/// under default System.Text.Json constructor binding.
/// </summary>
public record AcknowledgeDeliveryRequest(
    bool Success,
    string? ErrorMessage = null);
