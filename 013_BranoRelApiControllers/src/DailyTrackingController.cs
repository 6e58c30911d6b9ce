/*
 * Exposes the daily tracking add-on over HTTP: stock sheets, daily production logs, a monthly
 * production matrix, item conversion matrices, a stock history register, and per-item favourites
 * and preferences. Every action is a thin pass-through to MediatR through the inherited Mediator.
 * GET actions build a query record from query-string values, while POST and PUT actions bind a
 * command from the JSON body and send it unchanged. The handler's result is returned with Ok, so
 * every reply these actions produce themselves is 200, and no result is inspected here. Each Send
 * call receives the request's cancellation token, so an aborted request can stop the handler's
 * work.
 */
using Asp.Versioning;
using BranoRel.Application.Features.AddOns.DailyTracking.Commands;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Application.Features.AddOns.DailyTracking.Queries;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers
{
    /// <summary>
    /// The InternalStaff policy on the class applies to every action below. The route template puts
    /// the version in the path, for example api/v1.0/daily-tracking/stock-sheet.
    /// </summary>
    [ApiVersion("1.0")]
    [Authorize(Policy = "InternalStaff")]
    [Route("api/v{version:apiVersion}/daily-tracking")]
    public class DailyTrackingController : BaseApiController
    {
        /// <summary>
        /// Shares its path with SaveStockSheet, so only the HTTP verb picks the action. An omitted
        /// asOnDate or stockItemGroupId reaches the query as null, and favourites filtering stays
        /// off unless asked for.
        /// </summary>
        [HttpGet("stock-sheet")]
        public async Task<ActionResult<DailyStockSheetDto>> GetStockSheet(
            [FromQuery] Guid companyId,
            [FromQuery] DateOnly? asOnDate = null,
            [FromQuery] Guid? stockItemGroupId = null,
            [FromQuery] bool onlyFavourites = false,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(new GetDailyTrackingSheetQuery(companyId, asOnDate, stockItemGroupId, onlyFavourites), ct);
            return Ok(result);
        }

        [HttpPost("stock-sheet")]
        public async Task<ActionResult<DailyStockSheetDto>> SaveStockSheet(
            [FromBody] SaveDailyStockBulkCommand command,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(command, ct);
            return Ok(result);
        }

        [HttpPost("multi-day-stock")]
        public async Task<ActionResult<SaveMultiDayStockResultDto>> SaveMultiDayStock(
            [FromBody] SaveMultiDayStockCommand command,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(command, ct);
            return Ok(result);
        }

        [HttpGet("production-daily")]
        public async Task<ActionResult<DailyProductionDateSummaryDto>> GetProductionDaily(
            [FromQuery] Guid companyId,
            [FromQuery] DateOnly date,
            [FromQuery] Guid? stockItemGroupId = null,
            [FromQuery] bool onlyFavourites = false,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(new GetDailyProductionDateLogQuery(companyId, date, stockItemGroupId, onlyFavourites), ct);
            return Ok(result);
        }

        [HttpPost("production-daily")]
        public async Task<ActionResult<DailyProductionDateSummaryDto>> SaveProductionDaily(
            [FromBody] SaveDailyProductionDateCommand command,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(command, ct);
            return Ok(result);
        }

        /// <summary>
        /// Unlike the stock sheet and production-daily reads, this read defaults onlyFavourites to
        /// true. A caller who wants all items must send onlyFavourites=false.
        /// </summary>
        [HttpGet("production-matrix")]
        public async Task<ActionResult<DailyProductionMatrixDto>> GetProductionMatrix(
            [FromQuery] Guid companyId,
            [FromQuery] int year,
            [FromQuery] int month,
            [FromQuery] bool onlyFavourites = true,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(new GetDailyProductionMatrixQuery(companyId, year, month, onlyFavourites), ct);
            return Ok(result);
        }

        /// <summary>
        /// The handler's bool is wrapped in Ok, so a false result still reaches the client as 200
        /// with false in the body.
        /// </summary>
        [HttpPost("production-matrix")]
        public async Task<ActionResult<bool>> SaveProductionMatrix(
            [FromBody] SaveDailyProductionBulkCommand command,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(command, ct);
            return Ok(result);
        }

        [HttpGet("conversion-matrix")]
        public async Task<ActionResult<List<ItemConversionMatrixItemDto>>> GetConversionMatrix(
            [FromQuery] Guid companyId,
            [FromQuery] Guid? stockItemGroupId = null,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(new GetItemConversionMatrixQuery(companyId, stockItemGroupId), ct);
            return Ok(result);
        }

        [HttpPost("conversion-matrix")]
        public async Task<ActionResult<List<ItemConversionMatrixItemDto>>> SaveConversionMatrix(
            [FromBody] SaveConversionMatrixBulkCommand command,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(command, ct);
            return Ok(result);
        }

        /// <summary>
        /// Also filters to favourites by default. startDate and endDate are passed through as
        /// given, with no ordering check made here.
        /// </summary>
        [HttpGet("stock-register")]
        public async Task<ActionResult<DailyStockHistoryRegisterDto>> GetStockRegister(
            [FromQuery] Guid companyId,
            [FromQuery] DateOnly startDate,
            [FromQuery] DateOnly endDate,
            [FromQuery] bool onlyFavourites = true,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(new GetDailyStockHistoryRegisterQuery(companyId, startDate, endDate, onlyFavourites), ct);
            return Ok(result);
        }

        /// <summary>
        /// As with the matrix save, the handler's bool comes back as a 200 body and is never turned
        /// into an error status.
        /// </summary>
        [HttpPost("toggle-favourite")]
        public async Task<ActionResult<bool>> ToggleFavourite(
            [FromBody] ToggleItemFavouriteCommand command,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(command, ct);
            return Ok(result);
        }

        [HttpPut("preference")]
        public async Task<ActionResult<ItemPreferenceDto>> UpdatePreference(
            [FromBody] UpdateItemPreferenceCommand command,
            CancellationToken ct = default)
        {
            var result = await Mediator.Send(command, ct);
            return Ok(result);
        }
    }
}
