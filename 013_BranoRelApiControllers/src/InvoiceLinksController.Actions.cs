using Asp.Versioning;
using System.Net.Mime;
using BranoRel.Api.Services;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.CustomerSharing;
using BranoRel.Domain.Entities.Accounting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Api.Controllers;

/// <summary>
/// "Share via WhatsApp": lets the cashier put the bill the app just printed behind a short link that
/// the customer can open. Staff-only; the customer side is the anonymous `/i/{token}` endpoint below.
/// While the `customerSharing.invoicePdfLink` switch is off, creating a link answers 409.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/invoice-links")]
[Authorize(Policy = "InternalStaff")]
public class InvoiceLinksController(
    IApplicationDbContext db,
    ICurrentUserService currentUser,
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    IInvoiceLinkStore store) : BaseApiController
{
    // The kind's own switch for this company, read from its customer-sharing settings.
    private async Task<bool> EnabledAsync(Guid companyId, CancellationToken ct)
        => CustomerSharingSettings.Parse(await db.Companies.AsNoTracking()
                .Where(c => c.Id == companyId).Select(c => c.CustomerSharingJson)
                .FirstOrDefaultAsync(ct))
            .InvoicePdfLink;

    /// <summary>Can a link be made right now, and if not - why. The UI decides whether to offer "Share via WhatsApp".</summary>
    [HttpGet("status")]
    [ProducesResponseType(typeof(InvoiceLinkStatusDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceLinkStatusDto>> Status(Guid companyId, CancellationToken ct)
    {
        // Access to the company is checked before any settings or hosting details are returned.
        if (!currentUser.HasAccessToCompany(companyId)) return Forbid();
        var hosting = InvoiceLinkAvailability.Check(configuration, Request);
        // `available` reports capability (deployment has a public URL); `enabled` says whether the
        // kind is switched on for this company.
        var enabled = await EnabledAsync(companyId, ct);
        // When both apply, the hosting reason takes precedence over the "turned off" text. Reason
        // stays null only when the link is available and enabled.
        return Ok(new InvoiceLinkStatusDto(
            Available: hosting.Available,
            Enabled: enabled,
            Days: 7,
            Reason: hosting.Reason ?? (enabled ? null : "The invoice PDF link is turned off in Settings › Customer sharing & app controls.")));
    }

    [HttpPost]
    [ProducesResponseType(typeof(InvoiceLinkDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<InvoiceLinkDto>> Create(
        Guid companyId, CreateInvoiceLinkRequest request, CancellationToken ct)
    {
        if (!currentUser.HasAccessToCompany(companyId)) return Forbid();
        var availability = InvoiceLinkAvailability.Check(configuration, Request);
        // Hosting capability is checked before the company switch, so a deployment without a
        // public URL reports that reason even when the switch is on.
        if (!availability.Available) return Problem(availability.Reason, statusCode: StatusCodes.Status409Conflict);
        if (!await EnabledAsync(companyId, ct))
            return Problem("The invoice PDF link is turned off in Settings › Customer sharing & app controls.",
                statusCode: StatusCodes.Status409Conflict);

        // The voucher must belong to this company: the id is caller-supplied, and without the check
        // a caller could mint links labelled with another company's voucher id.
        if (request.VoucherId == Guid.Empty
            || !await db.Vouchers.AsNoTracking().AnyAsync(v => v.Id == request.VoucherId && v.CompanyId == companyId, ct))
            return NotFound();

        byte[] content;
        // A missing body field decodes as an empty string to zero bytes, so the length check below
        // rejects it as "not a PDF" rather than as unreadable.
        try { content = Convert.FromBase64String(request.ContentBase64 ?? string.Empty); }
        catch (FormatException) { return Problem("The PDF could not be read.", statusCode: StatusCodes.Status400BadRequest); }
        // The cap is 10 × 1024 × 1024 = 10,485,760 bytes. Empty content and content without PDF
        // markers both get the same 400 as oversize.
        if (content.Length == 0 || content.Length > 10 * 1024 * 1024
            || !InvoiceLinkStore.LooksLikePdf(content))
            return Problem("Send the bill as a PDF of at most 10 MB.", statusCode: StatusCodes.Status400BadRequest);

        // The server clock is passed in and the store computes the expiry from it; the response
        // echoes that expiry.
        var (link, expiresAtUtc) =
            await store.SaveAsync(companyId, request.VoucherId, request.FileName ?? "invoice", content, DateTimeOffset.UtcNow, ct);
        // The returned URL is the configured public base, then "/i/", then the store's token. It
        // must match InvoicePdfController's route and PathPrefix.
        return Ok(new InvoiceLinkDto(availability.BaseUrl + "/i/" + link, expiresAtUtc));
    }

    // ─── Customer-sharing PREFERENCE ──────────────────────────────────────────────────────────────
    // A GET for anyone with `Companies.View`, and a PUT reserved to `Companies.Manage`.

    /// <summary>Reads the company's customer-sharing settings.</summary>
    [HttpGet("/api/v{version:apiVersion}/companies/{companyId:guid}/settings/customer-sharing")]
    [Authorize, HasPermission("Companies.View")]
    [ProducesResponseType(typeof(CustomerSharingSettingsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CustomerSharingSettingsDto>> GetSettings(
        Guid companyId, CancellationToken ct)
    {
        // Any holder of Companies.View can read the preference; only the PUT needs Manage.
        var result = await Mediator.Send(new GetCustomerSharingSettingsQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>Saves the preference. Reserved to the company owner / admin ('Companies.Manage').</summary>
    [HttpPut("/api/v{version:apiVersion}/companies/{companyId:guid}/settings/customer-sharing")]
    [Authorize, HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(CustomerSharingSettingsDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<CustomerSharingSettingsDto>> SetSettings(
        Guid companyId, UpdateCustomerSharingSettingsCommand command, CancellationToken ct)
    {
        // The body carries its own CompanyId; rejecting a mismatch keeps the authorised route
        // company and the updated company the same.
        if (companyId != command.CompanyId) return BadRequest("Route parameters do not match request body.");
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

}

/// <summary>
/// The customer's side: an anonymous GET that serves the bill PDF while its token is valid. Versionless
/// on purpose - the link is handed to a customer and has to work without a JWT and without the
/// api/version segment. Unknown, expired and malformed tokens all answer the same 404 page.
/// </summary>
[ApiVersionNeutral]
[AllowAnonymous]
[Route("i")]
public class InvoicePdfController(IInvoiceLinkStore store) : ControllerBase
{
    /// <summary>The path the customer's link points at.</summary>
    public const string PathPrefix = "/i/";

    [HttpGet("{token}")]
    public IActionResult Open(string token)
    {
        // Never let a cache keep a bill: the link must 404 (not 200-from-cache) once its retention ends.
        Response.Headers.CacheControl = "private, no-store";
        // Keeps search engines from indexing or following a link that grants access without login.
        Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
        // The path segment IS the bearer token for this anonymous GET; without a policy a browser
        // would send the full path+token as Referer to anything the page links to.
        Response.Headers["Referrer-Policy"] = "no-referrer";

        // "Now" is taken per request, so a token past its expiry stops resolving even though its
        // file may still exist.
        var file = store.Find(token, DateTimeOffset.UtcNow);
        if (file is null)
        {
            // Unknown, expired and malformed tokens all get this page with status 404, so the
            // response does not reveal which case applied.
            return new ContentResult
            {
                StatusCode = StatusCodes.Status404NotFound,
                ContentType = "text/html; charset=utf-8",
                Content = """<!DOCTYPE html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>Invoice link expired</title></head><body style="font-family:system-ui,Arial,sans-serif;text-align:center;padding:48px 20px;color:#1d2939"><h2 style="margin:0 0 8px">This invoice link has expired</h2><p style="color:#667085">Invoice links work for 7 days. Please ask the shop for a new copy of your bill.</p></body></html>""",
            };
        }

        // Inline disposition asks the browser to display the PDF rather than download it.
        // ContentDisposition formats the stored file name into a valid header value.
        Response.Headers.ContentDisposition = new System.Net.Mime.ContentDisposition
        {
            Inline = true,
            FileName = file.FileName,
        }.ToString();
        // Serves the file from the path the store resolved. The PathPrefix segment itself never
        // maps to disk.
        return PhysicalFile(file.Path, "application/pdf");
    }
}
