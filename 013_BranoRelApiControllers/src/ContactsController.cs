/*
 * Exposes the contact records of one company, sending each HTTP action as a query or command
 * through the inherited Mediator and wrapping the reply in a status code. Reads need the View
 * permission and writes need Manage, on top of the class-level authorization. Every action that
 * takes a body first checks that the ids in the body equal those in the route. A caller therefore
 * cannot name one company in the URL and another in the payload.
 */
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Contacts.Commands;
using BranoRel.Application.Features.Contacts.Dtos;
using BranoRel.Application.Features.Contacts.Queries;
using Asp.Versioning;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Authorize]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/contacts")]
public class ContactsController : BaseApiController
{
    [HttpGet]
    [HasPermission("Contacts.View")]
    [ProducesResponseType(typeof(IReadOnlyCollection<ContactDto>), 200)]
    public async Task<ActionResult<IReadOnlyCollection<ContactDto>>> GetAll(
        Guid companyId,
        [FromQuery] string? searchTerm,
        CancellationToken ct)
    {
        var result = await Mediator.Send(new GetContactsQuery(companyId, searchTerm), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Contacts.Manage")]
    [ProducesResponseType(typeof(ContactDto), 201)]
    public async Task<ActionResult<ContactDto>> Create(
        Guid companyId,
        CreateContactCommand command,
        CancellationToken ct)
    {
        // On a mismatch the action returns 400 before anything is sent, so no command runs.
        if (companyId != command.CompanyId)
            return BadRequest("Route companyId does not match request body.");

        var result = await Mediator.Send(command, ct);
        // The Location header points at the GetAll route for this company and version, not at a
        // single contact, because this controller has no single-contact GET.
        return CreatedAtAction(nameof(GetAll), new { companyId, version = "1.0" }, result);
    }

    [HttpPost("upsert")]
    [HasPermission("Contacts.Manage")]
    [ProducesResponseType(typeof(ContactDto), 200)]
    public async Task<ActionResult<ContactDto>> Upsert(
        Guid companyId,
        UpsertContactCommand command,
        CancellationToken ct)
    {
        // Upsert uses the same company check as Create but answers 200 instead of 201.
        if (companyId != command.CompanyId)
            return BadRequest("Route companyId does not match request body.");

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpPut("{contactId:guid}")]
    [HasPermission("Contacts.Manage")]
    [ProducesResponseType(typeof(ContactDto), 200)]
    public async Task<ActionResult<ContactDto>> Update(
        Guid companyId,
        Guid contactId,
        UpdateContactCommand command,
        CancellationToken ct)
    {
        if (companyId != command.CompanyId || contactId != command.ContactId)
            return BadRequest("Route parameters do not match request body.");

        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpDelete("{contactId:guid}")]
    [HasPermission("Contacts.Manage")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> Delete(Guid companyId, Guid contactId, CancellationToken ct)
    {
        await Mediator.Send(new DeleteContactCommand(companyId, contactId), ct);
        return NoContent();
    }
}
