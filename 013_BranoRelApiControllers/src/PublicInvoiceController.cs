/*
 * Serves an anonymous, read-only view of an invoice reached through a shared link. The link token
 * is unprotected into a voucher id, and MediatR queries then fetch the voucher, the company
 * settings, the party ledger and an optional bank ledger. These are flattened into public DTOs
 * that carry only the fields copied into them. A missing voucher, company or party ledger gives a
 * 404 and a missing bank ledger stays null. Any exception thrown during the lookup becomes a 400.
 */
using BranoRel.Application.Features.Companies;
using BranoRel.Application.Features.Ledgers;
using BranoRel.Application.Features.Security;
using BranoRel.Application.Features.Vouchers;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Services;
using BranoRel.Domain.Entities;
using BranoRel.Persistence;
using BranoRel.Shared.Extensions;
using BranoRel.Shared.Models;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace BranoRel.Api.Controllers;

[AllowAnonymous]
[Route("api/public/invoices")]
[ApiController]
public class PublicInvoiceController : ControllerBase
{
    private readonly IMediator _mediator;
    private readonly IApplicationDbContext _context;
    private readonly IPublicLinkCrypto _publicLinkCrypto;

    public PublicInvoiceController(IMediator mediator, IApplicationDbContext context, IPublicLinkCrypto publicLinkCrypto)
    {
        _mediator = mediator;
        _context = context;
        _publicLinkCrypto = publicLinkCrypto;
    }

    private static void ApplyPublicApiResponseHeaders(HttpResponse response)
    {
        // no-store keeps the shared invoice out of caches, but it is set only on the success path,
        // so error responses do not carry it.
        response.Headers.CacheControl = "no-store";
    }

    private static void StripInternalReceivablePendingBillRows(VoucherDto voucher)
    {
        // Only Receivable sales invoices are filtered, and every other voucher is returned with
        // its pending-bill rows unchanged.
        if (voucher.TransactionType != "SalesInvoice" || voucher.Type != VoucherType.Receivable)
            return;
        // Rows without a SourceVoucherId are dropped from the DTO in place before it is
        // serialised. For example, rows with sources {A, null, B} leave {A, B}.
        voucher.PendingBillReferences = voucher.PendingBillReferences
            .Where(p => p.SourceVoucherId != null)
            .ToList();
    }

