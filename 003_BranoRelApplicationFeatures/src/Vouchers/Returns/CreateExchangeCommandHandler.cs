using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns
{
    /// <summary>
    /// Records a trade-in: the customer brings goods in and the shop buys them, crediting the
    /// value to the customer on an exchange account.
    /// </summary>
    /// <remarks>
    /// The goods come in as a Purchase walking through the normal posting path, crediting an
    /// Exchange account for the trade-in value. That account stands for the shop owing the customer
    /// until the value is used.
    ///
    /// Goods picked as stock items are brought into stock; goods that are only described are
    /// listed in the narration.
    /// </remarks>
    public sealed class CreateExchangeCommandHandler : IRequestHandler<CreateExchangeCommand, CreditReferenceDto>
    {
        /// <summary>
        /// The voucher type an exchange is recorded against by default - a Purchase, because the
        /// customer's goods reach the shop exactly as bought goods do.
        /// </summary>
        public const string ExchangeVoucherTypeName = "Exchange";

        private readonly IApplicationDbContext _db;
        private readonly ISender _sender;
        private readonly IDateTimeProvider _clock;

        public CreateExchangeCommandHandler(IApplicationDbContext db, ISender sender, IDateTimeProvider clock)
        {
            _db = db;
            _sender = sender;
            _clock = clock;
        }

        public async Task<CreditReferenceDto> Handle(CreateExchangeCommand request, CancellationToken ct)
        {
            // Safe to retry - a request whose voucher and reference already exist gets that
            // reference back.
            var replayed = await _db.Vouchers.AsNoTracking()
                .FirstOrDefaultAsync(v => v.CompanyId == request.CompanyId && v.IdempotencyKey == request.IdempotencyKey, ct);
            // A voucher with this key but no credit reference means an earlier attempt stopped
            // after the voucher was created. That request is not replayed and runs through again.
            if (replayed is not null
                && await _db.CreditNoteReferences.AnyAsync(r => r.VoucherId == replayed.Id, ct))
            {
                return (await CreditReferenceReader.ReadAsync(
                    _db, request.CompanyId, [replayed.Id], ct)).Single();
            }

            var type = await ResolveVoucherTypeAsync(request, ct);
            var holding = await CreditReferenceLedgers.EnsureHoldingAsync(
                _db, request.CompanyId, CreditReferenceKind.Exchange, ct);

            // isDefault is false, so this ledger is never made the company's default purchase
            // ledger.
            var purchase = await CreditReferenceLedgers.EnsureAsync(
                _db, request.CompanyId, "Exchange Purchase", "Purchase Accounts",
                GroupNature.Expenses, billWise: false, ct);

            // The ledgers are committed first because the voucher's lines below reference their Ids.
            await _db.SaveChangesAsync(ct);

            // Distinct is needed because the same stock item may appear on several lines. Without
            // it, the count check below would fail even when every item exists.
            var stockIds = request.Items
                .Where(i => i.StockItemId.HasValue).Select(i => i.StockItemId!.Value).Distinct().ToList();
            var stockNames = await _db.StockItems.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId && stockIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
            // A missing or foreign-company item fails the whole request before anything is posted,
            // apart from the ledgers already saved.
            if (stockNames.Count != stockIds.Count) throw new NotFoundException(nameof(StockItem), "one or more of the selected items");

            var itemLines = new List<VoucherItemLineInput>();
            var described = new List<string>();
            decimal total = 0;
            foreach (var item in request.Items)
            {
                // Each line is rounded before summing. For example, 3 x 0.335 = 1.005 rounds to
                // 1.01, so the total equals the sum of the posted line amounts.
                var amount = Math.Round(item.Quantity * item.Rate, 2, MidpointRounding.AwayFromZero);
                total += amount;
                var name = item.StockItemId is { } id ? stockNames[id] : item.Description.Trim();
                if (item.StockItemId is { } sid)
                {
                    itemLines.Add(new VoucherItemLineInput(
                        sid, item.Quantity, item.Rate, amount,
                        string.IsNullOrWhiteSpace(item.Description) ? "Taken in exchange" : item.Description.Trim(),
                        IsInward: true));
                    continue;
                }
                described.Add($"{name} x {item.Quantity:0.###} @ {item.Rate:N2}");
            }
            // This check still matters even though every quantity and rate is positive. Tiny
            // amounts round to 0.00, e.g. 0.001 x 1 gives 0.
            if (total <= 0) throw new ValidationAppException(new Dictionary<string, string[]> { ["Items"] = ["The exchange has no value."] });

            // Who it was from - by name when there is no ledger, which there often is not for a
            // trade-in made over the counter.
            var customer = request.CustomerName?.Trim();
            // A typed name takes precedence over the ledger's name. The ledger is only read when
            // no name was given, and it must belong to the same company.
            if (string.IsNullOrEmpty(customer) && request.PartyLedgerId is { } partyId)
            {
                customer = await _db.Ledgers.AsNoTracking()
                    .Where(l => l.Id == partyId && l.CompanyId == request.CompanyId)
                    .Select(l => l.Name).FirstOrDefaultAsync(ct)
                    ?? throw new NotFoundException(nameof(Ledger), partyId);
            }

            // A caller's own narration is kept, and the described goods are still added after it
            // so they are not lost.
            var narration = string.IsNullOrWhiteSpace(request.Narration)
                ? $"Goods taken in exchange from {customer}" + (described.Count > 0 ? ": " + string.Join("; ", described) : "")
                : request.Narration.Trim() + (described.Count > 0 ? " - " + string.Join("; ", described) : "");
            // The narration is cut to 1000 characters, so a long list of described goods may be
            // truncated.
            if (narration.Length > 1000) narration = narration[..1000];

            // The trade-in recorded as a purchase. The debit goes to the exchange purchase ledger.
            // The credit is the exchange account, which is what holds the value until it is used.
            var costLines = new List<VoucherLineInput>
            {
                new(purchase.Id, BalanceType.Debit, total, "Old goods bought in exchange"),
                new(holding.Id, BalanceType.Credit, total, "Exchange value due to " + customer, null,
                    [new BillAllocationInput(BillRefType.NewReference, "@VOUCHER", total)]),
            };

            // The shared voucher path does the posting. Its idempotency key ties a retry to this
            // voucher, and the credit reference is added only after it succeeds.
            var created = await _sender.Send(new CreateVoucherCommand(
                request.CompanyId,
                type.Id,
                request.VoucherDate,
                narration,
                null,
                null,
                request.IdempotencyKey,
                costLines,
                ItemLines: itemLines.Count > 0 ? itemLines : null,
                BuyerName: customer,
                BuyerPhoneNumber: request.CustomerPhone?.Trim(),
                PartyLedgerId: request.PartyLedgerId), ct);

            // This reference marks the exchange as complete for replay purposes, since the retry
            // check looks for it by VoucherId.
            _db.CreditNoteReferences.Add(CreditNoteReference.Create(
                request.CompanyId, CreditReferenceKind.Exchange, created.Id, holding.Id, null,
                request.PartyLedgerId, customer, request.CustomerPhone,
                isRedeemable: true, _clock.UtcNow.UtcDateTime));
            await _db.SaveChangesAsync(ct);

            return (await CreditReferenceReader.ReadAsync(
                _db, request.CompanyId, [created.Id], ct)).Single();
        }

        /// <summary>
        /// A requested type must be in this company and be a Purchase type. Otherwise the company's
        /// "Exchange" Purchase type is used, and it is created if absent.
        /// </summary>
        private async Task<VoucherType> ResolveVoucherTypeAsync(CreateExchangeCommand request, CancellationToken ct)
        {
            if (request.VoucherTypeId is { } id)
            {
                var chosen = await _db.VoucherTypes
                    .FirstOrDefaultAsync(t => t.Id == id && t.CompanyId == request.CompanyId, ct)
                    ?? throw new NotFoundException(nameof(VoucherType), id);
                if (chosen.Category != VoucherCategory.Purchase)
                    throw new ValidationAppException(new Dictionary<string, string[]>
                    {
                        ["VoucherTypeId"] = ["An exchange is a purchase from the customer - pick a Purchase voucher type."],
                    });
                return chosen;
            }

            // There is no "this one is for exchanges" marker on a voucher type, so the default is
            // found by name and created here when it is missing; picking another Purchase type is
            // what the request parameter is for.
            var existing = await _db.VoucherTypes.FirstOrDefaultAsync(
                t => t.CompanyId == request.CompanyId
                     && t.Category == VoucherCategory.Purchase
                     && t.Name == ExchangeVoucherTypeName, ct);
            if (existing is not null) return existing;

            // The Exchange type is created with automatic numbering and the prefix "EXC/".
            var type = new VoucherType(request.CompanyId, ExchangeVoucherTypeName, VoucherCategory.Purchase,
                isSystemDefined: false, isDefault: false);
            type.ConfigureNumbering(VoucherNumberingMethod.Automatic, "EXC/", null, true, 1, 0, false);
            _db.VoucherTypes.Add(type);
            await _db.SaveChangesAsync(ct);
            return type;
        }
    }
}
