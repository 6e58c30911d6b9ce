/*
 * Serves anonymous, versioned, read-only endpoints that return one invoice or one ledger statement
 * to whoever holds a shared link. Each document action parses the route id as a Guid and checks
 * the query-string token k against a purpose string and that id. It then loads rows without
 * tracking, taking the owning company from the voucher or ledger row rather than from the caller.
 * Results are flattened into public DTOs for company, party and bank, so only those listed fields
 * leave the server. Statements come from a MediatR query once the date window has been defaulted
 * and capped.
 */
using Asp.Versioning;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Reachable under both the versioned and the unversioned prefix; with AllowAnonymous, the link
/// check is the only gate on the document actions.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/public")]
[Route("api/public")]
[AllowAnonymous]
public class PublicDocumentsController : BaseApiController
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Read only by the link check, which passes it along with the purpose, id and token.
    /// </summary>
    private readonly IConfiguration _configuration;

    // Hard cap on the statement window to protect against very large query windows.
    private const int MaxStatementDays = 366;

    /// <summary>
    /// Sent with a 404, the same status as a missing record, so a rejected link gives no different
    /// status code.
    /// </summary>
    private const string LinkExpiredMessage =
        "This link has expired or is not valid. Please ask the sender for a new link.";

    public PublicDocumentsController(IApplicationDbContext db, IConfiguration configuration)
    {
        _db = db;
        _configuration = configuration;
    }

    // Public links are unauthenticated; every action requires a valid,
    // unexpired link token bound to the requested resource.
    private bool LinkAllowed(string purpose, Guid id, string? k) =>
        PublicLinkTokens.Allows(
            PublicLinkTokens.Verify(_configuration, purpose, id, k, DateTimeOffset.UtcNow),
            DateTimeOffset.UtcNow);

    /// <summary>
    /// Needs no token and touches no data.
    /// </summary>
    [HttpGet("ping")]
    public IActionResult Ping() => Ok(new { message = "public-ok" });

    [HttpGet("invoices/{voucherId}")]
    [ProducesResponseType(typeof(PublicInvoiceResponse), 200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<PublicInvoiceResponse>> GetPublicInvoice(
        string voucherId,
        [FromQuery] string? k,
        CancellationToken ct)
    {
        // A malformed id ends in 404 before any token check or database read.
        if (!Guid.TryParse(voucherId, out var parsedVoucherId))
            return NotFound("Invalid invoice identifier format.");

        // The purpose "invoice" and the parsed voucher id go to the check together with k.
        if (!LinkAllowed("invoice", parsedVoucherId, k))
            return NotFound(LinkExpiredMessage);

        // Resolve the owning company and party first, then build the voucher DTO
        // for that company.
        var vSummary = await _db.Vouchers.AsNoTracking()
            .Where(v => v.Id == parsedVoucherId)
            .Select(v => new { v.CompanyId, v.PartyLedgerId })
            .FirstOrDefaultAsync(ct);

        // This row supplies the company id for every later read in the action.
        if (vSummary == null) return NotFound("Invoice not found or expired.");

        // Runs only once the voucher is known to exist, and is scoped to the voucher's own
        // company.
        var dto = await VoucherDtoBuilder.BuildAsync(
            _db, vSummary.CompanyId, parsedVoucherId, ct);

        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == vSummary.CompanyId, ct);

        if (company == null) return NotFound("Company not found.");

        // Null print profiles fall back to "A4" for sales and "Thermal80mm" for POS. The statement
        // action repeats this mapping, so a new company field has to be added in both places.
        var companyDto = new PublicCompanyDto(
            company.Id, company.Name, company.MailingName, company.Address, company.State, company.Country,
            company.PinCode, company.PhoneNumber, company.Email, company.Gstin, company.Pan,
            company.BankName, company.BankAccountNumber, company.BankIfsc, company.BankBranch, company.UpiId, company.UpiPayeeName,
            company.LogoPath,
            company.SalesPrintProfile ?? "A4",
            company.PosPrintProfile ?? "Thermal80mm");

        PublicLedgerDto? partyDto = null;
        // If the voucher has no party, or its party ledger row is not found, partyDto stays null
        // in the response.
        if (vSummary.PartyLedgerId.HasValue)
        {
            var party = await _db.Ledgers.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == vSummary.PartyLedgerId.Value, ct);
            if (party != null)
            {
                partyDto = new PublicLedgerDto(party.Id, party.Name, party.Address, party.State,
                    party.Gstin, party.Pan, party.PhoneNumber, party.Email, party.PinCode);
            }
        }

        PublicLedgerDto? bankDto = null;
        if (!string.IsNullOrWhiteSpace(company.BankName))
        {
            // Not a real ledger: the id is Guid.Empty, the bank name fills the name slot, the
            // branch fills the address slot, and every other field is null.
            bankDto = new PublicLedgerDto(
                Guid.Empty, company.BankName, company.BankBranch, null, null, null, null, null, null);
        }

        return Ok(new PublicInvoiceResponse(dto, companyDto, partyDto, bankDto));
    }

    [HttpGet("statements/{ledgerId}")]
    [ProducesResponseType(typeof(PublicStatementResponse), 200)]
    [ProducesResponseType(404)]
    public async Task<ActionResult<PublicStatementResponse>> GetPublicStatement(
        string ledgerId,
        [FromQuery] DateOnly? fromDate,
        [FromQuery] DateOnly? toDate,
        [FromQuery] string? k,
        CancellationToken ct)
    {
        if (!Guid.TryParse(ledgerId, out var parsedLedgerId))
            return NotFound("Invalid ledger identifier format.");

        if (!LinkAllowed("statement", parsedLedgerId, k))
            return NotFound(LinkExpiredMessage);

        // Found by id alone; its CompanyId then drives both the company lookup and the statement
        // query.
        var ledger = await _db.Ledgers.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == parsedLedgerId, ct);
        if (ledger == null) return NotFound("Party ledger not found.");

        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == ledger.CompanyId, ct);
        if (company == null) return NotFound("Company not found.");

        // Without a date filter, default the window to the last 3 months.
        var effectiveToDate = toDate ?? BusinessClock.Today;
        // With no dates given, the window ends on BusinessClock.Today and starts three months
        // earlier. AddMonths clamps to the target month's last day, so the 31st can step back to
        // the 30th.
        var effectiveFromDate = fromDate ?? effectiveToDate.AddMonths(-3);

        // Only a caller-supplied fromDate can fail here, because a defaulted start always falls
        // before the end.
        if (effectiveFromDate > effectiveToDate)
            return BadRequest("The From date must not be after the To date.");

        // Hard-cap the window to protect against huge scans.
        if (effectiveToDate.DayNumber - effectiveFromDate.DayNumber > MaxStatementDays)
        {
            // Keeps the end and moves the start. A 400-day span becomes To minus 366 through To,
            // while a span of exactly 366 days is left unchanged.
            effectiveFromDate = effectiveToDate.AddDays(-MaxStatementDays);
        }

        // The query runs for the ledger's own company.
        var stmt = await Mediator.Send(
            new GetLedgerStatementQuery(ledger.CompanyId, parsedLedgerId, effectiveFromDate, effectiveToDate), ct);

        var companyDto = new PublicCompanyDto(
            company.Id, company.Name, company.MailingName, company.Address, company.State, company.Country,
            company.PinCode, company.PhoneNumber, company.Email, company.Gstin, company.Pan,
            company.BankName, company.BankAccountNumber, company.BankIfsc, company.BankBranch, company.UpiId, company.UpiPayeeName,
            company.LogoPath,
            company.SalesPrintProfile ?? "A4",
            company.PosPrintProfile ?? "Thermal80mm");

        var ledgerDto = new PublicLedgerDto(
            ledger.Id, ledger.Name, ledger.Address, ledger.State, ledger.Gstin, ledger.Pan,
            ledger.PhoneNumber, ledger.Email, ledger.PinCode);

        // Echoes the effective dates after defaulting and capping, so the client sees the range
        // that was actually queried.
        return Ok(new PublicStatementResponse(stmt, companyDto, ledgerDto, effectiveFromDate, effectiveToDate));
    }
}

/// <summary>A public link path and the time it expires.</summary>
public record PublicLinkDto(string Path, DateTimeOffset ExpiresAt);