    /// <summary>
    /// Fetches public voucher and company details by uniqueId.
    /// </summary>
    [HttpGet("{uniqueId}")]
    public async Task<IActionResult> GetPublicInvoice(string uniqueId)
    {
        try
        {
            var idStr = _publicLinkCrypto.Unprotect(uniqueId);
            // A decoded value that is not a GUID gets the same 404 as an unknown voucher, so a
            // caller cannot tell the two apart.
            if (!Guid.TryParse(idStr, out var voucherId))
                return NotFound(Result<object>.Failure("Voucher not found."));

            var voucherResult = await _mediator.Send(new GetVoucherByIdQuery(voucherId));
            if (!voucherResult.Succeeded || voucherResult.Data == null)
                return NotFound(Result<object>.Failure("Voucher not found."));

            StripInternalReceivablePendingBillRows(voucherResult.Data);

            // The company comes from the settings query, which takes no argument, so it is not
            // looked up from the voucher.
            var companySettingsResult = await _mediator.Send(new GetCompanySettingsQuery());
            var company = companySettingsResult.Data?.Company;
            
            if (company == null)
                return NotFound(Result<object>.Failure("Company not found."));

            var companyPublic = new PublicCompanyDto(
                company.Id,
                company.Name,
                company.MailingName,
                company.Address,
                company.State,
                company.Country,
                company.PinCode,
                company.PhoneNumber,
                company.Email,
                company.Gstin,
                company.Pan,
                company.BankName,
                company.BankAccountNumber,
                company.BankIfsc,
                company.BankBranch,
                company.UpiId,
                company.UpiPayeeName,
                company.LogoPath,
                company.SalesPrintProfile,
                company.PosPrintProfile
            );

            MasterLedgerDto? partyLedger = null;
            // The voucher's own LedgerId wins, and otherwise the first entry flagged as party is
            // used. For example, with LedgerId null and entries [tax, party X], X is used.
            var partyId = voucherResult.Data.LedgerId ?? voucherResult.Data.Entries.FirstOrDefault(e => e.IsPartyLedger)?.LedgerId;
            if (partyId.HasValue)
            {
                var ledgerResult = await _mediator.Send(new GetLedgerByIdQuery(partyId.Value));
                partyLedger = ledgerResult.Data;
            }
            // This covers both having no party id and a lookup that returned no data. Unlike the
            // bank ledger, the party is required.
            if (partyLedger == null) return NotFound(Result<object>.Failure("Party ledger not found."));

            var partyPublic = BuildPublicLedgerDto(partyLedger);

            MasterLedgerDto? bankLedger = null;
            // Bank ledger fallback order: the voucher's own BankLedgerId, then (except on sales
            // invoices) the first entry that is neither party nor tax, then any non-party entry.
            var bankId = voucherResult.Data.BankLedgerId ?? 
                         (voucherResult.Data.TransactionType == "SalesInvoice" ? (Guid?)null :
                         voucherResult.Data.Entries.FirstOrDefault(e => !e.IsPartyLedger && !e.IsTaxLedger)?.LedgerId ??
                         voucherResult.Data.Entries.FirstOrDefault(e => !e.IsPartyLedger)?.LedgerId);
            // The payment-mode lookup runs only when no voucher-derived candidate exists. For a
            // sales invoice without a BankLedgerId, it is the only way to find a bank ledger.
            if (!bankId.HasValue && !string.IsNullOrEmpty(voucherResult.Data.ModeOfPayment))
            {
                var bankAccId = await GetBankAccountLedgerIdAsync(voucherResult.Data.ModeOfPayment);
                if (bankAccId.HasValue) bankId = bankAccId.Value;
            }
            
            if (bankId.HasValue)
            {
                var ledgerResult = await _mediator.Send(new GetLedgerByIdQuery(bankId.Value));
                bankLedger = ledgerResult.Data;
            }

            // If the bank lookup finds nothing, the BankLedger field of the response is null and
            // the request still succeeds.
            var bankPublic = bankLedger != null ? BuildPublicLedgerDto(bankLedger) : null;

            ApplyPublicApiResponseHeaders(Response);
            return Ok(new PublicInvoiceResponse(voucherResult.Data, companyPublic, partyPublic, bankPublic));
        }
        catch(Exception ex)
        {
            // Any exception in the try block is reported as a malformed link, including exceptions
            // from the queries, and the exception itself is not used.
            return BadRequest(Result<object>.Failure("Invalid or malformed public share link."));
        }
    }

    private async Task<Guid?> GetBankAccountLedgerIdAsync(string modeOfPayment)
    {
        // The match is an exact name comparison against active, non-deleted accounts. Projecting
        // to Guid? makes no match return null, and if several accounts share the name, whichever
        // the database returns first is used.
        return await _context.BankAccounts
            .Where(b => b.Name == modeOfPayment && b.IsActive && !b.IsDeleted)
            .Select(b => (Guid?)b.LedgerId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Copies only the contact and tax fields, so any other ledger data stays out of the public
    /// response.
    /// </summary>
    private static PublicLedgerDto BuildPublicLedgerDto(MasterLedgerDto ledger)
    {
        return new PublicLedgerDto(
            ledger.Id,
            ledger.Name,
            ledger.Address,
            ledger.State,
            ledger.Gstin,
            ledger.Pan,
            ledger.PhoneNumber,
            ledger.Email,
            ledger.PinCode
        );
    }
}

public record PublicCompanyDto(
    Guid Id,
    string Name,
    string? MailingName,
    string? Address,
    string? State,
    string? Country,
    string? PinCode,
    string? PhoneNumber,
    string? Email,
    string? Gstin,
    string? Pan,
    string? BankName,
    string? BankAccountNumber,
    string? BankIfsc,
    string? BankBranch,
    string? UpiId,
    string? UpiPayeeName,
    string? LogoPath,
    string? SalesPrintProfile,
    string? PosPrintProfile
);

public record PublicLedgerDto(
    Guid Id,
    string Name,
    string? Address,
    string? State,
    string? Gstin,
    string? Pan,
    string? PhoneNumber,
    string? Email,
    string? PinCode
);

/// <summary>
/// PartyLedger is nullable in the type, but the endpoint returns 404 before building a response
/// without one.
/// </summary>
public record PublicInvoiceResponse(
    VoucherDto Voucher,
    PublicCompanyDto Company,
    PublicLedgerDto? PartyLedger,
    PublicLedgerDto? BankLedger
);
