/*
 * Takes the text of an uploaded export and sends it through MediatR as a preview query, which does
 * not save anything. A failure whose Message equals ErrorCodes.Unauthorized becomes a 401, and any
 * other failure becomes a 400.
 */
using BranoRel.Application.Features.PrintProfiles;
using BranoRel.Shared.Models;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

public record PrintProfileImportPreviewRequest(string FileText);

[ApiController]
[Route("api/v{version:apiVersion}/print-profile-import")]
[Authorize]
public class PrintProfileImportController : ControllerBase
{
    private readonly IMediator _mediator;

    public PrintProfileImportController(IMediator mediator) => _mediator = mediator;

    /// <summary>
    /// Parse uploaded .txt export and return changes preview (no save).
    /// </summary>
    [HttpPost("preview")]
    [ProducesResponseType(typeof(Result<PrintProfileImportPreviewDto>), 200)]
    [ProducesResponseType(typeof(Result<PrintProfileImportPreviewDto>), 400)]
    [ProducesResponseType(typeof(Result<PrintProfileImportPreviewDto>), 401)]
    public async Task<IActionResult> Preview([FromBody] PrintProfileImportPreviewRequest request)
    {
        // The whole file arrives as one JSON string property, and all parsing happens in the query
        // handler.
        var result = await _mediator.Send(new PreviewPrintProfileImportQuery(request.FileText));
        if (!result.Succeeded)
        {
            // The status is chosen by matching the Message text, so a handler must set Message to
            // exactly ErrorCodes.Unauthorized to produce a 401.
            if (result.Message == ErrorCodes.Unauthorized)
                return Unauthorized(result);
            return BadRequest(result);
        }

        return Ok(result);
    }
}
