using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Queries;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// Records a sales return as a <b>Credit Note</b> voucher against an existing invoice.
///
/// The voucher posts through <see cref="CreateVoucherCommand"/>. The return lines are planned
/// from the invoice loaded from the database, and a <see cref="CreditNoteReference"/> row is
/// written for the created voucher. A retried request with the same idempotency key answers
/// with the voucher that already exists.
///
/// How the other party is settled depends on <see cref="CreateSalesReturnFromInvoiceCommand.Settlement"/>:
///  * <see cref="SalesReturnSettlement.PartyAccount"/> - credit the customer's ledger and, if
///    the party is kept bill-wise, name that bill.
///  * <see cref="SalesReturnSettlement.CreditNote"/>   - credit the sales-return holding
///    ledger with a new bill reference, and lay down a credit reference that can be redeemed.
///  * <see cref="SalesReturnSettlement.Refund"/>       - pay the goods' value out of a cash or
///    bank ledger.
/// </summary>
public sealed class CreateSalesReturnFromInvoiceCommandHandler : IRequestHandler<CreateSalesReturnFromInvoiceCommand, SalesReturnResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly IDateTimeProvider _clock;

    public CreateSalesReturnFromInvoiceCommandHandler(IApplicationDbContext db, ISender sender, IDateTimeProvider clock)
    {
        _db = db;
        _sender = sender;
        _clock = clock;
    }

    public async Task<SalesReturnResultDto> Handle(CreateSalesReturnFromInvoiceCommand request, CancellationToken ct)
    {
        // Retry: the idempotency key is on the voucher itself, so a lost response answers with
        // the voucher that already exists - and its reference row, in case the first attempt
        // died between the two saves.
        var again = await _db.Vouchers.AsNoTracking().FirstOrDefaultAsync(v => v.CompanyId == request.CompanyId && v.IdempotencyKey == request.IdempotencyKey, ct);
        // Nothing in the retry path compares the retried request with the original; the stored
        // voucher is what gets returned.
        if (again is not null)
        {
            var dto = await _sender.Send(new GetVoucherByIdQuery(request.CompanyId, again.Id), ct);
            await EnsureReferenceAsync(request, again.Id, dto, ct);
            // On a retry the amount reported is the voucher's debit total, not a freshly planned
            // total.
            return new SalesReturnResultDto(again.Id, again.VoucherNumber, dto.DebitTotal, request.Settlement, dto);
        }

        // The invoice is loaded from the database and the return is planned against it, so request
        // amounts never stand in for the bill's own figures.
        var invoice = await ReturnMath.LoadInvoiceAsync(_db, request.CompanyId, request.InvoiceVoucherId, null, ct);

        // A return dated the same day as its bill is allowed; only an earlier date is rejected.
        if (request.VoucherDate < invoice.VoucherDate)
            throw new ValidationAppException(new Dictionary<string, string[]>
                { ["VoucherDate"] = [$"A return cannot be dated before its bill ({invoice.VoucherDate:dd-MM-yyyy})."] });

        var bill = await ReturnMath.AnalyseAsync(_db, request.CompanyId, invoice, ct);

        // ---- the voucher type ------------------------------------------------------
        VoucherType voucherType;
        if (request.VoucherTypeId is { } typeId)
        {
            voucherType = await _db.VoucherTypes.AsNoTracking().FirstOrDefaultAsync(t => t.Id == typeId && t.CompanyId == request.CompanyId, ct)
                          ?? throw new NotFoundException(nameof(VoucherType), typeId);
        }
        else
        {
            // Prefer the default Credit Note voucher type; otherwise any active one,
            // "Return" in its name ahead of a plain one.
            voucherType = await _db.VoucherTypes.AsNoTracking()
                              .Where(t => t.CompanyId == request.CompanyId && t.Category == VoucherCategory.CreditNote && t.IsActive)
                              .OrderByDescending(t => t.IsDefault)
                              .ThenByDescending(t => t.Name.Contains("Return"))
                              .ThenBy(t => t.Name)
                              .FirstOrDefaultAsync(ct)
                          ?? throw new ConflictException("There is no Credit Note voucher type - create one (Masters › Voucher Types), then try again.");
        }

        // An explicitly chosen voucher type may belong to any category, so it is checked here. The
        // fallback query already limits itself to Credit Note types.
        if (voucherType.Category != VoucherCategory.CreditNote)
            throw new ValidationAppException(new Dictionary<string, string[]>
                { ["VoucherTypeId"] = ["A sales return is saved as a Credit Note - pick a Credit Note voucher type."] });

        // ---- the return itself, against the authoritative invoice -----------------
        var plan = bill.PlanReturn(request.Lines);

        // ---- the account the settlement demands -----------------------------------
        List<BillAllocationInput>? settlementAllocations = null;

        Guid settlementLedgerId;
        switch (request.Settlement)
        {
            case SalesReturnSettlement.CreditNote:
            {
                var holding = await CreditReferenceLedgers.EnsureHoldingAsync(_db, request.CompanyId, CreditReferenceKind.SalesReturn, ct);
                // The holding ledger is saved before the voucher is posted so that the voucher
                // command can see it as an existing ledger.
                await _db.SaveChangesAsync(ct);
                settlementLedgerId = holding.Id;
                // "@VOUCHER" is passed as the bill name for a new reference, standing for the
                // voucher number that the posting assigns.
                settlementAllocations = [new BillAllocationInput(BillRefType.NewReference, "@VOUCHER", plan.Total)];
                break;
            }
            case SalesReturnSettlement.Refund:
            {
                // Refund settlement relies on RefundLedgerId having a value; a null here throws
                // InvalidOperationException.
                var refundId = request.RefundLedgerId!.Value;
                if (!await ReturnMath.IsCashOrBankAsync(_db, request.CompanyId, refundId, ct))
                    throw new ValidationAppException(new Dictionary<string, string[]>
                        { ["RefundLedgerId"] = ["A refund is paid from a Cash-in-Hand or Bank ledger."] });
                settlementLedgerId = refundId;
                break;
            }
            default:
                // Crediting the customer's ledger needs both a customer-account party and a party
                // ledger on the invoice.
                if (!bill.PartyIsCustomerAccount || invoice.PartyLedgerId is null)
                    throw new ValidationAppException(new Dictionary<string, string[]>
                        { ["Settlement"] = ["This bill has no customer account to adjust - keep it as a credit note or refund it."] });
                settlementLedgerId = invoice.PartyLedgerId.Value;

                // Name the bill being adjusted when there is one to name.
                if (bill.PartyIsBillWise)
                {
                    // If the party has a bill reference, the return is allocated against that
                    // bill. Otherwise it is recorded on account under the invoice number.
                    settlementAllocations =
                    [
                        bill.PartyBillReference is { } partyBill
                            ? new BillAllocationInput(BillRefType.AgainstReference, partyBill, plan.Total)
                            : new BillAllocationInput(BillRefType.OnAccount, invoice.VoucherNumber, plan.Total),
                    ];
                }
                break;
        }

        // ---- assemble and post, through the ordinary voucher path -----------------
        var lines = new List<VoucherLineInput>(plan.Lines);
        var settlementSide = settlementLedgerId;
        var settlementAmount = plan.Total;
        var settlementNarration = request.Settlement switch
        {
            SalesReturnSettlement.CreditNote => "Credit note for goods returned from bill " + invoice.VoucherNumber,
            SalesReturnSettlement.Refund => "Refund for goods returned from bill " + invoice.VoucherNumber,
            _ => "Goods returned from bill " + invoice.VoucherNumber,
        };

        // The settlement line is the only credit added here and carries the full plan total, so it
        // balances the return lines taken from the plan.
        lines.Add(new VoucherLineInput(settlementSide, BalanceType.Credit, settlementAmount, settlementNarration, BillAllocations: settlementAllocations));

        // A blank or whitespace-only narration falls back to one built from the bill. For example,
        // an invoice INV-12 of type "Sales" dated 05-03-2024 gives "Sales return against Sales
        // INV-12 dated 05-03-2024".
        var narration = !string.IsNullOrWhiteSpace(request.Narration)
            ? request.Narration!.Trim()
            : $"Sales return against {invoice.VoucherType?.Name ?? "bill"} {invoice.VoucherNumber} dated {invoice.VoucherDate:dd-MM-yyyy}";

        // The idempotency key goes onto the created voucher, which is what lets a retry find it at
        // the top of Handle.
        var created = await _sender.Send(new CreateVoucherCommand(
            CompanyId: request.CompanyId,
            VoucherTypeId: voucherType.Id,
            VoucherDate: request.VoucherDate,
            Narration: narration,
            ReferenceNumber: invoice.VoucherNumber,
            ManualVoucherNumber: null,
            IdempotencyKey: request.IdempotencyKey,
            Lines: lines,
            ItemLines: plan.ItemLines,
            BuyerName: invoice.BuyerName,
            BuyerAddress: invoice.BuyerAddress,
            BuyerState: invoice.BuyerState,
            BuyerGstin: invoice.BuyerGstin,
            BuyerPincode: invoice.BuyerPincode,
            BuyerPhoneNumber: invoice.BuyerPhoneNumber,
            PartyLedgerId: invoice.PartyLedgerId,
            CashierShiftId: request.CashierShiftId,
            CashierName: request.CashierName));

        // ---- the credit reference, keyed by the voucher the return created --------
        _db.CreditNoteReferences.Add(CreditNoteReference.Create(
            request.CompanyId,
            CreditReferenceKind.SalesReturn,
            created.Id,
            settlementLedgerId,
            sourceInvoiceVoucherId: invoice.Id,
            partyLedgerId: invoice.PartyLedgerId,
            customerName: invoice.BuyerName ?? bill.PartyName,
            customerPhone: invoice.BuyerPhoneNumber,
            isRedeemable: request.Settlement == SalesReturnSettlement.CreditNote,
            nowUtc: _clock.UtcNow.UtcDateTime));

        // The voucher and this reference are saved separately, so a failure here leaves a voucher
        // without its reference. A retry repairs that through EnsureReferenceAsync.
        await _db.SaveChangesAsync(ct);

        return new SalesReturnResultDto(created.Id, created.VoucherNumber, plan.Total, request.Settlement, created);
    }

    /// <summary>
    /// A retried return whose credit reference never landed - the first attempt died
    /// between the voucher's save and the reference's - finishes the job.
    /// </summary>
    private async Task EnsureReferenceAsync(CreateSalesReturnFromInvoiceCommand request, Guid voucherId, VoucherDto dto, CancellationToken ct)
    {
        // Only one reference row is added per voucher; a retry that finds one already present
        // leaves it untouched.
        if (await _db.CreditNoteReferences.AnyAsync(r => r.VoucherId == voucherId, ct)) return;

        // The settlement line is rebuilt from the stored voucher by taking its largest credit line,
        // since the request's settlement choice cannot be trusted to match what the first attempt
        // posted. If the voucher has no credit lines, no reference is written.
        var credited = dto.Lines.Where(l => l.Side == BalanceType.Credit).OrderByDescending(l => l.Amount).FirstOrDefault();
        if (credited is null) return;

        // Redeemability is inferred from the ledger name, so it only matches the first attempt
        // while the holding ledger keeps this exact name.
        var holdingIsCreditor = credited.LedgerName == "Sales Return Credit Notes";

        _db.CreditNoteReferences.Add(CreditNoteReference.Create(
            request.CompanyId,
            CreditReferenceKind.SalesReturn,
            voucherId,
            credited.LedgerId,
            sourceInvoiceVoucherId: request.InvoiceVoucherId,
            partyLedgerId: dto.PartyLedgerId,
            customerName: dto.BuyerName,
            customerPhone: dto.BuyerPhoneNumber,
            isRedeemable: holdingIsCreditor,
            nowUtc: _clock.UtcNow.UtcDateTime));
        await _db.SaveChangesAsync(ct);
    }
}
