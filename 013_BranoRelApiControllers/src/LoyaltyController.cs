/*
 * Exposes company-scoped loyalty configuration and operations over versioned HTTP routes. Each
 * action passes the route's companyId, plus any route ids and body fields, into a MediatR query or
 * command through the inherited Mediator, and returns the handler's result. Reads are tagged with
 * the Loyalty.View permission and changes with Loyalty.Manage. The controller keeps no state of
 * its own, so validation, persistence and not-found handling happen in the handlers. Reward-point
 * backfill can run inside one request or be started and then polled through its status route, and
 * recalculation uses the same start-then-poll pair.
 */
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Loyalty.Commands;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Application.Features.Loyalty.Queries;
using Asp.Versioning;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Authorize on the class covers every action below, and the permission attributes add to it. The
/// guid constraint on companyId means a non-GUID company segment never matches any of these routes.
/// </summary>
[Authorize]
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/loyalty")]
public class LoyaltyController : BaseApiController
{
    [HttpGet("settings")]
    [HasPermission("Loyalty.View")]
    [ProducesResponseType(typeof(RewardPointsSettingDto), 200)]
    public async Task<ActionResult<RewardPointsSettingDto>> GetSettings(Guid companyId, CancellationToken ct)
    {
        // The handler's DTO is returned unchanged with status 200.
        var result = await Mediator.Send(new GetRewardPointsSettingsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPut("settings")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(RewardPointsSettingDto), 200)]
    public async Task<ActionResult<RewardPointsSettingDto>> UpdateSettings(Guid companyId, UpdateRewardPointsSettingsRequest request, CancellationToken ct)
    {
        // The command takes positional arguments, so this order must match its constructor.
        // Swapping two values of the same numeric type, such as PointsPerRupee and
        // RedemptionRupeesPerPoint, would still compile but would store each value in the other
        // setting.
        var result = await Mediator.Send(new UpdateRewardPointsSettingsCommand(
            companyId, request.PointsPerRupee, request.RedemptionRupeesPerPoint, request.MinRedeemablePoints, request.IsEnabled,
            request.CalculationBasis, request.PointsPerRupeeOfGrossProfit,
            request.EligibleStockGroupId, request.EligibleAccountGroupId), ct);
        return Ok(result);
    }

    [HttpGet("settings/pricelist-rates")]
    [HasPermission("Loyalty.View")]
    [ProducesResponseType(typeof(IReadOnlyList<RewardPointsPriceListRateDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<RewardPointsPriceListRateDto>>> GetPriceListRates(Guid companyId, CancellationToken ct)
    {
        // Returns the company's per-price-list point rates as a read-only list.
        var result = await Mediator.Send(new GetRewardPointsPriceListRatesQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPut("settings/pricelist-rates/{priceListId:guid}")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(RewardPointsPriceListRateDto), 200)]
    public async Task<ActionResult<RewardPointsPriceListRateDto>> UpsertPriceListRate(
        Guid companyId, Guid priceListId, UpsertRewardPointsPriceListRateRequest request, CancellationToken ct)
    {
        // The price list comes from the route and the body carries only PointsPerRupee. A repeated
        // PUT for the same priceListId targets the same rate, and the handler decides whether it
        // creates or updates.
        var result = await Mediator.Send(new UpsertRewardPointsPriceListRateCommand(companyId, priceListId, request.PointsPerRupee), ct);
        return Ok(result);
    }

    [HttpDelete("settings/pricelist-rates/{priceListId:guid}")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeletePriceListRate(Guid companyId, Guid priceListId, CancellationToken ct)
    {
        // Nothing is returned from the command, so success is a bare 204. Failures come only from
        // exceptions thrown by the handler.
        await Mediator.Send(new DeleteRewardPointsPriceListRateCommand(companyId, priceListId), ct);
        return NoContent();
    }

    [HttpGet("settings/gp-tier-bands")]
    [HasPermission("Loyalty.View")]
    [ProducesResponseType(typeof(IReadOnlyList<RewardPointsGpTierBandDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<RewardPointsGpTierBandDto>>> GetGpTierBands(Guid companyId, CancellationToken ct)
    {
        // Lists the gross-profit tier bands that the handler returns for this company.
        var result = await Mediator.Send(new GetRewardPointsGpTierBandsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPut("settings/gp-tier-bands")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(RewardPointsGpTierBandDto), 200)]
    public async Task<ActionResult<RewardPointsGpTierBandDto>> UpsertGpTierBand(
        Guid companyId, UpsertRewardPointsGpTierBandRequest request, CancellationToken ct)
    {
        // Unlike the price-list rate, a band's identity comes from request.Id in the body, so this
        // PUT goes to the collection path with no id segment. Each band pairs a stock item group
        // and a MinGpPercent threshold with PointsPerThousandRupees.
        var result = await Mediator.Send(new UpsertRewardPointsGpTierBandCommand(
            companyId, request.Id, request.StockItemGroupId, request.MinGpPercent, request.PointsPerThousandRupees), ct);
        return Ok(result);
    }

    [HttpDelete("settings/gp-tier-bands/{id:guid}")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteGpTierBand(Guid companyId, Guid id, CancellationToken ct)
    {
        // Deletion identifies the band by the route id, even though upsert takes its id from the
        // body.
        await Mediator.Send(new DeleteRewardPointsGpTierBandCommand(companyId, id), ct);
        return NoContent();
    }

    [HttpGet("settings/invoice-gp-tier-bands")]
    [HasPermission("Loyalty.View")]
    [ProducesResponseType(typeof(IReadOnlyList<RewardPointsInvoiceGpTierBandDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<RewardPointsInvoiceGpTierBandDto>>> GetInvoiceGpTierBands(Guid companyId, CancellationToken ct)
    {
        // Invoice-level bands are listed separately from the stock-group bands above.
        var result = await Mediator.Send(new GetRewardPointsInvoiceGpTierBandsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPut("settings/invoice-gp-tier-bands")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(RewardPointsInvoiceGpTierBandDto), 200)]
    public async Task<ActionResult<RewardPointsInvoiceGpTierBandDto>> UpsertInvoiceGpTierBand(
        Guid companyId, UpsertRewardPointsInvoiceGpTierBandRequest request, CancellationToken ct)
    {
        // Invoice bands carry no stock item group, only a MinGpPercent threshold and
        // PointsPerThousandRupees. As with the other bands, request.Id in the body selects the
        // band to upsert.
        var result = await Mediator.Send(new UpsertRewardPointsInvoiceGpTierBandCommand(
            companyId, request.Id, request.MinGpPercent, request.PointsPerThousandRupees), ct);
        return Ok(result);
    }

    [HttpDelete("settings/invoice-gp-tier-bands/{id:guid}")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteInvoiceGpTierBand(Guid companyId, Guid id, CancellationToken ct)
    {
        // Removes the invoice band named by the route id and answers 204.
        await Mediator.Send(new DeleteRewardPointsInvoiceGpTierBandCommand(companyId, id), ct);
        return NoContent();
    }

    [HttpGet("settings/redemption-slabs")]
    [HasPermission("Loyalty.View")]
    [ProducesResponseType(typeof(IReadOnlyList<RewardPointsRedemptionSlabDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<RewardPointsRedemptionSlabDto>>> GetRedemptionSlabs(Guid companyId, CancellationToken ct)
    {
        // Lists the company's redemption slabs.
        var result = await Mediator.Send(new GetRewardPointsRedemptionSlabsQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPut("settings/redemption-slabs")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(RewardPointsRedemptionSlabDto), 200)]
    public async Task<ActionResult<RewardPointsRedemptionSlabDto>> UpsertRedemptionSlab(
        Guid companyId, UpsertRewardPointsRedemptionSlabRequest request, CancellationToken ct)
    {
        // Each slab pairs a MinPoints threshold with a RupeesPerPoint rate. The slab is identified
        // by request.Id from the body rather than the route.
        var result = await Mediator.Send(new UpsertRewardPointsRedemptionSlabCommand(
            companyId, request.Id, request.MinPoints, request.RupeesPerPoint), ct);
        return Ok(result);
    }

    [HttpDelete("settings/redemption-slabs/{id:guid}")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteRedemptionSlab(Guid companyId, Guid id, CancellationToken ct)
    {
        // Removes the slab named by the route id and answers 204.
        await Mediator.Send(new DeleteRewardPointsRedemptionSlabCommand(companyId, id), ct);
        return NoContent();
    }

    /// <summary>
    /// Runs the historical reward-points backfill for the company synchronously.
    /// </summary>
    [HttpPost("reward-points/backfill")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(BackfillRewardPointsResultDto), 200)]
    public async Task<ActionResult<BackfillRewardPointsResultDto>> BackfillRewardPoints(Guid companyId, CancellationToken ct)
    {
        // The HTTP request stays open until the handler finishes the whole run. The request's
        // cancellation token is passed along, so a client disconnect can stop the run only if the
        // handler observes ct.
        var result = await Mediator.Send(new BackfillRewardPointsCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Starts the historical backfill; progress is read from
    /// GET reward-points/backfill/status.
    /// </summary>
    [HttpPost("reward-points/backfill/start")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(StartRewardPointsBackfillResultDto), 200)]
    public async Task<ActionResult<StartRewardPointsBackfillResultDto>> StartBackfillRewardPoints(Guid companyId, CancellationToken ct)
    {
        // Returns as soon as the handler's start result is ready, not when the backfill finishes.
        // Callers then poll the status action below.
        var result = await Mediator.Send(new StartRewardPointsBackfillCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Status of the company's reward-point backfill run.
    /// </summary>
    [HttpGet("reward-points/backfill/status")]
    [HasPermission("Loyalty.View")]
    [ProducesResponseType(typeof(RewardPointsBackfillStatusDto), 200)]
    public async Task<ActionResult<RewardPointsBackfillStatusDto>> GetBackfillRewardPointsStatus(Guid companyId, CancellationToken ct)
    {
        // Needs only Loyalty.View, so users who cannot start a backfill can still watch its
        // progress.
        var result = await Mediator.Send(new GetRewardPointsBackfillStatusQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Starts a user-initiated reward-points recalculation; progress is read from
    /// GET reward-points/recalculate/status.
    /// </summary>
    [HttpPost("reward-points/recalculate")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(StartRewardPointsRecalculationResultDto), 200)]
    public async Task<ActionResult<StartRewardPointsRecalculationResultDto>> StartRecalculateRewardPoints(Guid companyId, CancellationToken ct)
    {
        // Same start-then-poll shape as the backfill start, but it sends a separate command and
        // has its own status route.
        var result = await Mediator.Send(new StartRewardPointsRecalculationCommand(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Status of the company's reward-points recalculation run.
    /// </summary>
    [HttpGet("reward-points/recalculate/status")]
    [HasPermission("Loyalty.View")]
    [ProducesResponseType(typeof(RewardPointsRecalculationStatusDto), 200)]
    public async Task<ActionResult<RewardPointsRecalculationStatusDto>> GetRecalculateRewardPointsStatus(Guid companyId, CancellationToken ct)
    {
        // Reads progress for the recalculation run, not the backfill run.
        var result = await Mediator.Send(new GetRewardPointsRecalculationStatusQuery(companyId), ct);
        return Ok(result);
    }

    [HttpGet("offers")]
    [HasPermission("Loyalty.View")]
    [ProducesResponseType(typeof(IReadOnlyList<OfferDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<OfferDto>>> GetOffers(Guid companyId, CancellationToken ct)
    {
        // Lists all offers the handler returns for the company, with no paging or filter
        // parameters.
        var result = await Mediator.Send(new GetOffersQuery(companyId), ct);
        return Ok(result);
    }

    [HttpPost("offers")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(OfferDto), 201)]
    public async Task<ActionResult<OfferDto>> CreateOffer(Guid companyId, OfferRequest request, CancellationToken ct)
    {
        // Create and update share OfferRequest, and both commands take its fields in this
        // positional order, including MiselvaVanmount. Keeping both call sites in the same order
        // avoids silently swapping fields of the same type.
        var result = await Mediator.Send(new CreateOfferCommand(
            companyId, request.Title, request.Description, request.DiscountType, request.DiscountValue,
            request.MiselvaVanmount, request.ValidFrom, request.ValidTo, request.IsActive), ct);
        // The Location header points at the GetOffers list route, since this controller has no
        // per-offer GET. Both route values are supplied because the route template needs companyId
        // and the apiVersion segment to build the URL. The response is 201 with the created offer
        // as its body.
        return CreatedAtAction(nameof(GetOffers), new { companyId, version = "1.0" }, result);
    }

    [HttpPut("offers/{offerId:guid}")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(typeof(OfferDto), 200)]
    public async Task<ActionResult<OfferDto>> UpdateOffer(Guid companyId, Guid offerId, OfferRequest request, CancellationToken ct)
    {
        // offerId comes from the route, and the body has the same shape used for creation.
        var result = await Mediator.Send(new UpdateOfferCommand(
            companyId, offerId, request.Title, request.Description, request.DiscountType, request.DiscountValue,
            request.MiselvaVanmount, request.ValidFrom, request.ValidTo, request.IsActive), ct);
        return Ok(result);
    }

    [HttpDelete("offers/{offerId:guid}")]
    [HasPermission("Loyalty.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteOffer(Guid companyId, Guid offerId, CancellationToken ct)
    {
        // The offer is identified by both companyId and offerId, so the handler can scope the
        // delete to the company in the route.
        await Mediator.Send(new DeleteOfferCommand(companyId, offerId), ct);
        return NoContent();
    }
}
